using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace BravoNex.AI
{
    /// <summary>Describes the objects of the active Grasshopper document: identity, place, messages, value and wires.</summary>
    public static class GhInspector
    {
        // ── All objects ────────────────────────────────────────────────────────────

        /// <summary>One entry per object of the active document; empty when there is no active document.</summary>
        public static List<GhComponentInfo> GetAllObjects()
        {
            var infos = new List<GhComponentInfo>();
            GH_Document doc = ActiveDocument();
            if (doc == null) return infos;

            foreach (var obj in doc.Objects)
                infos.Add(Describe(obj));
            return infos;
        }

        internal static GH_Document ActiveDocument()
        {
            // Null when no canvas is open or the canvas shows no document.
            return Grasshopper.Instances.ActiveCanvas?.Document;
        }

        // ── One object ─────────────────────────────────────────────────────────────

        internal static GhComponentInfo Describe(IGH_DocumentObject obj)
        {
            // RuntimeLevel starts as "N/A" and is replaced only for components.
            var info = new GhComponentInfo
            {
                Id = obj.InstanceGuid.ToString(),
                Name = obj.Name,
                NickName = obj.NickName,
                TypeName = obj.GetType().Name,
                Category = obj.Category,
                SubCategory = obj.SubCategory,
                RuntimeLevel = "N/A"
            };

            if (obj.Attributes != null)
            {
                info.PivotX = obj.Attributes.Pivot.X;
                info.PivotY = obj.Attributes.Pivot.Y;
            }

            if (obj is IGH_Component component)
            {
                GH_RuntimeMessageLevel level = component.RuntimeMessageLevel;
                // Blank means the component has no messages; it is reported as "OK" so readers
                // never get an empty level.
                info.RuntimeLevel = level == GH_RuntimeMessageLevel.Blank ? "OK" : level.ToString();

                foreach (var input in component.Params.Input)
                    info.Inputs.Add(DescribeParam(input, true));
                foreach (var output in component.Params.Output)
                    info.Outputs.Add(DescribeParam(output, false));
            }
            else if (obj is IGH_Param param)
            {
                // A free param is both ends of its own wires; a slider takes no wire in.
                if (!(obj is GH_NumberSlider))
                    info.Inputs.Add(DescribeParam(param, true));
                info.Outputs.Add(DescribeParam(param, false));
            }

            // Invariant culture keeps a dot as the decimal mark whatever the user locale, e.g.
            // "0.5" rather than "0,5".
            if (obj is GH_NumberSlider slider)
                info.Value = slider.CurrentValue.ToString(CultureInfo.InvariantCulture);
            else if (obj is GH_Panel panel)
                info.Value = panel.UserText;

            return info;
        }

        private static GhParamInfo DescribeParam(IGH_Param param, bool withSources)
        {
            var info = new GhParamInfo { Name = param.Name };
            // Outputs carry only a name. Wires are recorded at the receiving end only, so each
            // wire appears once in a snapshot.
            if (!withSources) return info;

            foreach (var source in param.Sources)
            {
                // The wire starts at the object on the canvas that owns the source param (a component, or the param itself).
                IGH_DocumentObject owner = source.Attributes.GetTopLevel.DocObject;
                // SourceId equals the Id of the owning object's own entry, so a wire can be
                // followed back through the object list.
                info.Sources.Add(new GhSourceInfo
                {
                    SourceId = owner.InstanceGuid.ToString(),
                    SourceParam = source.Name
                });
            }
            return info;
        }
    }
}
