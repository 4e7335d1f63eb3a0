// Stand-in for the Grasshopper host (Grasshopper, Grasshopper.Kernel.Data, Grasshopper.Kernel.Types): data trees,
// their paths, and the goo wrappers the components hand over.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    /// <summary>
    /// Grasshopper's GH_Goo&lt;T&gt; also makes each goo type implement IsValid, TypeName,
    /// TypeDescription and Duplicate; this stub asks for none.
    /// </summary>
    public sealed class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = (int[])indices.Clone(); }

        public int[] Indices { get; }

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Indices.Length, other.Indices.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Indices.Length.CompareTo(other.Indices.Length);
        }

        public override bool Equals(object obj) => obj is GH_Path p && CompareTo(p) == 0;
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
    }
}

namespace Grasshopper
{
    // A tree of lists, each under a path; branches keep the order in which they were made.
    public class DataTree<T> : IGH_DataTree
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        /// <summary>
        /// Paths follow the order in which branches were first made; Grasshopper's DataTree keeps
        /// them sorted by path.
        /// </summary>
        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public int DataCount => _branches.Values.Sum(b => b.Count);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                _branches[path] = branch;
                _paths.Add(path);
            }
            return branch;
        }

        public void Add(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AddRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public List<T> AllData() => _paths.SelectMany(p => _branches[p]).ToList();

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        public object ScriptVariable() => Value;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number(double value) { Value = value; }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d value) { Value = value; }
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve(Curve value) { Value = value; }
    }
}
