// Stand-in for the RhinoCommon mesh/plane intersection that BravoNex calls: the section
// polylines are computed for real from the mesh faces and the plane.

using System;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    using Rhino.Geometry;

    public static class Intersection
    {
        /// <summary>
        /// The section of a mesh cut by a plane, as polylines. Each face that the plane
        /// crosses gives one segment; the segments are joined end to end into polylines.
        /// A polyline that comes back to its start is closed (its last point equals its
        /// first). Points where the section goes straight on are dropped, so a box cut
        /// through its sides gives a rectangle of 4 segments whatever the triangulation.
        /// A vertex lying exactly on the plane counts as being on the positive side, so a
        /// section through a vertex or along an edge is produced once, without duplicates.
        /// Returns an empty array when the plane misses the mesh.
        /// </summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            var result = new List<Polyline>();
            if (mesh == null || mesh.Faces.Count == 0 || mesh.Vertices.Count == 0) return result.ToArray();

            BoundingBox box = mesh.GetBoundingBox(true);
            double size = Math.Max(1.0, box.Min.DistanceTo(box.Max));
            double tolerance = 1e-9 * size;

            // Signed distance of every vertex; distances within tolerance are snapped to the plane.
            var distance = new double[mesh.Vertices.Count];
            for (int i = 0; i < distance.Length; i++)
            {
                double d = plane.DistanceTo(mesh.Vertices[i]);
                distance[i] = Math.Abs(d) <= tolerance ? 0.0 : d;
            }

            // 1) One segment per crossed face.
            var segments = new List<Point3d[]>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                if (face.IsQuad)
                {
                    List<Point3d> crossings = FaceCrossings(mesh, distance, new[] { face.A, face.B, face.C, face.D });
                    if (crossings.Count == 2)
                    {
                        segments.Add(new[] { crossings[0], crossings[1] });
                        continue;
                    }
                    if (crossings.Count == 0) continue;
                    // A bent quad crossed four times: cut its two triangles instead.
                    AddTriangleSegment(mesh, distance, face.A, face.B, face.C, segments);
                    AddTriangleSegment(mesh, distance, face.A, face.C, face.D, segments);
                }
                else
                {
                    AddTriangleSegment(mesh, distance, face.A, face.B, face.C, segments);
                }
            }

            // 2) Merge segment ends that lie within tolerance into shared nodes.
            var nodes = new PointMerger(box.Min, tolerance);
            var edges = new List<(int, int)>();
            var seen = new HashSet<(int, int)>();
            foreach (Point3d[] s in segments)
            {
                int u = nodes.IndexOf(s[0]);
                int v = nodes.IndexOf(s[1]);
                if (u == v) continue; // the plane only touches the face at one point
                var key = u < v ? (u, v) : (v, u);
                if (!seen.Add(key)) continue; // same segment from two faces
                edges.Add(key);
            }

            var links = new List<int>[nodes.Count];
            for (int i = 0; i < links.Length; i++) links[i] = new List<int>();
            for (int e = 0; e < edges.Count; e++)
            {
                links[edges[e].Item1].Add(e);
                links[edges[e].Item2].Add(e);
            }

            // 3) Walk the segments into chains: open chains start at loose ends, then closed loops.
            var used = new bool[edges.Count];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int start = 0; start < nodes.Count; start++)
                {
                    bool looseEnd = links[start].Count % 2 == 1;
                    if (pass == 0 && !looseEnd) continue;

                    while (HasUnusedLink(links[start], used))
                    {
                        var chain = new List<int> { start };
                        int current = start;
                        while (true)
                        {
                            int next = -1;
                            foreach (int e in links[current])
                            {
                                if (used[e]) continue;
                                used[e] = true;
                                next = edges[e].Item1 == current ? edges[e].Item2 : edges[e].Item1;
                                break;
                            }
                            if (next < 0) break;
                            chain.Add(next);
                            current = next;
                            if (current == start) break;
                        }
                        Polyline polyline = BuildPolyline(chain, nodes);
                        if (polyline.Count >= 2) result.Add(polyline);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>Where the plane crosses the edges of one face, in the order of the face edges.</summary>
        private static List<Point3d> FaceCrossings(Mesh mesh, double[] distance, int[] corners)
        {
            var crossings = new List<Point3d>();
            for (int k = 0; k < corners.Length; k++)
            {
                int i = corners[k];
                int j = corners[(k + 1) % corners.Length];
                bool iBelow = distance[i] < 0.0;
                bool jBelow = distance[j] < 0.0;
                if (iBelow == jBelow) continue;

                // Always interpolate from the vertex below to the vertex on/above, so the two
                // faces sharing an edge compute exactly the same point.
                int below = iBelow ? i : j;
                int above = iBelow ? j : i;
                crossings.Add(EdgeCrossing(mesh.Vertices[below], distance[below], mesh.Vertices[above], distance[above]));
            }
            return crossings;
        }

        private static void AddTriangleSegment(Mesh mesh, double[] distance, int a, int b, int c, List<Point3d[]> segments)
        {
            List<Point3d> crossings = FaceCrossings(mesh, distance, new[] { a, b, c });
            if (crossings.Count == 2) segments.Add(new[] { crossings[0], crossings[1] });
        }

        private static Point3d EdgeCrossing(Point3d below, double dBelow, Point3d above, double dAbove)
        {
            if (dAbove == 0.0) return above;
            double t = dBelow / (dBelow - dAbove);
            return new Point3d(
                below.X + t * (above.X - below.X),
                below.Y + t * (above.Y - below.Y),
                below.Z + t * (above.Z - below.Z));
        }

        private static bool HasUnusedLink(List<int> links, bool[] used)
        {
            foreach (int e in links)
                if (!used[e]) return true;
            return false;
        }

        /// <summary>Turns a node chain into a polyline, dropping points where it goes straight on.</summary>
        private static Polyline BuildPolyline(List<int> chain, PointMerger nodes)
        {
            bool closed = chain.Count >= 4 && chain[0] == chain[chain.Count - 1];

            var points = new List<Point3d>();
            int count = closed ? chain.Count - 1 : chain.Count; // a closed chain repeats its start
            for (int i = 0; i < count; i++) points.Add(nodes.PointAt(chain[i]));

            // Keep a point only where the section turns. The start and end of an open chain stay.
            var kept = new List<Point3d> { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                bool lastOfOpenChain = !closed && i == points.Count - 1;
                Point3d next = i + 1 < points.Count ? points[i + 1] : points[0];
                if (lastOfOpenChain || !IsStraightOn(kept[kept.Count - 1], points[i], next, nodes.Tolerance))
                    kept.Add(points[i]);
            }
            // In a loop the start point may itself lie on a straight run.
            if (closed && kept.Count > 3 && IsStraightOn(kept[kept.Count - 1], kept[0], kept[1], nodes.Tolerance))
                kept.RemoveAt(0);
            points = kept;

            if (closed) points.Add(points[0]);
            return new Polyline(points);
        }

        private static bool IsStraightOn(Point3d prev, Point3d p, Point3d next, double tolerance)
        {
            Vector3d incoming = p - prev;
            Vector3d outgoing = next - p;
            if (incoming * outgoing <= 0.0) return false;
            Vector3d across = next - prev;
            double span = across.Length;
            if (span <= 0.0) return false;
            double offLine = Vector3d.CrossProduct(p - prev, across).Length / span;
            return offLine <= tolerance;
        }

        /// <summary>
        /// Gives points within tolerance of each other the same index. Points are kept in a
        /// grid of tolerance-sized cells counted from a corner, so only neighbouring cells are searched.
        /// </summary>
        private class PointMerger
        {
            private readonly Point3d _corner;
            private readonly List<Point3d> _points = new List<Point3d>();
            private readonly Dictionary<(long, long, long), List<int>> _cells = new Dictionary<(long, long, long), List<int>>();

            public PointMerger(Point3d corner, double tolerance)
            {
                _corner = corner;
                Tolerance = tolerance;
            }

            public double Tolerance { get; }

            public int Count
            {
                get { return _points.Count; }
            }

            public Point3d PointAt(int index)
            {
                return _points[index];
            }

            public int IndexOf(Point3d p)
            {
                long cx = Cell(p.X - _corner.X), cy = Cell(p.Y - _corner.Y), cz = Cell(p.Z - _corner.Z);
                for (long i = cx - 1; i <= cx + 1; i++)
                    for (long j = cy - 1; j <= cy + 1; j++)
                        for (long k = cz - 1; k <= cz + 1; k++)
                        {
                            if (!_cells.TryGetValue((i, j, k), out List<int> members)) continue;
                            foreach (int index in members)
                                if (_points[index].DistanceTo(p) <= Tolerance) return index;
                        }

                _points.Add(p);
                var key = (cx, cy, cz);
                if (!_cells.TryGetValue(key, out List<int> cell))
                {
                    cell = new List<int>();
                    _cells[key] = cell;
                }
                cell.Add(_points.Count - 1);
                return _points.Count - 1;
            }

            private long Cell(double offset)
            {
                return (long)Math.Floor(offset / Tolerance);
            }
        }
    }
}
