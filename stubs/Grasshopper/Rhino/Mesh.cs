// Stand-in for the RhinoCommon mesh members that BravoNex calls: building a mesh from
// vertices and faces (triangles and quads), its bounding box, and its volume, centroid and area,
// all computed for real from the vertices and faces. Vertices are kept in double precision.

using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    // ------------------------------------------------------------------
    // Mesh
    // ------------------------------------------------------------------

    /// <summary>A mesh face: a triangle (C == D) or a quad (C != D), given by vertex indices.</summary>
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c)
            : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }

        public bool IsQuad
        {
            get { return C != D; }
        }
    }

    /// <summary>The vertex locations of a mesh.</summary>
    public class MeshVertexList
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        public int Count
        {
            get { return _points.Count; }
        }

        public Point3d this[int index]
        {
            get { return _points[index]; }
        }

        /// <summary>Adds a vertex and returns its index.</summary>
        public int Add(double x, double y, double z)
        {
            return Add(new Point3d(x, y, z));
        }

        /// <summary>Adds a vertex and returns its index.</summary>
        public int Add(Point3d vertex)
        {
            _points.Add(vertex);
            return _points.Count - 1;
        }

        public Point3d Point3dAt(int index)
        {
            return _points[index];
        }
    }

    /// <summary>The faces of a mesh.</summary>
    public class MeshFaceList
    {
        private readonly MeshVertexList _vertices;
        private readonly List<MeshFace> _faces = new List<MeshFace>();

        internal MeshFaceList(MeshVertexList vertices)
        {
            _vertices = vertices;
        }

        public int Count
        {
            get { return _faces.Count; }
        }

        public MeshFace this[int index]
        {
            get { return _faces[index]; }
        }

        /// <summary>Adds a triangle and returns its index, or -1 when an index is not an existing vertex.</summary>
        public int AddFace(int a, int b, int c)
        {
            return AddFace(a, b, c, c);
        }

        /// <summary>Adds a quad and returns its index, or -1 when an index is not an existing vertex.</summary>
        public int AddFace(int a, int b, int c, int d)
        {
            if (!IsVertexIndex(a) || !IsVertexIndex(b) || !IsVertexIndex(c) || !IsVertexIndex(d)) return -1;
            _faces.Add(new MeshFace(a, b, c, d));
            return _faces.Count - 1;
        }

        private bool IsVertexIndex(int i)
        {
            return i >= 0 && i < _vertices.Count;
        }
    }

    /// <summary>A polygon mesh made of triangles and quads.</summary>
    public class Mesh
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList(Vertices);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }

        /// <summary>The box around all vertices (exact for a mesh, so "accurate" changes nothing).</summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = BoundingBox.Empty;
            for (int i = 0; i < Vertices.Count; i++)
                box.Union(Vertices[i]);
            return box;
        }

        /// <summary>
        /// The faces as triangles, as vertex index triples. A quad A,B,C,D is split into
        /// A,B,C and A,C,D.
        /// </summary>
        internal List<int[]> TriangleIndices()
        {
            var triangles = new List<int[]>();
            for (int i = 0; i < Faces.Count; i++)
            {
                MeshFace f = Faces[i];
                triangles.Add(new[] { f.A, f.B, f.C });
                if (f.IsQuad) triangles.Add(new[] { f.A, f.C, f.D });
            }
            return triangles;
        }

        /// <summary>
        /// True when the mesh has faces and every edge is shared by exactly two faces.
        /// Vertices at the same location count as one, so unwelded meshes are handled.
        /// </summary>
        internal bool IsClosedSurface()
        {
            if (Faces.Count == 0) return false;

            // Give every distinct location one id.
            var idOfLocation = new Dictionary<Point3d, int>();
            var locationId = new int[Vertices.Count];
            for (int i = 0; i < Vertices.Count; i++)
            {
                Point3d p = Vertices[i];
                if (!idOfLocation.TryGetValue(p, out int id))
                {
                    id = idOfLocation.Count;
                    idOfLocation[p] = id;
                }
                locationId[i] = id;
            }

            // Count how many faces use each edge.
            var edgeUse = new Dictionary<(int, int), int>();
            for (int i = 0; i < Faces.Count; i++)
            {
                MeshFace f = Faces[i];
                int[] corners = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int k = 0; k < corners.Length; k++)
                {
                    int u = locationId[corners[k]];
                    int v = locationId[corners[(k + 1) % corners.Length]];
                    if (u == v) continue; // collapsed edge of a degenerate face
                    var key = u < v ? (u, v) : (v, u);
                    edgeUse.TryGetValue(key, out int n);
                    edgeUse[key] = n + 1;
                }
            }

            if (edgeUse.Count == 0) return false;
            foreach (int n in edgeUse.Values)
                if (n != 2) return false;
            return true;
        }
    }

    // ------------------------------------------------------------------
    // Mass properties
    // ------------------------------------------------------------------

    /// <summary>Volume and volume centroid of a closed mesh.</summary>
    public class VolumeMassProperties
    {
        private VolumeMassProperties(double volume, Point3d centroid)
        {
            Volume = volume;
            Centroid = centroid;
        }

        /// <summary>Enclosed volume; positive when the faces point outwards, negative when they point inwards.</summary>
        public double Volume { get; }

        public Point3d Centroid { get; }

        /// <summary>
        /// Divergence theorem: every triangle forms a tetrahedron with a reference point, and
        /// the signed tetrahedron volumes add up to the enclosed volume; the centroid is the
        /// volume-weighted mean of the tetrahedron centroids. Returns null when the mesh has
        /// no faces or is open (an edge not shared by exactly two faces). For a closed mesh
        /// of zero volume the centroid is the centre of its bounding box.
        /// </summary>
        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || !mesh.IsClosedSurface()) return null;

            // Measuring from the bounding box centre keeps the numbers small.
            Point3d reference = mesh.GetBoundingBox(true).Center;

            double volume = 0.0;
            double mx = 0.0, my = 0.0, mz = 0.0; // first moments (volume * centroid)

            foreach (int[] t in mesh.TriangleIndices())
            {
                Vector3d a = mesh.Vertices[t[0]] - reference;
                Vector3d b = mesh.Vertices[t[1]] - reference;
                Vector3d c = mesh.Vertices[t[2]] - reference;

                double tetVolume = (a * Vector3d.CrossProduct(b, c)) / 6.0;
                volume += tetVolume;

                // Centroid of the tetrahedron (reference, a, b, c), relative to the reference.
                mx += tetVolume * (a.X + b.X + c.X) / 4.0;
                my += tetVolume * (a.Y + b.Y + c.Y) / 4.0;
                mz += tetVolume * (a.Z + b.Z + c.Z) / 4.0;
            }

            Point3d centroid = reference;
            if (volume != 0.0)
                centroid = new Point3d(reference.X + mx / volume, reference.Y + my / volume, reference.Z + mz / volume);

            return new VolumeMassProperties(volume, centroid);
        }
    }

    /// <summary>Surface area of a mesh.</summary>
    public class AreaMassProperties
    {
        private AreaMassProperties(double area)
        {
            Area = area;
        }

        public double Area { get; }

        /// <summary>Sum of the triangle areas (quads split in two). Returns null when the mesh has no faces.</summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;

            double area = 0.0;
            foreach (int[] t in mesh.TriangleIndices())
            {
                Point3d a = mesh.Vertices[t[0]];
                Vector3d ab = mesh.Vertices[t[1]] - a;
                Vector3d ac = mesh.Vertices[t[2]] - a;
                area += 0.5 * Vector3d.CrossProduct(ab, ac).Length;
            }
            return new AreaMassProperties(area);
        }
    }

}
