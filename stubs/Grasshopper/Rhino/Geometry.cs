// Stand-in for the RhinoCommon geometry members that BravoNex calls: points, vectors,
// planes, bounding boxes, boxes, polylines and polyline curves (meshes are in Mesh.cs,
// mesh/plane sections in Intersection.cs). Every result is computed for real from the input.
// Simplifications compared with RhinoCommon: Box is always aligned with the world axes, and
// only the members used by the plug-in (or needed to build its inputs) exist.

using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Collections;

namespace Rhino.Geometry
{
    /// <summary>Shared numeric helpers.</summary>
    internal static class GeometryMath
    {
        /// <summary>The marker RhinoCommon uses for "no value" coordinates.</summary>
        internal const double UnsetValue = -1.23432101234321e+308;

        internal static bool IsValidNumber(double v)
        {
            return v != UnsetValue && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        internal static string Format(double x, double y, double z)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
        }
    }

    // ------------------------------------------------------------------
    // Point3d
    // ------------------------------------------------------------------

    /// <summary>A location in 3D space. Two points are equal when all coordinates are equal.</summary>
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>A point whose coordinates are all the "unset" marker; not valid.</summary>
        public static Point3d Unset
        {
            get { return new Point3d(GeometryMath.UnsetValue, GeometryMath.UnsetValue, GeometryMath.UnsetValue); }
        }

        /// <summary>True when every coordinate is a finite number and not the unset marker.</summary>
        public bool IsValid
        {
            get { return GeometryMath.IsValidNumber(X) && GeometryMath.IsValidNumber(Y) && GeometryMath.IsValidNumber(Z); }
        }

        public double DistanceTo(Point3d other)
        {
            double dx = other.X - X;
            double dy = other.Y - Y;
            double dz = other.Z - Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static Point3d operator +(Point3d p, Vector3d v)
        {
            return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        }

        public static Point3d operator -(Point3d p, Vector3d v)
        {
            return new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        }

        /// <summary>The vector that goes from b to a.</summary>
        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        public bool Equals(Point3d other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d && Equals((Point3d)obj);
        }

        public override int GetHashCode()
        {
            // 0.0 and -0.0 are equal, so they must hash the same.
            double x = X == 0.0 ? 0.0 : X;
            double y = Y == 0.0 ? 0.0 : Y;
            double z = Z == 0.0 ? 0.0 : Z;
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + x.GetHashCode();
                hash = hash * 31 + y.GetHashCode();
                hash = hash * 31 + z.GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            return GeometryMath.Format(X, Y, Z);
        }
    }

    // ------------------------------------------------------------------
    // Vector3d
    // ------------------------------------------------------------------

    /// <summary>A direction and magnitude in 3D space.</summary>
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis { get { return new Vector3d(1.0, 0.0, 0.0); } }
        public static Vector3d YAxis { get { return new Vector3d(0.0, 1.0, 0.0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0.0, 0.0, 1.0); } }

        /// <summary>A vector whose components are all the "unset" marker; not valid.</summary>
        public static Vector3d Unset
        {
            get { return new Vector3d(GeometryMath.UnsetValue, GeometryMath.UnsetValue, GeometryMath.UnsetValue); }
        }

        public bool IsValid
        {
            get { return GeometryMath.IsValidNumber(X) && GeometryMath.IsValidNumber(Y) && GeometryMath.IsValidNumber(Z); }
        }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        /// <summary>True when no component is larger than tolerance in absolute value.</summary>
        public bool IsTiny(double tolerance)
        {
            return Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;
        }

        /// <summary>Scales the vector to length 1. Returns false (and leaves it unchanged) when that is impossible.</summary>
        public bool Unitize()
        {
            if (!IsValid) return false;
            double length = Length;
            if (!(length > 0.0) || double.IsInfinity(length)) return false;
            X /= length;
            Y /= length;
            Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3d operator *(Vector3d v, double s)
        {
            return new Vector3d(v.X * s, v.Y * s, v.Z * s);
        }

        public static Vector3d operator *(double s, Vector3d v)
        {
            return new Vector3d(v.X * s, v.Y * s, v.Z * s);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3d operator -(Vector3d v)
        {
            return new Vector3d(-v.X, -v.Y, -v.Z);
        }

        public override string ToString()
        {
            return GeometryMath.Format(X, Y, Z);
        }
    }

    // ------------------------------------------------------------------
    // Plane
    // ------------------------------------------------------------------

    /// <summary>
    /// A plane with an origin and a right-handed orthonormal frame (XAxis x YAxis = ZAxis).
    /// Built from an origin and a normal, the X axis is world X projected onto the plane,
    /// or world Y when the normal is closer to world X than to the other axes; then
    /// Y = Z x X. So: normal +Z gives X = world X, Y = world Y; normal +Y gives
    /// X = world X, Y = world -Z; normal +X gives X = world Y, Y = world Z.
    /// </summary>
    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;

            Vector3d z = normal;
            z.Unitize();

            bool normalMostlyAlongX = Math.Abs(z.X) >= Math.Abs(z.Y) && Math.Abs(z.X) >= Math.Abs(z.Z);
            Vector3d helper = normalMostlyAlongX ? Vector3d.YAxis : Vector3d.XAxis;

            // Remove the part of the helper that lies along the normal.
            Vector3d x = helper - z * (helper * z);
            x.Unitize();

            ZAxis = z;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public Vector3d Normal
        {
            get { return ZAxis; }
        }

        /// <summary>Signed distance from the plane to the point (positive on the normal side).</summary>
        public double DistanceTo(Point3d point)
        {
            return (point - Origin) * ZAxis;
        }

        /// <summary>
        /// Expresses a world point in plane coordinates: X and Y along the plane axes,
        /// Z is the signed height above the plane.
        /// </summary>
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            Vector3d d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return ptSample.IsValid && Origin.IsValid;
        }
    }

    // ------------------------------------------------------------------
    // BoundingBox and Box
    // ------------------------------------------------------------------

    /// <summary>An axis-aligned box given by its minimum and maximum corners.</summary>
    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>An inside-out box that contains nothing; not valid. Union with a point starts a box there.</summary>
        public static BoundingBox Empty
        {
            get
            {
                return new BoundingBox(
                    new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                    new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));
            }
        }

        /// <summary>True when both corners are valid and Min is not above Max on any axis.</summary>
        public bool IsValid
        {
            get
            {
                return Min.IsValid && Max.IsValid
                    && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
            }
        }

        public Point3d Center
        {
            get { return new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z)); }
        }

        /// <summary>Grows this box so it contains the point. An invalid box becomes the point itself.</summary>
        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid)
            {
                Min = point;
                Max = point;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        /// <summary>The smallest box containing both boxes; an invalid box is ignored.</summary>
        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            var result = a;
            result.Union(b.Min);
            result.Union(b.Max);
            return result;
        }
    }

    /// <summary>A solid box. This stand-in only supports boxes aligned with the world axes.</summary>
    public struct Box
    {
        private readonly BoundingBox _extents;

        public Box(BoundingBox bbox)
        {
            _extents = bbox;
        }

        public static Box Unset
        {
            get { return new Box(new BoundingBox(Point3d.Unset, Point3d.Unset)); }
        }

        public bool IsValid
        {
            get { return _extents.IsValid; }
        }

        public BoundingBox BoundingBox
        {
            get { return _extents; }
        }
    }

    // ------------------------------------------------------------------
    // Polyline and curves
    // ------------------------------------------------------------------

    /// <summary>An ordered list of points joined by straight segments.</summary>
    public class Polyline : Point3dList
    {
        public Polyline()
        {
        }

        public Polyline(IEnumerable<Point3d> points)
            : base(points)
        {
        }

        /// <summary>True when there are at least 4 points and the last point equals the first.</summary>
        public bool IsClosed
        {
            get { return Count >= 4 && this[0] == this[Count - 1]; }
        }

        /// <summary>Sum of the segment lengths.</summary>
        public double Length
        {
            get
            {
                double length = 0.0;
                for (int i = 1; i < Count; i++)
                    length += this[i - 1].DistanceTo(this[i]);
                return length;
            }
        }
    }

    /// <summary>Base class of curves.</summary>
    public abstract class Curve
    {
        public abstract Point3d PointAtStart { get; }
        public abstract Point3d PointAtEnd { get; }
        public abstract double GetLength();
    }

    /// <summary>A curve made of straight segments through a list of points.</summary>
    public class PolylineCurve : Curve
    {
        private readonly List<Point3d> _points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = points == null ? new List<Point3d>() : new List<Point3d>(points);
        }

        public int PointCount
        {
            get { return _points.Count; }
        }

        public Point3d Point(int index)
        {
            return _points[index];
        }

        public Polyline ToPolyline()
        {
            return new Polyline(_points);
        }

        public override Point3d PointAtStart
        {
            get { return _points.Count > 0 ? _points[0] : Point3d.Unset; }
        }

        public override Point3d PointAtEnd
        {
            get { return _points.Count > 0 ? _points[_points.Count - 1] : Point3d.Unset; }
        }

        public override double GetLength()
        {
            return ToPolyline().Length;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Polyline Curve ({0} points, length {1:0.####}) from {2} to {3}",
                _points.Count, GetLength(), PointAtStart, PointAtEnd);
        }
    }
}

namespace Rhino.Collections
{
    using Rhino.Geometry;

    /// <summary>A resizable list of points.</summary>
    public class Point3dList : List<Point3d>
    {
        public Point3dList()
        {
        }

        public Point3dList(IEnumerable<Point3d> points)
            : base(points)
        {
        }
    }
}
