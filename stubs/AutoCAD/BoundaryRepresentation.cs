// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.BoundaryRepresentation): see README.md. It
// is not AutoCAD's modeler: it meshes the six faces of a box solid and nothing else.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum Element2dShape { Default, AllTriangles, AllQuadrilaterals }

    public sealed class Brep : IDisposable
    {
        public Brep(Entity entity)
        {
            // Only a Solid3d is accepted, and only its extents are kept, so any solid meshes as
            // its bounding box; AutoCAD's Brep also takes regions, surfaces and bodies and models
            // their true faces.
            if (!(entity is Solid3d)) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            Extents = entity.GeometricExtents;
        }
        internal Extents3d Extents { get; }
        public void Dispose() { }
    }

    public sealed class Mesh2dControl : IDisposable
    {
        public double MaxNodeSpacing { get; set; }
        public uint MaxSubdivisions { get; set; }
        /// <summary>
        /// The two tolerances and MaxSubdivisions are stored but never read by this stub's Mesh2d,
        /// which uses only MaxNodeSpacing and ElementShape, while AutoCAD's mesher applies them.
        /// </summary>
        public double DistanceTolerance { get; set; }
        public double AngleTolerance { get; set; }
        public Element2dShape ElementShape { get; set; }
        public void Dispose() { }
    }

    public sealed class Mesh2dFilter : IDisposable
    {
        internal readonly List<KeyValuePair<Brep, Mesh2dControl>> Entries = new List<KeyValuePair<Brep, Mesh2dControl>>();
        public void Insert(Brep brep, Mesh2dControl control) => Entries.Add(new KeyValuePair<Brep, Mesh2dControl>(brep, control));
        public void Dispose() { }
    }

    public sealed class Node : IDisposable
    {
        internal Node(Point3d point) { Point = point; }
        public Point3d Point { get; }
        public void Dispose() { }
    }

    public sealed class Element2d : IDisposable
    {
        internal Element2d(params Point3d[] points) { Nodes = Array.ConvertAll(points, p => new Node(p)); }
        public IEnumerable<Node> Nodes { get; }
        public void Dispose() { }
    }

    /// <summary>Each face of the box split into a grid whose cells have no edge longer than
    /// MaxNodeSpacing: quads, or two triangles a cell for AllTriangles. Vertices run
    /// counter-clockwise seen from outside.</summary>
    public sealed class Mesh2d : IDisposable
    {
        private readonly List<Element2d> _elements = new List<Element2d>();

        public Mesh2d(Mesh2dFilter filter)
        {
            foreach (var entry in filter.Entries)
            {
                Point3d a = entry.Key.Extents.MinPoint, b = entry.Key.Extents.MaxPoint;
                var x = new Vector3d(b.X - a.X, 0, 0);
                var y = new Vector3d(0, b.Y - a.Y, 0);
                var z = new Vector3d(0, 0, b.Z - a.Z);
                var control = entry.Value;
                AddFace(a, y, x, control);
                AddFace(new Point3d(a.X, a.Y, b.Z), x, y, control);
                AddFace(a, x, z, control);
                AddFace(new Point3d(a.X, b.Y, a.Z), z, x, control);
                AddFace(a, z, y, control);
                AddFace(new Point3d(b.X, a.Y, a.Z), y, z, control);
            }
        }

        public IEnumerable<Element2d> Element2ds => _elements;

        private void AddFace(Point3d origin, Vector3d u, Vector3d v, Mesh2dControl control)
        {
            int nu = Cells(u.Length, control.MaxNodeSpacing), nv = Cells(v.Length, control.MaxNodeSpacing);
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    Point3d p00 = At(origin, u, v, i / (double)nu, j / (double)nv),
                            p10 = At(origin, u, v, (i + 1) / (double)nu, j / (double)nv),
                            p11 = At(origin, u, v, (i + 1) / (double)nu, (j + 1) / (double)nv),
                            p01 = At(origin, u, v, i / (double)nu, (j + 1) / (double)nv);
                    if (control.ElementShape == Element2dShape.AllTriangles)
                    {
                        _elements.Add(new Element2d(p00, p10, p11));
                        _elements.Add(new Element2d(p00, p11, p01));
                    }
                    else
                        _elements.Add(new Element2d(p00, p10, p11, p01));
                }
        }

        private static int Cells(double length, double spacing) =>
            spacing > 0 ? Math.Max(1, (int)Math.Ceiling(length / spacing - 1e-9)) : 1;

        private static Point3d At(Point3d origin, Vector3d u, Vector3d v, double s, double t) =>
            origin + s * u + t * v;

        public void Dispose() { }
    }
}
