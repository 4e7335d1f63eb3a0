// Stand-in for the Grasshopper host (GH_IO.Serialization): reads and writes a document in the stand-in's own plain
// JSON format, documented in the README; Grasshopper's own .gh archives are not read.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace GH_IO.Serialization
{
    /// <summary>
    /// Grasshopper's GH_Archive is a class you create and then fill or read through ReadFromFile,
    /// ExtractObject, AppendObject and WriteToFile. This stub instead has two static calls, each of
    /// which loads or saves a whole GH_Document in one step.
    /// </summary>
    public static class GH_Archive
    {
        // ---------- reading ----------
        public static GH_Document ReadDocument(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            var doc = new GH_Document { FilePath = Path.GetFullPath(path) };
            var groupMembers = new List<(GH_Group group, JToken members)>();
            foreach (JObject item in root["Objects"] ?? new JArray())
            {
                var obj = CreateObject((string)item["Type"]);
                if (obj == null) throw new InvalidDataException("Unknown object type: " + item["Type"]);
                if (item["NickName"] != null) obj.NickName = (string)item["NickName"];
                if (item["InstanceGuid"] != null) obj.NewInstanceGuid(Guid.Parse((string)item["InstanceGuid"]));
                if (item["Pivot"] is JArray pivot) obj.Attributes.Pivot = new PointF((float)pivot[0], (float)pivot[1]);
                obj.Attributes.Selected = (bool?)item["Selected"] ?? false;
                if (item["Inputs"] is JObject inputs && obj is IGH_Component component)
                    foreach (var input in inputs.Properties())
                    {
                        var param = (GH_Param)Find(component.Params.Input, input.Name);
                        if (param == null) throw new InvalidDataException($"{obj.NickName} has no input '{input.Name}'.");
                        param.SetPersistentData(ReadValues(input.Value, param.DataType).ToArray());
                    }
                if (obj is GH_Panel panel) panel.UserText = (string)item["UserText"] ?? string.Empty;
                if (obj is GH_NumberSlider slider)
                {
                    slider.Slider.Minimum = (decimal?)item["Min"] ?? slider.Slider.Minimum;
                    slider.Slider.Maximum = (decimal?)item["Max"] ?? slider.Slider.Maximum;
                    slider.Slider.DecimalPlaces = (int?)item["Decimals"] ?? slider.Slider.DecimalPlaces;
                    slider.SetSliderValue((decimal?)item["Value"] ?? slider.CurrentValue);
                }
                if (obj is GH_Group group)
                {
                    if (item["Colour"] != null) group.Colour = ColorTranslator.FromHtml((string)item["Colour"]);
                    groupMembers.Add((group, item["Objects"] ?? new JArray()));
                }
                doc.AddObject(obj, false);
            }

            // Groups and wires name objects by InstanceGuid or NickName, so they are joined once all objects exist.
            foreach (var (group, members) in groupMembers)
                foreach (var member in members) group.AddObject(Resolve(doc, (string)member).InstanceGuid);
            foreach (var wire in root["Wires"] ?? new JArray())
            {
                var source = ResolveParam(Resolve(doc, (string)wire["Source"]), (string)wire["SourceParam"], false);
                var target = ResolveParam(Resolve(doc, (string)wire["Target"]), (string)wire["TargetParam"], true);
                target.AddSource(source);
            }
            return doc;
        }

        private static IGH_DocumentObject Resolve(GH_Document doc, string name)
        {
            var obj = Guid.TryParse(name, out Guid id) ? doc.FindObject(id, true) : doc.Objects.FirstOrDefault(o => o.NickName == name);
            return obj ?? throw new InvalidDataException("No object named " + name);
        }

        // A component's param by Name or NickName (empty: the first); a free param is its own end of the wire.
        private static IGH_Param ResolveParam(IGH_DocumentObject obj, string name, bool input)
        {
            if (obj is IGH_Param param) return param;
            var list = input ? ((IGH_Component)obj).Params.Input : ((IGH_Component)obj).Params.Output;
            return string.IsNullOrEmpty(name) ? list[0] : Find(list, name) ?? throw new InvalidDataException($"{obj.NickName} has no param '{name}'.");
        }

        private static IGH_Param Find(List<IGH_Param> list, string name) => list.FirstOrDefault(p => p.Name == name || p.NickName == name);

        // A class name, or a component's ComponentGuid, among the loaded assemblies.
        private static IGH_DocumentObject CreateObject(string type)
        {
            bool isGuid = Guid.TryParse(type, out Guid guid);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(GH_DocumentObject).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    if (!isGuid && t.Name == type) return (IGH_DocumentObject)Activator.CreateInstance(t);
                    if (isGuid && typeof(GH_Component).IsAssignableFrom(t))
                    {
                        var component = (GH_Component)Activator.CreateInstance(t);
                        if (component.ComponentGuid == guid) return component;
                    }
                }
            }
            return null;
        }

        // One value or a list of values, read as the param's type asks.
        private static IEnumerable<object> ReadValues(JToken token, Type type)
        {
            bool isList = token is JArray array && (type != typeof(Point3d) || array.Count == 0 || array[0] is JArray);
            var tokens = isList ? token.Children().ToList() : new List<JToken> { token };
            return tokens.Select(t => ReadValue(t, type));
        }

        private static object ReadValue(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null) return null;
            if (type == typeof(Point3d)) return ReadPoint(token);
            if (type == typeof(Box)) return new Box(new BoundingBox(ReadPoint(token["Min"]), ReadPoint(token["Max"])));
            if (type == typeof(Mesh))
            {
                var mesh = new Mesh();
                foreach (var v in token["Vertices"]) mesh.Vertices.Add((double)v[0], (double)v[1], (double)v[2]);
                foreach (var f in token["Faces"])
                {
                    if (f.Count() == 4) mesh.Faces.AddFace((int)f[0], (int)f[1], (int)f[2], (int)f[3]);
                    else mesh.Faces.AddFace((int)f[0], (int)f[1], (int)f[2]);
                }
                return mesh;
            }
            return ((JValue)token).Value;
        }

        private static Point3d ReadPoint(JToken token) => new Point3d((double)token[0], (double)token[1], (double)token[2]);

        // ---------- writing: the same format, so that a saved document opens again as it was ----------
        public static void WriteDocument(GH_Document doc, string path)
        {
            var objects = new JArray();
            var wires = new JArray();
            foreach (var obj in doc.Objects)
            {
                var item = new JObject
                {
                    ["Type"] = obj is GH_Component c ? c.ComponentGuid.ToString() : obj.GetType().Name,
                    ["NickName"] = obj.NickName,
                    ["InstanceGuid"] = obj.InstanceGuid.ToString(),
                    ["Pivot"] = new JArray(obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y)
                };
                if (obj.Attributes.Selected) item["Selected"] = true;
                if (obj is GH_Panel panel) item["UserText"] = panel.UserText;
                if (obj is GH_NumberSlider slider)
                {
                    item["Min"] = slider.Slider.Minimum;
                    item["Max"] = slider.Slider.Maximum;
                    item["Value"] = slider.CurrentValue;
                    item["Decimals"] = slider.Slider.DecimalPlaces;
                }
                if (obj is GH_Group group)
                {
                    item["Objects"] = new JArray(group.ObjectIDs.Select(id => id.ToString()));
                    item["Colour"] = ColorTranslator.ToHtml(group.Colour);
                }
                if (obj is IGH_Component component)
                {
                    var inputs = new JObject();
                    foreach (GH_Param input in component.Params.Input)
                        if (input.PersistentData.DataCount > 0)
                            inputs[input.Name] = new JArray(input.PersistentData.AllData().Select(WriteValue));
                    item["Inputs"] = inputs;
                }
                objects.Add(item);

                var targets = obj is IGH_Component owner ? owner.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var target in targets)
                    foreach (var source in target.Sources)
                    {
                        var sourceObject = source.Attributes.GetTopLevel.DocObject;
                        wires.Add(new JObject
                        {
                            ["Source"] = sourceObject.InstanceGuid.ToString(),
                            ["SourceParam"] = sourceObject == source ? string.Empty : source.Name,
                            ["Target"] = obj.InstanceGuid.ToString(),
                            ["TargetParam"] = obj == target ? string.Empty : target.Name
                        });
                    }
            }
            var root = new JObject { ["Objects"] = objects, ["Wires"] = wires };
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        private static JToken WriteValue(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case Point3d p: return WritePoint(p);
                case Box box: return new JObject { ["Min"] = WritePoint(box.BoundingBox.Min), ["Max"] = WritePoint(box.BoundingBox.Max) };
                case Mesh mesh:
                    var vertices = new JArray();
                    for (int i = 0; i < mesh.Vertices.Count; i++) vertices.Add(WritePoint(mesh.Vertices[i]));
                    var faces = new JArray();
                    for (int i = 0; i < mesh.Faces.Count; i++)
                    {
                        var f = mesh.Faces[i];
                        faces.Add(f.IsQuad ? new JArray(f.A, f.B, f.C, f.D) : new JArray(f.A, f.B, f.C));
                    }
                    return new JObject { ["Vertices"] = vertices, ["Faces"] = faces };
                default: return new JValue(value);
            }
        }

        private static JArray WritePoint(Point3d p) => new JArray(p.X, p.Y, p.Z);
    }
}
