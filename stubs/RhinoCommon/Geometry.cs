// Stand-in for the Rhino host: the geometry that the stand-in commands make, each with an exact bounding box.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        /// <summary>
        /// Read-only here, while RhinoCommon's Point3d lets X, Y and Z be set.
        /// </summary>
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        /// <summary>Not valid: its minimum lies above its maximum.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public Point3d Min { get; private set; }
        public Point3d Max { get; private set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => new Vector3d(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

        /// <summary>Grows this box to hold the other; an empty box takes the other whole.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public abstract class Curve : GeometryBase
    {
        public abstract bool IsClosed { get; }
    }

    public abstract class Mesh : GeometryBase
    {
        public abstract bool IsClosed { get; }
    }

    /// <summary>An open curve between two points.</summary>
    public sealed class LineCurve : Curve
    {
        private readonly Point3d _from, _to;

        internal LineCurve(Point3d from, Point3d to) { _from = from; _to = to; }

        public override bool IsClosed => false;

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(
            new Point3d(Math.Min(_from.X, _to.X), Math.Min(_from.Y, _to.Y), Math.Min(_from.Z, _to.Z)),
            new Point3d(Math.Max(_from.X, _to.X), Math.Max(_from.Y, _to.Y), Math.Max(_from.Z, _to.Z)));
    }

    /// <summary>A closed circle in the plane z = center's z.</summary>
    public sealed class ArcCurve : Curve
    {
        private readonly Point3d _center;
        private readonly double _radius;

        internal ArcCurve(Point3d center, double radius) { _center = center; _radius = radius; }

        public override bool IsClosed => true;

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(
            new Point3d(_center.X - _radius, _center.Y - _radius, _center.Z),
            new Point3d(_center.X + _radius, _center.Y + _radius, _center.Z));
    }

    /// <summary>A solid sphere.</summary>
    public sealed class Brep : GeometryBase
    {
        private readonly Point3d _center;
        private readonly double _radius;

        internal Brep(Point3d center, double radius) { _center = center; _radius = radius; }

        /// <summary>
        /// Fixed at true because this Brep only ever holds a sphere. Rhino computes it and gives
        /// false for an open shape.
        /// </summary>
        public bool IsSolid => true;

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(
            new Point3d(_center.X - _radius, _center.Y - _radius, _center.Z - _radius),
            new Point3d(_center.X + _radius, _center.Y + _radius, _center.Z + _radius));
    }
}
