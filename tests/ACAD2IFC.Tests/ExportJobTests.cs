using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ACAD2IFC.Export;
using Xunit;

namespace ACAD2IFC.Tests
{
    public class ExportJobTests
    {
        /// <summary>
        /// Plate holds a line and an insert of Bolt, so inserting Plate reaches Bolt's solid and
        /// circle two levels down; the counts in later tests depend on this nesting.
        /// </summary>
        private const string Blocks =
            "<block name='Bolt'><solid min='0,0,0' max='10,10,10'/><circle center='0,0,0' radius='5'/></block>" +
            "<block name='Plate'><line start='0,0,0' end='10,0,0'/><insert block='Bolt' position='5,5,0'/></block>";

        /// <summary>
        /// Single() makes the test fail if the export wrote no .ifc or more than one.
        /// </summary>
        private static string Ifc() => File.ReadAllText(Sandbox.Outputs("*.ifc").Single());

        [Fact]
        public void ExportWritesEachKindOfEntityToIfcObjMtlAndIfczip()
        {
            Sandbox.Clean();
            Sandbox.Open(
                "<solid min='0,0,0' max='100,20,30' color='180,30,30'><property name='Part Name' value='Beam'/>" +
                "<property name='Part GUID' value='{3F2504E0-4F89-11D3-9A0C-0305E82C3301}'/></solid>" +
                "<line start='0,0,0' end='100,0,0'/><arc center='0,0,0' radius='10' start-angle='0' end-angle='90'/>" +
                "<polyline points='0,0,0;10,0,0;10,10,0'/><text position='1,2,3' value='Hello'/>" +
                "<mtext position='0,0,0' value='Note'/><point position='5,5,5'/><hatch/>" +
                "<insert block='Plate' position='100,0,0'/>", Blocks);

            Assert.Empty(Sandbox.Outputs("*.ifc"));
            // An empty line selects nothing, so the editor returns an error status and the command
            // must write no file; the second Empty check proves that.
            Sandbox.Run(Commands.ExportSelection, "\n");
            Assert.Empty(Sandbox.Outputs("*.ifc"));

            var output = Sandbox.Run(Commands.ExportSelection, "ALL\n");

            // Ten exported: the beam and Bolt's solid are the 2 solids; the line, arc, polyline,
            // Plate's line and Bolt's circle are the 5 wireframes; the text, mtext and point are
            // the 3 annotations. The hatch is the 1 skipped.
            Assert.Contains("10 entity(ies) exported (2 solid(s), 5 wireframe(s), 3 annotation(s)), 1 skipped.", output);
            var ifc = Ifc();
            Assert.Contains("IFCBUILDINGELEMENTPROXY('0$9GJWJuaHqveC0mNeB3C1',#7,'Beam','',$,", ifc);
            Assert.Contains("IFCPROPERTYSINGLEVALUE('Part Name','',IFCLABEL('Beam'),$);", ifc);
            // The expected channels equal 180/256 and 30/256, taken from the solid's colour of
            // 180,30,30.
            Assert.Contains("IFCCOLOURRGB($,0.7031250,0.1171875,0.1171875);", ifc);
            Assert.Equal(2, Regex.Matches(ifc, "IFCFACETEDBREP").Count);
            Assert.Contains(",'3DSOLID','',", ifc);                         // the bolt, two inserts deep
            // The five IFCPOLYLINE matches are the same five wireframes counted in the summary.
            Assert.Equal(5, Regex.Matches(ifc, "IFCPOLYLINE").Count);
            Assert.Contains("IFCCARTESIANPOINT((0.100000,0.000000,0.000000));", ifc);   // millimetres to metres
            Assert.Contains("'Hello',$,", ifc);
            Assert.Equal(3, Regex.Matches(ifc, "IFCANNOTATION").Count);
            // B41E1E is 180,30,30 in hexadecimal, so the material name in both the OBJ and the MTL
            // file follows from the solid's colour.
            Assert.Contains("usemtl Color_B41E1E", File.ReadAllText(Sandbox.Outputs("*.obj").Single()));
            Assert.Contains("newmtl Color_B41E1E", File.ReadAllText(Sandbox.Outputs("*.mtl").Single()));
            // The archive must hold exactly one entry, named like the .ifc written beside it.
            using (var zip = ZipFile.OpenRead(Sandbox.Outputs("*.ifczip").Single()))
                Assert.Equal(Path.GetFileName(Sandbox.Outputs("*.ifc").Single()), zip.Entries.Single().Name);
        }

        [Fact]
        public void FreeEditionStopsAtItsEntityLimit()
        {
            Sandbox.Clean();
            // Fifty-five lines against the free limit of 50 give 50 exported and 5 skipped.
            Sandbox.Open(string.Concat(Enumerable.Range(0, 55).Select(i => $"<line start='0,{i},0' end='1,{i},0'/>")));

            var output = Sandbox.Run(Commands.ExportSelection, "ALL\n");

            Assert.Contains("50 entity(ies) exported (0 solid(s), 50 wireframe(s), 0 annotation(s)), 5 skipped.", output);
            Assert.Contains("free edition — limit of 50 entities per export", output);
        }

        [Fact]
        public void ConfigRefusesAnInvalidValueAndTheNextExportMeshesWithTheSavedOnes()
        {
            Sandbox.Clean();
            Sandbox.Open("<solid min='0,0,0' max='10,10,10'/>");
            string refusal = null;
            // The handlers answer, in turn, the config dialog with an invalid 0, the message box
            // that refuses it, and the dialog again with valid values.
            Sandbox.Answer(
                dialog =>
                {
                    Sandbox.All(dialog).OfType<TextBox>().First().Text = "0";
                    Sandbox.Click(dialog, "Save");
                },
                box => { refusal = box.GetType().Name; box.Close(); },
                dialog =>
                {
                    Sandbox.All(dialog).OfType<TextBox>().First().Text = "2";
                    Sandbox.Find<ComboBox>(dialog).SelectedItem = "AllTriangles";
                    Sandbox.All(dialog).OfType<CheckBox>().First().Checked = true;
                    Sandbox.Click(dialog, "Save");
                });

            Sandbox.Run(Commands.ShowConfig);

            // The refusal is seen only through the type name of the box that appeared.
            Assert.Equal("MessageBoxForm", refusal);
            // The settings file is read as "name;value" lines, so each assertion matches one whole
            // line.
            var saved = File.ReadAllLines(MeshSettings.FilePath);
            Assert.Contains("MaxNodeSpacingDivisor;2", saved);
            Assert.Contains("ElementShape;AllTriangles", saved);
            Sandbox.Run(Commands.ExportSelection, "ALL\n");
            var ifc = File.ReadAllText(Path.Combine(Sandbox.OutputFolder, "active.ifc"));
            Assert.Equal(6 * 4 * 2, Regex.Matches(ifc, "IFCFACE\\(").Count);  // 10 / (17.3 / 2): 2x2 cells a face
            // No polyloop may start with three point references followed by a comma; that is, no
            // face may have more than three points once AllTriangles is saved.
            Assert.DoesNotMatch("IFCPOLYLOOP\\(\\(#\\d+,#\\d+,#\\d+,", ifc);
        }

        [Fact]
        public void EntityTypesCountsTypesAndTheWhitelistDropsUncheckedOnes()
        {
            Sandbox.Clean();
            // In the model are one line, one circle, a hatch and Plate; through Plate and Bolt the
            // drawing also holds a line, an insert, a solid and a circle.
            Sandbox.Open("<line start='0,0,0' end='1,0,0'/><circle center='0,0,0' radius='1'/><hatch/>" +
                         "<insert block='Plate' position='0,0,0'/>", Blocks);
            string[] listed = null;
            Sandbox.Answer(dialog =>
            {
                var list = Sandbox.Find<CheckedListBox>(dialog);
                listed = list.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                // Only CIRCLE is unchecked; the others keep their state, so the saved whitelist
                // must hold the remaining exportable types.
                list.SetItemChecked(Array.FindIndex(listed, i => i.StartsWith("CIRCLE")), false);
                Sandbox.Click(dialog, "OK");
            });

            Sandbox.Run(Commands.ConfigureEntityTypes, "\n");

            // CIRCLE, INSERT and LINE each count 2 because the nested block contents are included;
            // HATCH is listed but marked as not exported.
            Assert.Equal(new[] { "3DSOLID (1)", "CIRCLE (2)", "HATCH (1) — not exported in this version", "INSERT (2)", "LINE (2)" }, listed);
            // The saved file is taken as one line whose second ';' field is the '|'-joined
            // whitelist; sorting makes the comparison independent of saved order.
            Assert.Equal(new[] { "3DSOLID", "INSERT", "LINE" },
                File.ReadAllText(EntityTypeSettings.FilePath).Trim().Split(';')[1].Split('|').OrderBy(t => t));
            var output = Sandbox.Run(Commands.ExportSelection, "ALL\n");
            // Only the two lines and Bolt's solid pass; the two circles and the hatch make the 3
            // skipped.
            Assert.Contains("3 entity(ies) exported (1 solid(s), 2 wireframe(s), 0 annotation(s)), 3 skipped.", output);
        }

        [Fact]
        public void BatchExportsEachDrawingCountsFailuresAndKeepsTheFileLimit()
        {
            Sandbox.Clean();
            Sandbox.Open("");
            var files = new[] { "one.dwg", "broken.dwg", "two.dwg", "three.dwg" }
                .Select(n => Sandbox.Drawing(n, "<line start='0,0,0' end='1,0,0'/>")).ToArray();
            // Overwriting the second drawing with non-XML text makes it fail to open while the
            // others still export.
            File.WriteAllText(files[1], "not a drawing");
            Sandbox.Answer(dialog =>
            {
                Sandbox.All(dialog).OfType<ComboBox>().First(c => c.Text == "").Text =
                    string.Join(" ", files.Select(f => "\"" + f + "\""));
                Sandbox.Click(dialog, "Open");
            });

            var output = Sandbox.Run(Commands.ExportBatch);

            Assert.Contains("failed 'broken'", output);
            Assert.Contains("skipped 'three' — free edition limit is 3 files per batch.", output);
            // The failure count of 2 covers both the broken drawing and 'three', which is refused
            // as the fourth file past the 3-file limit.
            Assert.Contains("done — 2 drawing(s) exported, 2 failure(s).", output);
            Assert.Single(Sandbox.Outputs("ACAD2IFC_one_*.ifc"));
            Assert.Single(Sandbox.Outputs("ACAD2IFC_two_*.ifc"));
            Assert.Empty(Sandbox.Outputs("ACAD2IFC_three_*"));
        }

        [Fact]
        public void BatchFolderPreviewsSubfoldersAndConvertsTheCheckedDrawings()
        {
            Sandbox.Clean();
            Sandbox.Open("");
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            // UseOriginalFilename makes outputs take the drawing's own name, which is what the a,
            // a_2 and b names below depend on.
            File.WriteAllText(MeshSettings.FilePath, "UseOriginalFilename;True\n");
            foreach (var name in new[] { "a.dwg", "sub/a.dwg", "sub/b.dwg", "sub/c.dwg" })
                Sandbox.Drawing(Path.Combine("folder", name), "<point position='0,0,0'/>");
            string[] listed = null;
            string finalStatus = null;
            Sandbox.Answer(
                dialog =>
                {
                    var tree = Sandbox.Find<TreeView>(dialog);
                    // The folder dialog's path is set through a non-public field that the tree
                    // view keeps to its owning dialog, since the test can't type into a folder
                    // browser.
                    var owner = (FolderBrowserDialog)tree.GetType()
                        .GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree);
                    owner.SelectedPath = Path.Combine(Sandbox.Drawings, "folder");
                    Sandbox.Click(dialog, "OK");
                },
                preview =>
                {
                    var list = Sandbox.Find<CheckedListBox>(preview);
                    listed = list.Items.Cast<object>().Select(i => i.ToString()).OrderBy(i => i).ToArray();
                    var filter = Sandbox.Find<TextBox>(preview);
                    // With the filter on "c.dwg" only one item shows, so index 0 is sub/c.dwg;
                    // clearing the filter must keep that item unchecked.
                    filter.Text = "c.dwg";
                    list.SetItemChecked(0, false);
                    filter.Text = "";
                    Sandbox.Click(preview, "Convert selected");
                },
                done => { finalStatus = done.GetType().Name; done.Close(); },
                preview => Sandbox.Click(preview, "Close"));

            Sandbox.Run(Commands.ExportBatchFolder);

            Assert.Equal(new[] { "a.dwg", "sub/a.dwg", "sub/b.dwg", "sub/c.dwg" }, listed);
            Assert.Equal("MessageBoxForm", finalStatus);
            // Two drawings named a.dwg map to one output name, so the second one gets the _2
            // suffix.
            Assert.Equal(new[] { "a.ifc", "a_2.ifc", "b.ifc" }, Sandbox.Outputs("*.ifc").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Empty(Sandbox.Outputs("c.*"));
        }

        [Fact]
        public void PanelShowsTheLicenceRunsAnExportIntoItsLogAndCopiesTheMachineId()
        {
            Sandbox.Clean();
            Sandbox.Open("<line start='0,0,0' end='1,0,0'/><point position='0,0,0'/>");
            Commands.ShowPanel();
            var window = Application.OpenForms.OfType<MainWindow>().Single();
            try
            {
                // Waits up to 500 rounds of 10 ms, about five seconds, for the panel to fill its
                // labels before the licence text is checked.
                for (int i = 0; i < 500 && Sandbox.All(window).OfType<Label>().All(l => l.Text == ""); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Contains(Sandbox.All(window).OfType<Label>(),
                    l => l.Text == "Licence: Free (free: up to 50 entities, 3 files per batch)");

                Sandbox.Run(() => Sandbox.Find<Button>(window, "Export selection").PerformClick(), "ALL\n");
                var log = Sandbox.Find<RichTextBox>(window);
                Assert.Contains("2 entity(ies) exported (0 solid(s), 1 wireframe(s), 1 annotation(s))", log.Text);

                var licence = (ToolStripMenuItem)window.MainMenuStrip.Items.Cast<ToolStripItem>().Single(m => m.Text == "&Licence");
                licence.DropDownItems.Cast<ToolStripItem>().Single(m => m.Text == "Copy machine ID").PerformClick();
                // The machine ID is expected as four groups of four word characters joined by
                // hyphens.
                Assert.Matches(@"^\w{4}-\w{4}-\w{4}-\w{4}$", Clipboard.GetText());
                Assert.Contains("Machine ID copied to the clipboard: " + Clipboard.GetText(), log.Text);
            }
            finally
            {
                // Closing the window in finally removes it from the open forms even when an
                // assertion above fails.
                window.Close();
            }
        }
    }
}
