// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): see README.md. It is not AutoCAD.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
    }

    public sealed class Point3dCollection
    {
        private readonly List<Point3d> _points = new List<Point3d>();
        public int Count => _points.Count;
        /// <summary>
        /// The indexer here is read-only, whereas AutoCAD's Point3dCollection also lets an item be
        /// replaced through it.
        /// </summary>
        public Point3d this[int index] => _points[index];
        public int Add(Point3d p) { _points.Add(p); return _points.Count - 1; }
    }
}
