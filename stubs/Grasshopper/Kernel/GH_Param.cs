// Stand-in for the Grasshopper host (Grasshopper.Kernel, Grasshopper.Kernel.Parameters): params hold data,
// take it along wires from their sources, and cast it to their own type as Grasshopper's params do.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        DataTree<object> VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    public abstract class GH_Param : GH_DocumentObject, IGH_Param
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();

        // The component this param belongs to; null for a param standing free on the canvas.
        internal GH_Component Owner;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IList<IGH_Param> Recipients => _recipients.AsReadOnly();

        // Data set on the param itself (a default, or what a user typed in); used when no wire feeds it.
        public DataTree<object> PersistentData { get; } = new DataTree<object>();

        // Data of the last solution.
        public DataTree<object> VolatileData { get; } = new DataTree<object>();

        // The type every item is cast to.
        internal abstract Type DataType { get; }

        internal override GH_DocumentObject TopLevelObject => (GH_DocumentObject)Owner ?? this;

        public void AddSource(IGH_Param source)
        {
            if (source == null || _sources.Contains(source)) return;
            _sources.Add(source);
            ((GH_Param)source)._recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null || !_sources.Remove(source)) return;
            ((GH_Param)source)._recipients.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToArray()) RemoveSource(source);
        }

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            var path = new GH_Path(0);
            PersistentData.EnsurePath(path);
            foreach (var value in values) PersistentData.Add(Cast(value), path);
        }

        // Puts the items of one or more trees into the volatile data, cast to this param's type.
        internal void SetVolatileData(params IGH_DataTree[] trees)
        {
            VolatileData.Clear();
            foreach (var tree in trees)
                foreach (var path in tree.Paths)
                {
                    VolatileData.EnsurePath(path);
                    foreach (var item in tree.Branch(path)) VolatileData.Add(Cast(item), path);
                }
        }

        internal object Cast(object value)
        {
            if (value is IGH_Goo goo) value = goo.ScriptVariable();
            return GH_Convert.TryCast(value, DataType, out object cast) ? cast : value;
        }

        // A param collects its sources' data, or else its persistent data.
        internal override void ComputeData()
        {
            // DataMapping is not applied here: collected data keeps the paths it came with.
            // Grasshopper flattens or grafts the collected data when a param is set to Flatten or
            // Graft.
            if (_sources.Count == 0) SetVolatileData(PersistentData);
            else SetVolatileData(_sources.Select(source => (IGH_DataTree)source.VolatileData).ToArray());
        }

        internal override IEnumerable<GH_Param> OutputParams() { yield return this; }
        internal override IEnumerable<GH_Param> InputParams() { yield return this; }
    }

    // ---------- conversions between the data types, as Grasshopper casts them ----------
    public static class GH_Convert
    {
        public static bool TryCast(object value, Type target, out object result)
        {
            result = null;
            if (value is IGH_Goo goo) value = goo.ScriptVariable();
            if (value == null) return false;
            if (target.IsInstanceOfType(value)) { result = value; return true; }

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (typeof(IGH_Goo).IsAssignableFrom(target))
            {
                foreach (var ctor in target.GetConstructors())
                {
                    var parameters = ctor.GetParameters();
                    if (parameters.Length == 1 && TryCast(value, parameters[0].ParameterType, out object inner))
                    {
                        result = ctor.Invoke(new[] { inner });
                        return true;
                    }
                }
                return false;
            }
            if (target == typeof(string)) { result = Convert.ToString(value, inv); return true; }
            try
            {
                if (target == typeof(double) && (value is IConvertible)) { result = Convert.ToDouble(value, inv); return true; }
                if (target == typeof(int) && (value is IConvertible)) { result = Convert.ToInt32(value, inv); return true; }
                if (target == typeof(bool) && (value is IConvertible)) { result = Convert.ToBoolean(value, inv); return true; }
                if (target == typeof(decimal) && (value is IConvertible)) { result = Convert.ToDecimal(value, inv); return true; }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            if (target == typeof(Box) && value is BoundingBox bbox) { result = new Box(bbox); return true; }
            if (target == typeof(Curve) && value is Polyline polyline) { result = new PolylineCurve(polyline); return true; }
            return false;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        internal override Type DataType => typeof(double);
    }

    public class Param_Integer : GH_Param
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        internal override Type DataType => typeof(int);
    }

    public class Param_Boolean : GH_Param
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        internal override Type DataType => typeof(bool);
    }

    public class Param_String : GH_Param
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        internal override Type DataType => typeof(string);
    }

    public class Param_Point : GH_Param
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        internal override Type DataType => typeof(Point3d);
    }

    public class Param_Mesh : GH_Param
    {
        public Param_Mesh() : base("Mesh", "M", "Contains a collection of polygon meshes", "Params", "Geometry") { }
        internal override Type DataType => typeof(Mesh);
    }

    public class Param_Box : GH_Param
    {
        public Param_Box() : base("Box", "Box", "Contains a collection of boxes", "Params", "Geometry") { }
        internal override Type DataType => typeof(Box);
    }

    public class Param_Curve : GH_Param
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry") { }
        internal override Type DataType => typeof(Curve);
    }
}
