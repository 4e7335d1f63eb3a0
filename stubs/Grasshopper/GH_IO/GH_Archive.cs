// Stand-in for the Grasshopper host (GH_IO.Serialization): reads a document from the stand-in's own plain JSON
// format, documented in the README; Grasshopper's own .gh archives are not read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace GH_IO.Serialization
{
    public static class GH_Archive
    {
        public static GH_Document ReadDocument(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            var doc = new GH_Document { FilePath = Path.GetFullPath(path) };
            foreach (JObject item in root["Objects"] ?? new JArray())
            {
                var obj = CreateObject((string)item["Type"]);
                if (obj == null) throw new InvalidDataException("Unknown object type: " + item["Type"]);
                if (item["NickName"] != null) obj.NickName = (string)item["NickName"];
                if (item["InstanceGuid"] != null) obj.NewInstanceGuid(Guid.Parse((string)item["InstanceGuid"]));
                if (item["Inputs"] is JObject inputs && obj is IGH_Component component)
                    foreach (var input in inputs.Properties())
                    {
                        var param = (GH_Param)component.Params.Input.FirstOrDefault(p => p.Name == input.Name || p.NickName == input.Name);
                        if (param == null) throw new InvalidDataException($"{obj.NickName} has no input '{input.Name}'.");
                        param.SetPersistentData(ReadValues(input.Value, param.DataType).ToArray());
                    }
                doc.AddObject(obj, false);
            }
            return doc;
        }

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
    }
}
