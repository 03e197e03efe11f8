// Part of the stand-in for AutoCAD (see README.md): a real .dwg can't be read here, so a drawing
// is a file named .dwg holding this plain XML form:
//   <drawing insunits="Millimeters">
//     <block name="B"> entities </block>
//     <model> entities </model>
//   </drawing>
// Entities: <line start end/>, <circle center radius/>, <arc center radius start-angle end-angle/>
// (degrees), <polyline points="x,y,z;x,y,z..."/>, <text position value/>, <mtext position value/>,
// <point position/>, <solid min max/> (a box), <hatch/>, <insert block position/>. Points are
// "x,y,z". Each may have layer="..", color="r,g,b" and <property name=".." value=".."/> children.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingReader
    {
        public static void Read(Database db, string fileName)
        {
            var root = XDocument.Load(fileName).Root;
            if (root == null || root.Name != "drawing")
                throw new FormatException(fileName + " is not a drawing.");
            db.Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), (string)root.Attribute("insunits") ?? "Undefined");

            var blocks = root.Elements("block").ToDictionary(b => (string)b.Attribute("name"), b => new List<Entity>());
            foreach (var b in root.Elements("block"))
                blocks[(string)b.Attribute("name")].AddRange(b.Elements().Select(e => ReadEntity(e, blocks)));
            foreach (var e in root.Elements("model").Elements())
                db.AppendToModelSpace(ReadEntity(e, blocks));
        }

        private static Entity ReadEntity(XElement e, Dictionary<string, List<Entity>> blocks)
        {
            Entity entity;
            switch (e.Name.LocalName)
            {
                case "line": entity = new Line(P(e, "start"), P(e, "end")); break;
                case "circle": entity = new Circle(P(e, "center"), D(e, "radius")); break;
                case "arc":
                    entity = new Arc(P(e, "center"), D(e, "radius"),
                        D(e, "start-angle") * Math.PI / 180, D(e, "end-angle") * Math.PI / 180);
                    break;
                case "polyline":
                    entity = new Polyline(((string)e.Attribute("points")).Split(';').Select(Point));
                    break;
                case "text": entity = new DBText(P(e, "position"), (string)e.Attribute("value")); break;
                case "mtext": entity = new MText(P(e, "position"), (string)e.Attribute("value")); break;
                case "point": entity = new DBPoint(P(e, "position")); break;
                case "solid": entity = new Solid3d(P(e, "min"), P(e, "max")); break;
                case "hatch": entity = new Hatch(); break;
                case "insert": entity = new BlockReference(P(e, "position"), blocks[(string)e.Attribute("block")]); break;
                default: throw new FormatException("Unknown entity <" + e.Name + ">.");
            }
            entity.Layer = (string)e.Attribute("layer") ?? "0";
            var color = (string)e.Attribute("color");
            if (color != null)
            {
                var c = color.Split(',').Select(byte.Parse).ToArray();
                entity.Color = Colors.Color.FromRgb(c[0], c[1], c[2]);
            }
            foreach (var p in e.Elements("property"))
                entity.Properties[(string)p.Attribute("name")] = (string)p.Attribute("value");
            return entity;
        }

        private static double D(XElement e, string name) =>
            double.Parse((string)e.Attribute(name), CultureInfo.InvariantCulture);

        private static Point3d P(XElement e, string name) => Point((string)e.Attribute(name));

        private static Point3d Point(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
    }
}
