/*
 * Tests the writers and settings loaders directly: IfcWriter lines after a header, ObjWriter
 * geometry and materials fed through WriteSolid, and the mesh, entity-type and property settings
 * files read from the config folder that Sandbox.Clean empties first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ACAD2IFC.Export;
using Xunit;

namespace ACAD2IFC.Tests
{
    /// <summary>The rules the exports rest on: IFC and OBJ writing, and the settings files.</summary>
    public class RulesTests
    {
        /// <summary>
        /// A unit square at height 3, given corner by corner; the OBJ test traces its first corner.
        /// </summary>
        private static readonly ExportPoint[] Square =
        {
            new ExportPoint(1, 2, 3), new ExportPoint(2, 2, 3), new ExportPoint(2, 3, 3), new ExportPoint(1, 3, 3)
        };

        [Fact]
        public void IfcHeaderTakesIfcPropertiesFieldsAndEscapesText()
        {
            var writer = new IfcWriter();
            writer.WriteHeader(new List<string> { "desc;Bridge O'Neil", "site;", "building;", "storey;" }, 1);
            writer.WriteAnnotation("Line 1\nLine 2", new Dictionary<string, string>(), Square[0], "it's", null);

            // A single quote inside STEP text is written doubled, so O'Neil becomes O''Neil.
            Assert.Contains("FILE_DESCRIPTION(('Bridge O''Neil'), '2;1');", writer.Lines);
            Assert.Contains(writer.Lines, l => l.StartsWith("#23=IFCSITE(") && l.Contains(",#7,'site',"));   // empty: first field
            // The newline in the annotation text is written as a space, and the quote in the
            // description is doubled.
            Assert.Contains(writer.Lines, l => Regex.IsMatch(l, @"=IFCANNOTATION\('[^']+',#7,'Line 1 Line 2','it''s',\$,#\d+,#\d+\);$"));
        }

        [Fact]
        public void PropertyWhitelistAndPartGuidShapeTheIfcElement()
        {
            Sandbox.Clean();
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            // The whitelist entry is lower case while the property key is 'Part GUID', so the
            // match is expected to ignore case.
            File.WriteAllText(PropertiesSettings.FilePath, "PropertyWhitelist;part guid\n");
            var props = new Dictionary<string, string> { ["Layer"] = "0", ["Part GUID"] = "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" };

            var writer = new IfcWriter();
            writer.WriteHeader(new List<string> { "d;x", "s;y", "", "" }, 1);
            writer.WriteWireframe("Rail", props, Square, PropertiesSettings.Load().PropertyWhitelist);

            Assert.Contains(writer.Lines, l => l.Contains(
                "IFCBUILDINGELEMENTPROXY('0$9GJWJuaHqveC0mNeB3C1',#7,'Rail','',$,") && l.Contains(",'3F2504E0-4F89-11D3-9A0C-0305E82C3301',.ELEMENT.);"));
            Assert.Contains(writer.Lines, l => l.Contains("IFCPROPERTYSINGLEVALUE('Part GUID',"));
            // Layer is left out because the whitelist names only the part GUID.
            Assert.DoesNotContain(writer.Lines, l => l.Contains("IFCPROPERTYSINGLEVALUE('Layer',"));
        }

        [Fact]
        public void ObjTurnsZUpAndSharesOneMaterialPerColour()
        {
            // With the 2 passed here and to WriteHeader, corner (1, 2, 3) is expected as x = 1·2 =
            // 2, y = 3·2 = 6, z = −2·2 = −4, turning Z-up into Y-up.
            var obj = new ObjWriter("part.mtl", 2);
            var ifc = new IfcWriter();
            ifc.WriteHeader(new List<string> { "d;x", "s;y", "", "" }, 2);
            var red = new ExportColor(255, 0, 0);
            ifc.WriteSolid("A", new Dictionary<string, string>(), new[] { Square }, red, null, obj);
            ifc.WriteSolid("B", new Dictionary<string, string>(), new[] { Square }, red, null, obj);
            ifc.WriteSolid("C", new Dictionary<string, string>(), new[] { Square }, ExportColor.DefaultGray, null, obj);

            Assert.Equal("v 2.000000 6.000000 -4.000000", obj.ObjLines.First(l => l.StartsWith("v ")));
            // OBJ vertex numbers start at 1 and run on across solids, so the second square uses
            // vertices 5 to 8 after the first's 1 to 4.
            Assert.Contains("f 5 6 7 8", obj.ObjLines);
            // A and B share red, so three solids declare only two materials, in first-use order.
            Assert.Equal(new[] { "newmtl Color_FF0000", "newmtl Color_B4B4B4" }, obj.MtlLines.Where(l => l.StartsWith("newmtl")));
            Assert.Contains("Kd 1.0000 0.0000 0.0000", obj.MtlLines);
        }

        [Fact]
        public void SettingsFilesFallBackOnBadValues()
        {
            Sandbox.Clean();
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            File.WriteAllLines(MeshSettings.FilePath, new[]
            {
                "MaxNodeSpacingDivisor;-3", "MaxSubdivisions;0.5", "AngleTolerance;abc",
                "ElementShape;AllPolygons", "UseOriginalFilename;maybe", "ExplodeFacetRes;2", "no separator"
            });
            File.WriteAllText(EntityTypeSettings.FilePath, "TypeWhitelist;(all)\n");

            var mesh = MeshSettings.Load();
            var types = EntityTypeSettings.Load();

            // Each bad value falls back to its default: −3 gives 20, the fractional 0.5 gives 8,
            // 'abc' gives 0.2, the unknown shape gives 'Default' and 'maybe' gives false, while
            // ExplodeFacetRes keeps its 2.
            Assert.Equal(new object[] { 20.0, 8.0, 0.2, "Default", false, 2.0 }, new object[]
                { mesh.MaxNodeSpacingDivisor, mesh.MaxSubdivisions, mesh.AngleTolerance, mesh.ElementShape, mesh.UseOriginalFilename, mesh.ExplodeFacetRes });
            Assert.True(types.Allows("MLEADER"));
            // Types are separated by '|' and matched regardless of case.
            File.WriteAllText(EntityTypeSettings.FilePath, "TypeWhitelist;LINE|3dsolid\n");
            Assert.True(EntityTypeSettings.Load().Allows("3DSOLID"));
            Assert.False(EntityTypeSettings.Load().Allows("CIRCLE"));
            // No properties file was written after Clean, so the whitelist is null.
            Assert.Null(PropertiesSettings.Load().PropertyWhitelist);
        }
    }
}
