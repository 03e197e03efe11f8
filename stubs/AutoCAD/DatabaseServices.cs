// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): see README.md. It is not
// AutoCAD. A drawing is read from a plain XML text form of its own (DrawingReader.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum FileOpenMode { OpenForReadAndAllShare }

    /// <summary>Drawing units, numbered as the DXF INSUNITS codes.</summary>
    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6,
        Kilometers = 7, Yards = 10, Microns = 13, Decimeters = 14
    }

    public readonly struct Handle
    {
        private readonly long _value;
        public Handle(long value) { _value = value; }
        public override string ToString() => _value.ToString("X");
    }

    public readonly struct ObjectId
    {
        private readonly DBObject _object;
        internal ObjectId(DBObject obj) { _object = obj; }
        public static ObjectId Null => default;
        public bool IsNull => _object == null;
        public RXClass ObjectClass => _object?.GetRXClass();
        internal DBObject Object => _object;
    }

    public abstract class DBObject : IDisposable
    {
        internal Database Owner;
        internal long HandleValue;
        public ObjectId ObjectId => Owner == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(HandleValue);
        internal abstract string DxfName { get; }
        /// <summary>
        /// The class name is the .NET type name after AcDb, so DBText gives AcDbDBText and Solid3d
        /// gives AcDbSolid3d, where AutoCAD reports AcDbText and AcDb3dSolid.
        /// </summary>
        public RXClass GetRXClass() => new RXClass("AcDb" + GetType().Name, DxfName);
        public void Dispose() { }
    }

    public sealed class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public readonly struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Colors.Color Color { get; set; } = Colors.Color.FromRgb(255, 255, 255);
        internal Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Only Solid3d overrides this, so every other entity throws here, where AutoCAD also gives
        /// extents for curves, text and other entities.
        /// </summary>
        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        /// <summary>
        /// Only BlockReference overrides this, so everything else throws here, where AutoCAD also
        /// explodes polylines into lines and arcs, among others.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable);

        /// <summary>A copy outside the database, moved by <paramref name="offset"/>.</summary>
        internal Entity CopyMoved(Vector3d offset)
        {
            var copy = (Entity)MemberwiseClone();
            copy.Owner = null;
            copy.Move(offset);
            return copy;
        }

        internal abstract void Move(Vector3d offset);
    }

    public abstract class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);
    }

    public sealed class Line : Curve
    {
        private Point3d _start, _end;
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }
        internal override string DxfName => "LINE";
        public override Point3d StartPoint => _start;
        public override Point3d EndPoint => _end;
        public override double StartParam => 0;
        public override double EndParam => _start.GetVectorTo(_end).Length;
        public override Point3d GetPointAtParameter(double value) =>
            _start + (EndParam == 0 ? 0 : value / EndParam) * _start.GetVectorTo(_end);
        internal override void Move(Vector3d offset) { _start += offset; _end += offset; }
    }

    /// <summary>A circle or arc in a plane parallel to XY; the parameter is the angle.</summary>
    public class Circle : Curve
    {
        private Point3d _center;
        private readonly double _radius;
        public Circle(Point3d center, double radius) { _center = center; _radius = radius; }
        internal override string DxfName => "CIRCLE";
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double value) =>
            new Point3d(_center.X + _radius * Math.Cos(value), _center.Y + _radius * Math.Sin(value), _center.Z);
        internal override void Move(Vector3d offset) { _center += offset; }
    }

    public sealed class Arc : Circle
    {
        private readonly double _start, _end;
        /// <summary>Angles in radians, counter-clockwise from start to end.</summary>
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : base(center, radius)
        {
            _start = startAngle;
            _end = endAngle > startAngle ? endAngle : endAngle + 2 * Math.PI;
        }
        internal override string DxfName => "ARC";
        public override double StartParam => _start;
        public override double EndParam => _end;
    }

    /// <summary>A lightweight polyline of straight segments; the parameter is the vertex index.</summary>
    public sealed class Polyline : Curve
    {
        private Point3d[] _vertices;
        public Polyline(IEnumerable<Point3d> vertices) { _vertices = vertices.ToArray(); }
        internal override string DxfName => "LWPOLYLINE";
        public override double StartParam => 0;
        public override double EndParam => Math.Max(0, _vertices.Length - 1);
        /// <summary>
        /// A parameter past the last vertex extrapolates along the last segment and a negative one
        /// gives the first vertex, where AutoCAD throws for parameters outside StartParam to
        /// EndParam.
        /// </summary>
        public override Point3d GetPointAtParameter(double value)
        {
            int i = Math.Min((int)Math.Floor(value), _vertices.Length - 2);
            if (i < 0) return _vertices[0];
            return _vertices[i] + (value - i) * _vertices[i].GetVectorTo(_vertices[i + 1]);
        }
        internal override void Move(Vector3d offset) { _vertices = _vertices.Select(v => v + offset).ToArray(); }
    }

    public abstract class Ellipse : Curve { }
    public abstract class Polyline2d : Curve { }
    public abstract class Polyline3d : Curve { }
    public abstract class Spline : Curve { }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; private set; }
        public string TextString { get; }
        public DBText(Point3d position, string text) { Position = position; TextString = text; }
        internal override string DxfName => "TEXT";
        internal override void Move(Vector3d offset) { Position += offset; }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; private set; }
        public string Text { get; }
        public MText(Point3d location, string text) { Location = location; Text = text; }
        internal override string DxfName => "MTEXT";
        internal override void Move(Vector3d offset) { Location += offset; }
    }

    public sealed class DBPoint : Entity
    {
        public Point3d Position { get; private set; }
        public DBPoint(Point3d position) { Position = position; }
        internal override string DxfName => "POINT";
        internal override void Move(Vector3d offset) { Position += offset; }
    }

    /// <summary>A box solid given by two opposite corners: the only solid the stand-in models.</summary>
    public sealed class Solid3d : Entity
    {
        private Point3d _min, _max;
        public Solid3d(Point3d corner1, Point3d corner2)
        {
            _min = new Point3d(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), Math.Min(corner1.Z, corner2.Z));
            _max = new Point3d(Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y), Math.Max(corner1.Z, corner2.Z));
        }
        internal override string DxfName => "3DSOLID";
        public override Extents3d GeometricExtents => new Extents3d(_min, _max);
        internal override void Move(Vector3d offset) { _min += offset; _max += offset; }
    }

    public abstract class Surface : Entity { }
    public abstract class Region : Entity { }
    public abstract class Dimension : Entity { }

    /// <summary>A hatch; the stand-in keeps no boundary or pattern.</summary>
    public sealed class Hatch : Entity
    {
        internal override string DxfName => "HATCH";
        internal override void Move(Vector3d offset) { }
    }

    /// <summary>An insert of a block: exploding it gives its block's entities moved to the
    /// insertion point (no scale or rotation).</summary>
    public sealed class BlockReference : Entity
    {
        private readonly List<Entity> _definition;
        private Point3d _position;
        public BlockReference(Point3d position, List<Entity> definition) { _position = position; _definition = definition; }
        internal override string DxfName => "INSERT";
        internal override void Move(Vector3d offset) { _position += offset; }
        public override void Explode(DBObjectCollection entitySet)
        {
            var offset = new Point3d(0, 0, 0).GetVectorTo(_position);
            foreach (var e in _definition) entitySet.Add(e.CopyMoved(offset));
        }
    }

    /// <summary>Model space: the entities of the drawing, in order.</summary>
    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<Entity> Entities = new List<Entity>();
        internal override string DxfName => "BLOCK_RECORD";
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Database : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored, so every database starts with just an empty model space.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) { ModelSpace = new BlockTableRecord { Owner = this }; }
        internal readonly BlockTableRecord ModelSpace;
        public string Filename { get; private set; } = "";
        public UnitsValue Insunits { get; internal set; }
        public double Facetres { get; set; } = 0.5;
        public TransactionManager TransactionManager => new TransactionManager();

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            DrawingReader.Read(this, fileName);
            Filename = fileName;
        }

        /// <summary>Gives <paramref name="entity"/> the next handle and adds it to model space.</summary>
        internal void AppendToModelSpace(Entity entity)
        {
            entity.Owner = this;
            entity.HandleValue = 0x20 + ModelSpace.Entities.Count;
            ModelSpace.Entities.Add(entity);
        }

        public void Dispose() { }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// Any open mode returns the same instance, with no read or write state. Commit does
        /// nothing and Dispose rolls nothing back, whereas AutoCAD aborts the changes of a
        /// transaction that is disposed without Commit.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            id.Object ?? throw new Runtime.Exception(ErrorStatus.NotApplicable);
        public void Commit() { }
        public void Dispose() { }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpace.ObjectId;
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
