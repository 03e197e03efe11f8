/*
 * Implements the plugin's AutoCAD commands and the WinForms dialogs they show. The export commands
 * turn a selection, or the model space of each chosen drawing, into a list of ObjectIds. They then
 * pass that list to RunExportAndReport or RunBatchOnFiles, which load the shared configuration,
 * build the .ifc/.obj/.mtl output paths and call ExportEngine.RunExport. Other commands edit the
 * persisted settings (MeshSettings, EntityTypeSettings) or the licence through modal dialogs. All
 * user-facing text goes through Log, which writes to the active editor and to the optional static
 * LogSink. Licence limits are read from AppLicense at the start of each run, so a licence
 * installed mid-session applies to the next export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ACAD2IFC.Export;
using ACAD2IFC.Licensing;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ACAD2IFC
{
    /// <summary>The AutoCAD commands. The UI is made of WinForms dialogs.</summary>
    public class Commands
    {
        /// <summary>
        /// Optional second destination for every message passed to Log, in addition to the editor;
        /// null means messages go only to the command line.
        /// </summary>
        public static Action<string> LogSink;
        /// <summary>Receives a progress "done/total" report. May be null.</summary>
        public static Action<int, int> ProgressSink;

        /// <summary>
        /// The single modeless panel instance, kept between calls so the command can reuse it
        /// instead of opening a second window.
        /// </summary>
        static MainWindow _mainWindow;

        /// <summary>Opens the main panel, or activates it when it is already open.</summary>
        [CommandMethod("ACAD2IFCPanel")]
        public static void ShowPanel()
        {
            // Once the user closes a modeless form it is disposed, so a disposed reference is
            // treated the same as none and a fresh window is created.
            if (_mainWindow == null || _mainWindow.IsDisposed)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Show();
            }
            else
            {
                _mainWindow.Activate();
            }
        }

        /// <summary>
        /// Recomputed on every read: a fixed subfolder path under the current user's Documents
        /// (Personal) folder, shared by single and batch exports.
        /// </summary>
        static string OutputFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Talledex ACAD2IFC", "Output");
            }
        }

        /// <summary>
        /// Either sink may be absent: a null editor (no active document) still lets the message
        /// reach LogSink, and vice versa.
        /// </summary>
        static void Log(Editor ed, string message)
        {
            if (ed != null) ed.WriteMessage(message);
            if (LogSink != null) LogSink(message);
        }

        // --------------------------------------------------- Export and config

        [CommandMethod("ACAD2IFC")]
        public static void ExportSelection()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            // Only the first selection prompt text is customised; a cancelled or empty selection
            // ends the command without exporting.
            var opts = new PromptSelectionOptions { MessageForAdding = "\nSelect entities to export to IFC: " };
            var sel = ed.GetSelection(opts);
            if (sel.Status != PromptStatus.OK) return;

            // Null entries in the selection set are dropped before the ids are collected.
            var ids = sel.Value.Cast<SelectedObject>().Where(so => so != null).Select(so => so.ObjectId).ToList();
            // Passing a null suffix means a timestamped name is "ACAD2IFC_<stamp>". The drawing's
            // own name is used only when the settings ask for it and the name is not empty, as for
            // a drawing that has never been saved.
            RunExportAndReport(db, ed, ids, null, Path.GetFileNameWithoutExtension(db.Filename));
        }

        [CommandMethod("ACAD2IFCConfig")]
        public static void ShowConfig()
        {
            // The settings object is loaded fresh and edited in place by the form's validation
            // handler. It is written to disk only on OK, so a cancelled dialog leaves the saved
            // file untouched.
            var settings = MeshSettings.Load();
            using (var form = BuildConfigForm(settings))
            {
                if (AcadApp.ShowModalDialog(form) == DialogResult.OK)
                {
                    settings.Save();
                    WriteMessage("\nACAD2IFC: mesh settings saved to " + MeshSettings.FilePath);
                }
            }
        }

        [CommandMethod("ACAD2IFCEntityTypes")]
        public static void ConfigureEntityTypes()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect entities to scan for types (Enter = scan the whole drawing): "
            };
            var sel = ed.GetSelection(opts);
            // Only Cancel aborts here. Any other non-OK status, such as the Error returned for
            // Enter on an empty selection, falls through to the whole-model-space branch.
            if (sel.Status == PromptStatus.Cancel) return;   // Escape; Enter with nothing selected comes back as Error

            SortedDictionary<string, EntityTypeInfo> found;
            // The scan runs inside a read transaction on the active database, and the transaction
            // is committed once EntityCatalog.Scan has finished with it.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ids = new List<ObjectId>();
                if (sel.Status == PromptStatus.OK)
                {
                    ids.AddRange(sel.Value.Cast<SelectedObject>()
                        .Where(so => so != null).Select(so => so.ObjectId));
                }
                else
                {
                    // Only model space is enumerated, so entities that exist only in paper-space
                    // layouts are not offered as types.
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (var id in ms) ids.Add(id);
                }
                // The result is keyed by type name and sorted, which gives the dialog its
                // alphabetical order.
                found = EntityCatalog.Scan(ids, tr);
                tr.Commit();
            }

            if (found.Count == 0)
            {
                WriteMessage("\nACAD2IFC: no entities found to scan.");
                return;
            }

            var settings = EntityTypeSettings.Load();
            // The dialog starts from the saved whitelist, where null means every supported type is
            // checked.
            using (var form = BuildEntityTypeForm(found, settings.TypeWhitelist))
            {
                if (AcadApp.ShowModalDialog(form) != DialogResult.OK) return;
                // The form returns its choice through Tag, set by its OK handler. A null Tag means
                // "no filter", which the message below reports as every supported type being
                // exported.
                var wl = (HashSet<string>)form.Tag;
                // The new set contains only names found in this scan, so a previously whitelisted
                // type that does not occur in the scanned entities is no longer in the saved
                // filter.
                settings.TypeWhitelist = wl;
                settings.Save();
                WriteMessage("\nACAD2IFC: entity type filter saved — " +
                    (wl == null ? "every supported type will be exported"
                                : $"{wl.Count} of {found.Count} selected") +
                    $" ({EntityTypeSettings.FilePath}).");
            }
        }

        // ------------------------------------------------------ Batch export
        // Mirrors the 'ACAD2IFC' export but opens each input drawing with
        // Autodesk.AutoCAD.DatabaseServices.Database — reading .dwg files in the background
        // without opening them as documents (no UI, no editing documents, no events).
        // HostApplicationServices.WorkingDatabase is swapped for the duration of each export.

        [CommandMethod("ACAD2IFCBatch")]
        public static void ExportBatch()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // No active document is tolerated: the batch still runs and logs only through LogSink.
            var ed  = doc != null ? doc.Editor : null;

            string[] files;
            using (var dlg = new OpenFileDialog
            {
                Title = "Talledex ACAD2IFC — Choose drawings to export in batch (in the background, without opening AutoCAD)",
                Filter = "AutoCAD drawings (*.dwg)|*.dwg",
                Multiselect = true
            })
            {
                // Closing the dialog or confirming with no files both end the command before any
                // configuration is loaded.
                if (dlg.ShowDialog() != DialogResult.OK || dlg.FileNames.Length == 0) return;
                files = dlg.FileNames;
            }

            int ok, fail;
            // A null progress callback means per-file results go only to Log; the counts come back
            // through the out parameters for the summary line.
            RunBatchOnFiles(files, ed, out ok, out fail, null);
            WriteMessage("\nACAD2IFC (batch): done — " + ok + " drawing(s) exported, " + fail + " failure(s).");
        }

        // -------------------------------------- Batch over a WHOLE folder (with preview)

        [CommandMethod("ACAD2IFCBatchFolder")]
        public static void ExportBatchFolder()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var ed  = doc != null ? doc.Editor : null;

            string rootFolder;
            using (var fbd = new FolderBrowserDialog
            {
                Description = "Talledex ACAD2IFC — Choose a folder with .dwg drawings (includes subfolders)"
            })
            {
                if (fbd.ShowDialog() != DialogResult.OK) return;
                rootFolder = fbd.SelectedPath;
            }

            List<string> dwgFiles;
            try
            {
                // Recurses into every subfolder. Any exception from the enumeration, such as an
                // inaccessible directory, aborts the whole command with its message rather than
                // skipping that branch.
                dwgFiles = Directory.GetFiles(rootFolder, "*.dwg", SearchOption.AllDirectories).ToList();
            }
            catch (System.Exception ex)
            {
                WriteMessage("\nACAD2IFC: failed to scan the folder — " + ex.Message);
                return;
            }
            if (dwgFiles.Count == 0)
            {
                WriteMessage("\nACAD2IFC: no .dwg files found in " + rootFolder);
                return;
            }

            // The preview form drives the conversion itself from its Convert button, so the
            // dialog's result is not used here.
            using (var form = BuildBatchFolderForm(rootFolder, dwgFiles, ed))
                AcadApp.ShowModalDialog(form);
        }

        // --------------------------------------------------------- License

        [CommandMethod("ACAD2IFCLicense")]
        public static void ShowLicense()
        {
            // Refreshes the licence state before the limits are read, so the report reflects the
            // current stored licence.
            LicenseStatus s = AppLicense.Manager.Refresh();
            ExportLimits limits = AppLicense.Limits;
            // A null MaxEntitiesPerExport is taken to mean the licensed edition; otherwise both
            // the entity limit and the batch-file limit are printed.
            string sizeLine = limits.MaxEntitiesPerExport == null
                ? "No limit (licensed)."
                : "Free edition: up to " + limits.MaxEntitiesPerExport.Value + " entities per export, " +
                                          limits.MaxBatchFiles.Value + " files per batch.";
            WriteMessage("\nACAD2IFC licence: " + s.State + " — " + s.Message);
            WriteMessage("\nMachine ID: " + AppLicense.Manager.MachineId + " (send this to Talledex to get a licence for this computer)");
            WriteMessage("\n" + sizeLine);
        }

        [CommandMethod("ACAD2IFCImportLicense")]
        public static void ImportLicense()
        {
            string fileName;
            using (var dlg = new OpenFileDialog
            {
                Title = "Talledex ACAD2IFC — Import licence file",
                Filter = "Licence files (*.a2ilic)|*.a2ilic|All files|*.*",
                CheckFileExists = true
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                fileName = dlg.FileName;
            }

            string text;
            // A read failure is reported and ends the command; nothing is passed to the licence
            // manager in that case.
            try { text = File.ReadAllText(fileName); }
            catch (System.Exception ex) { WriteMessage("\nACAD2IFC: could not read " + fileName + " — " + ex.Message); return; }

            // The file's text is handed over whole to Install. AppLicense.Reset is then called
            // before the outcome is reported.
            LicenseStatus res = AppLicense.Manager.Install(text);
            AppLicense.Reset();
            WriteMessage("\nACAD2IFC licence: " + res.State + " — " + res.Message);
        }

        // ------------------------------------------------------- Common core
        static void RunExportAndReport(Database db, Editor ed, List<ObjectId> ids, string suffix, string dwgBaseName)
        {
            MeshSettings settings;
            EntityTypeSettings typeSettings;
            List<string> ifcProps;
            // When the configuration cannot be loaded the export is abandoned without writing any
            // file.
            if (!TryLoadCommonConfig(ed, out settings, out typeSettings, out ifcProps)) return;

            var propertyWhitelist = PropertiesSettings.Load().PropertyWhitelist;

            // CreateDirectory does nothing if the folder already exists, so it is safe to call
            // before every export.
            Directory.CreateDirectory(OutputFolder);
            // The array from MakeOutputPaths is ordered .ifc, .obj, .mtl, and the three locals
            // below depend on that order.
            string[] paths = MakeOutputPaths(suffix, dwgBaseName, settings);
            string path = paths[0];
            string objPath = paths[1];
            string mtlPath = paths[2];

            // A non-null value caps how many entities the engine will export in this run. It is
            // also used below to remind the user of the free-edition limit.
            int? maxEntities = AppLicense.Limits.MaxEntitiesPerExport;
            ExportResult result = ExportEngine.RunExport(
                db, ed, ids, settings, typeSettings, ifcProps, propertyWhitelist,
                path, objPath, mtlPath,
                maxEntities, ProgressSink);

            Log(ed, "\nACAD2IFC: OBJ+MTL saved to " + objPath);
            Log(ed, "\nACAD2IFC: " + result.ExportedEntities + " entity(ies) exported (" + result.ExportedSolids +
                    " solid(s), " + result.ExportedWireframes + " wireframe(s), " + result.ExportedAnnotations +
                    " annotation(s)), " + result.SkippedEntities + " skipped. File: " + path);
            if (maxEntities != null)
                Log(ed, "\nACAD2IFC: free edition — limit of " + maxEntities.Value + " entities per export. Import a licence (ACAD2IFCImportLicense) to remove it.");
        }

        // Shared batch core: opens each drawing with AutoCAD Database in the background
        // (no UI) and exports it with the same parameters/filters as 'ACAD2IFC'. Invokes
        // onProgress (UI callback) after each finished drawing; null = log only.
        static void RunBatchOnFiles(IEnumerable<string> dwgFiles, Editor activeEd, out int totalOk, out int totalFail,
            Action<string> onProgress)
        {
            // The counters are reset first so the caller gets valid zeros even when configuration
            // loading makes the method return early.
            totalOk = 0; totalFail = 0;
            MeshSettings settings;
            EntityTypeSettings typeSettings;
            List<string> ifcProps;
            if (!TryLoadCommonConfig(activeEd, out settings, out typeSettings, out ifcProps)) return;
            var propertyWhitelist = PropertiesSettings.Load().PropertyWhitelist;

            int? maxEntities = AppLicense.Limits.MaxEntitiesPerExport;
            int? maxFiles    = AppLicense.Limits.MaxBatchFiles;
            // The working database is captured once so it can be restored after each file, whether
            // that file succeeds or fails.
            Database original = HostApplicationServices.WorkingDatabase;
            // Case-insensitive so that, for example, "Plan.dwg" and "plan.dwg" from two subfolders
            // are treated as the same output name.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // same-named drawings from subfolders
            int index = 0;
            foreach (string file in dwgFiles)
            {
                // index counts every file, including those already skipped, so with a limit of 3
                // every file from the fourth onward is skipped.
                index++;
                if (maxFiles != null && index > maxFiles.Value)
                {
                    // Files over the batch limit are not opened. They are counted as failures and
                    // reported through both Log and the progress callback, which keeps the
                    // caller's done counter in step.
                    string skipMsg = "skipped '" + Path.GetFileNameWithoutExtension(file) +
                                     "' — free edition limit is " + maxFiles.Value + " files per batch.";
                    Log(activeEd, "\nACAD2IFC (batch): " + skipMsg);
                    if (onProgress != null) onProgress(skipMsg);
                    totalFail++;
                    continue;
                }
                Database db  = null;
                string   tag = Path.GetFileNameWithoutExtension(file);
                try
                {
                    // The first argument asks for an empty database instead of a default drawing,
                    // which ReadDwgFile then fills. The second marks it as having no document.
                    db = new Database(false, true); // no default data structures
                    // Opened read-only with sharing allowed, so a drawing that is open elsewhere
                    // can still be read. No password is supplied, so a password-protected file
                    // throws and lands in the catch as a failure.
                    db.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, false, null);
                    // The export runs against this side database, and AutoCAD APIs that use the
                    // working database would otherwise see the active drawing.
                    HostApplicationServices.WorkingDatabase = db;

                    var ids = new List<ObjectId>();
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Batch mode always exports the whole model space; there is no selection
                        // step for background databases.
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (var id in ms) ids.Add(id);
                        tr.Commit();
                    }

                    Directory.CreateDirectory(OutputFolder);
                    string outName = tag;
                    // Add returns false for a name already used in this run. For a third "plan"
                    // the loop tries "plan", then "plan_2" (taken), and settles on "plan_3".
                    for (int n = 2; !usedNames.Add(outName); n++) outName = tag + "_" + n;
                    // The de-duplicated name is passed as both suffix and base name. Either the
                    // plain name is used or it becomes "ACAD2IFC_plan_2_<stamp>", so same-named
                    // drawings stay distinct in both naming modes.
                    string[] paths = MakeOutputPaths(outName, outName, settings);
                    string path = paths[0];
                    string objPath = paths[1];
                    string mtlPath = paths[2];
                    // The active editor, not the side database, receives engine output, and it may
                    // be null when no document is open.
                    ExportResult result = ExportEngine.RunExport(
                        db, activeEd, ids, settings, typeSettings, ifcProps, propertyWhitelist,
                        path, objPath, mtlPath,
                        maxEntities, ProgressSink);

                    string okMsg = tag + " — " + result.ExportedEntities + " entity(ies), " +
                                         result.SkippedEntities + " skipped.";
                    Log(activeEd, "\nACAD2IFC (batch): " + okMsg + " " + objPath);
                    if (onProgress != null) onProgress(okMsg);
                    totalOk++;
                }
                catch (System.Exception ex)
                {
                    totalFail++;
                    string errMsg = "failed '" + tag + "' — " + ex.Message;
                    Log(activeEd, "\nACAD2IFC (batch): " + errMsg);
                    if (onProgress != null) onProgress(errMsg);
                }
                finally
                {
                    // Restored before Dispose so the working database never points at a disposed
                    // object, even when an exception interrupted the export.
                    HostApplicationServices.WorkingDatabase = original;
                    if (db != null) db.Dispose();
                }
            }
        }

        // Loads the mesh / entity type configuration (including IFC properties) used by the export runs.
        static bool TryLoadCommonConfig(Editor ed, out MeshSettings meshSettings, out EntityTypeSettings typeSettings, out List<string> ifcProps)
        {
            // Both settings objects are reloaded from their files on each run, so the latest saved
            // dialog choices always apply.
            meshSettings = MeshSettings.Load();
            typeSettings = EntityTypeSettings.Load();
            // Default IFC header rows, each a key and value separated by a semicolon. Only the
            // text of these four defaults is fixed here.
            ifcProps = new List<string> { "desc;Talledex ACAD2IFC export", "site;Site", "building;", "storey;" };
            string ifcCsv = Path.Combine(MeshSettings.ConfigFolder, "IfcProperties.csv");
            if (File.Exists(ifcCsv))
            {
                var rows = File.ReadAllLines(ifcCsv).ToList();
                // A CSV with fewer than four lines is ignored in favour of the defaults. With four
                // or more lines all of them are used as-is, including any extra lines.
                if (rows.Count >= 4) ifcProps = rows;
            }
            return true;
        }

        // Output paths: the original drawing name, or a name with a timestamp suffix,
        // as a .ifc / .obj / .mtl trio.
        static string[] MakeOutputPaths(string suffix, string dwgBaseName, MeshSettings settings)
        {
            string baseName;
            // Example: with UseOriginalFilename on and the base name "site", the outputs are
            // site.ifc, site.obj and site.mtl. With it off they are "ACAD2IFC_<stamp>" names, with
            // the suffix inserted before the stamp when one is given.
            if (settings.UseOriginalFilename && !string.IsNullOrEmpty(dwgBaseName))
                baseName = dwgBaseName;
            else
            {
                // The stamp has a resolution of one second and is formatted with the invariant
                // culture so the digits and separators do not depend on the machine's locale.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                baseName = "ACAD2IFC" + (string.IsNullOrEmpty(suffix) ? "_" + stamp : "_" + suffix + "_" + stamp);
            }
            return new[] { Path.Combine(OutputFolder, baseName + ".ifc"),
                           Path.Combine(OutputFolder, baseName + ".obj"),
                           Path.Combine(OutputFolder, baseName + ".mtl") };
        }

        /// <summary>
        /// Used where no editor is at hand; it picks the active document's editor if one exists,
        /// else logs only to LogSink.
        /// </summary>
        static void WriteMessage(string message)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            Log(doc != null ? doc.Editor : null, message);
        }

        // -------------------------------------------------------- Forms (WinForms)

        static TextBox AddRow(Form form, int y, string label, string value)
        {
            var lbl = new Label { Text = label, Location = new Point(12, y + 3), Width = 250 };
            var txt = new TextBox { Location = new Point(270, y), Width = 130, Text = value };
            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            return txt;
        }

        static Form BuildConfigForm(MeshSettings s)
        {
            var form = new Form
            {
                Text = "Talledex ACAD2IFC — Mesh quality (Mesh2dControl)",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false,
                ClientSize = new Size(420, 345)
            };

            // Numbers are shown with the invariant culture so they round-trip through the
            // invariant parsing in the FormClosing handler below.
            var tbNodeSpacing = AddRow(form, 20, "MaxNodeSpacing (length / N):", s.MaxNodeSpacingDivisor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tbSubdivisions = AddRow(form, 55, "MaxSubdivisions:", s.MaxSubdivisions.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tbDistTol = AddRow(form, 90, "DistanceTolerance (length / N):", s.DistanceToleranceDivisor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var tbAngleTol = AddRow(form, 125, "AngleTolerance (radians):", s.AngleTolerance.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var lblShape = new Label { Text = "ElementShape:", Location = new Point(12, 163), Width = 250 };
            var cbShape = new ComboBox { Location = new Point(270, 160), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            cbShape.Items.AddRange(new object[] { "Default", "AllTriangles", "AllQuadrilaterals" });
            // A saved shape that is not one of the three listed items leaves the index at -1, so
            // "AllPolygons", for instance, is shown and saved as "Default".
            cbShape.SelectedItem = s.ElementShape;
            if (cbShape.SelectedIndex < 0) cbShape.SelectedIndex = 0;
            form.Controls.Add(lblShape); form.Controls.Add(cbShape);

            var note = new Label
            {
                Text = "'AllPolygons' is not supported — only triangular/quadrilateral faces are written.",
                Location = new Point(12, 195), Size = new Size(396, 32),
                ForeColor = Color.DimGray
            };
            form.Controls.Add(note);

            var cbOriginalName = new CheckBox
            {
                Text = "Use the source .dwg name for output files (instead of a timestamp)",
                Location = new Point(12, 232), Size = new Size(396, 36),
                Checked = s.UseOriginalFilename
            };
            form.Controls.Add(cbOriginalName);

            var tbFacetRes = AddRow(form, 272, "FACETRES on Explode (0=leave unchanged, experim.):", s.ExplodeFacetRes.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var btnOk = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(236, 310), Width = 80 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(324, 310), Width = 80 };
            form.Controls.Add(btnOk); form.Controls.Add(btnCancel);
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;

            // Validation runs only when closing with OK. Any invalid field shows a message and
            // sets e.Cancel, which keeps the dialog open so the user can correct it.
            form.FormClosing += (sender, e) =>
            {
                // Closing through Cancel or the window close box skips validation entirely.
                if (form.DialogResult != DialogResult.OK) return;
                double d;
                // Fields are copied into s one at a time as they pass. If a later field fails,
                // earlier ones have already changed s, but nothing is saved unless the dialog
                // finally returns OK.
                if (!double.TryParse(tbNodeSpacing.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d <= 0)
                { MessageBox.Show(form, "Invalid MaxNodeSpacing."); e.Cancel = true; return; }
                s.MaxNodeSpacingDivisor = d;
                // MaxSubdivisions is parsed as a double and must be at least 1, while the other
                // divisors and tolerances must be strictly positive.
                if (!double.TryParse(tbSubdivisions.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d < 1)
                { MessageBox.Show(form, "Invalid MaxSubdivisions (minimum 1)."); e.Cancel = true; return; }
                s.MaxSubdivisions = d;
                if (!double.TryParse(tbDistTol.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d <= 0)
                { MessageBox.Show(form, "Invalid DistanceTolerance."); e.Cancel = true; return; }
                s.DistanceToleranceDivisor = d;
                if (!double.TryParse(tbAngleTol.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d <= 0)
                { MessageBox.Show(form, "Invalid AngleTolerance."); e.Cancel = true; return; }
                s.AngleTolerance = d;
                s.ElementShape = (string)cbShape.SelectedItem;
                s.UseOriginalFilename = cbOriginalName.Checked;
                // FACETRES alone accepts 0, which the label describes as leaving the value
                // unchanged during explode.
                if (!double.TryParse(tbFacetRes.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d < 0)
                { MessageBox.Show(form, "Invalid FACETRES (must be >= 0)."); e.Cancel = true; return; }
                s.ExplodeFacetRes = d;
            };

            return form;
        }

        /// <summary>
        /// List entry for one entity type. Its ToString supplies the row text, for example "LINE
        /// (12)", with a trailing note when the type is not supported.
        /// </summary>
        class EntityTypeItem
        {
            public string DxfName;
            public int Count;
            public bool Supported;
            public override string ToString()
            {
                return DxfName + " (" + Count + ")" + (Supported ? "" : " — not exported in this version");
            }
        }

        /// <summary>
        /// Builds the type filter dialog. Check states live in checkedByName so they survive the
        /// list being rebuilt by the filter box. The result is left in form.Tag when OK is pressed.
        /// </summary>
        static Form BuildEntityTypeForm(SortedDictionary<string, EntityTypeInfo> found,
                                        HashSet<string> currentWhitelist)
        {
            var form = new Form
            {
                Text = "Talledex ACAD2IFC — Entity types to export (" + found.Count + " found)",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = true,
                ClientSize = new Size(460, 500),
                MinimumSize = new Size(360, 340)
            };

            var lblFilter = new Label { Text = "Filter (type name):", Location = new Point(12, 12), Width = 300 };
            var txtFilter = new TextBox { Location = new Point(12, 32), Width = 436, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var clb = new CheckedListBox
            {
                Location = new Point(12, 60), Size = new Size(436, 340),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                CheckOnClick = true
            };
            var btnAll = new Button { Text = "Check visible", Location = new Point(12, 412), Width = 210, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnNone = new Button { Text = "Uncheck visible", Location = new Point(230, 412), Width = 218, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var btnOk = new Button { Text = "OK", Location = new Point(12, 456), Width = 210, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(230, 456), Width = 218, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };

            form.Controls.Add(lblFilter); form.Controls.Add(txtFilter); form.Controls.Add(clb);
            form.Controls.Add(btnAll); form.Controls.Add(btnNone);
            form.Controls.Add(btnOk); form.Controls.Add(btnCancel);
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;

            // Unsupported types always start unchecked. Supported ones start checked when there is
            // no whitelist or when the whitelist contains their name.
            var checkedByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in found)
                checkedByName[kv.Key] = kv.Value.SupportedInThisVersion &&
                    (currentWhitelist == null || currentWhitelist.Contains(kv.Key));

            // Rebuilds the visible rows from found each time, restoring check states from
            // checkedByName. Types hidden by the filter keep their stored state.
            Action refreshList = () =>
            {
                string filter = txtFilter.Text.Trim();
                clb.Items.Clear();
                foreach (var kv in found)
                {
                    if (filter.Length > 0 &&
                        kv.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var item = new EntityTypeItem { DxfName = kv.Key, Count = kv.Value.Count, Supported = kv.Value.SupportedInThisVersion };
                    int idx = clb.Items.Add(item);
                    // SetItemChecked raises ItemCheck, whose handler writes the same value back
                    // into checkedByName, so the state is unchanged.
                    clb.SetItemChecked(idx, checkedByName[kv.Key]);
                    if (!item.Supported) clb.SetItemCheckState(idx, CheckState.Unchecked);
                }
            };

            clb.ItemCheck += (sender, e) =>
            {
                if (e.Index < 0 || e.Index >= clb.Items.Count) return;
                var item = (EntityTypeItem)clb.Items[e.Index];
                // Forcing NewValue keeps unsupported rows unchecked whether the change comes from
                // a click or from code, and their stored state is left untouched.
                if (!item.Supported) { e.NewValue = CheckState.Unchecked; return; } // can't enable classes not in this version
                checkedByName[item.DxfName] = e.NewValue == CheckState.Checked;
            };
            txtFilter.TextChanged += (sender, e) => refreshList();
            // Only the rows visible under the current filter are affected; unsupported rows are
            // skipped so they stay unchecked.
            btnAll.Click += (sender, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    var item = (EntityTypeItem)clb.Items[i];
                    if (!item.Supported) continue;
                    clb.SetItemChecked(i, true);
                    checkedByName[item.DxfName] = true;
                }
            };
            // Unchecks every visible row, supported or not; unsupported rows are already false, so
            // this only changes supported ones.
            btnNone.Click += (sender, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    var item = (EntityTypeItem)clb.Items[i];
                    clb.SetItemChecked(i, false);
                    checkedByName[item.DxfName] = false;
                }
            };

            // OK: null = no filter (all). Supported but unchecked → set of checked names.
            btnOk.Click += (sender, e) =>
            {
                // Example: five types are found, four of them supported and all four checked. That
                // gives "all", so Tag is null and no filter is saved. If one of the four is
                // unchecked, Tag becomes the set of the three checked names.
                bool all = checkedByName.Where(kv => found[kv.Key].SupportedInThisVersion).All(kv => kv.Value);
                form.Tag = all ? null : new HashSet<string>(
                    checkedByName.Where(kv => kv.Value).Select(kv => kv.Key),
                    StringComparer.OrdinalIgnoreCase);
            };

            refreshList();
            return form;
        }

        /// <summary>
        /// List entry pairing a drawing's full path with the text shown in the list.
        /// </summary>
        class FolderBatchItem
        {
            public string FullPath;
            public string Display;
            public override string ToString() { return Display; }
        }

        // Preview window over a folder of .dwg: filter by name, check/uncheck,
        // and convert only the selected ones.
        static Form BuildBatchFolderForm(string rootFolder, List<string> dwgFiles, Editor activeEd)
        {
            var form = new Form
            {
                Text = "Talledex ACAD2IFC — Folder batch (" + dwgFiles.Count + " drawing(s) found)",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = true,
                ClientSize = new Size(560, 480),
                MinimumSize = new Size(420, 320)
            };

            var lblFilter = new Label { Text = "Filter (file name):", Location = new Point(12, 12), Width = 200 };
            var txtFilter = new TextBox { Location = new Point(12, 32), Width = 536, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var clb = new CheckedListBox
            {
                Location = new Point(12, 60), Size = new Size(536, 288),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                CheckOnClick = true
            };
            var lblStatus = new Label
            {
                Text = dwgFiles.Count + " drawing(s) found in " + rootFolder,
                Location = new Point(12, 356), Size = new Size(536, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            var btnSelectAll = new Button { Text = "Check visible", Location = new Point(12, 400), Width = 130, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnDeselectAll = new Button { Text = "Uncheck visible", Location = new Point(148, 400), Width = 130, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnConvert = new Button
            {
                Text = "Convert selected", Location = new Point(12, 436), Width = 266, Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            var btnClose = new Button
            {
                Text = "Close", Location = new Point(448, 436), Width = 100, Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel
            };

            form.Controls.Add(lblFilter); form.Controls.Add(txtFilter); form.Controls.Add(clb);
            form.Controls.Add(lblStatus);
            form.Controls.Add(btnSelectAll); form.Controls.Add(btnDeselectAll);
            form.Controls.Add(btnConvert); form.Controls.Add(btnClose);
            form.CancelButton = btnClose;

            var checkedByPath = new Dictionary<string, bool>();
            // Every file found starts checked, so pressing Convert immediately exports the whole
            // folder tree.
            foreach (var f in dwgFiles) checkedByPath[f] = true;

            Action refreshList = () =>
            {
                string filter = txtFilter.Text.Trim();
                clb.Items.Clear();
                foreach (var f in dwgFiles)
                {
                    // Shows the path relative to the chosen folder by cutting the root prefix and
                    // any leading separators. For example, root "D:\Dwg" and file
                    // "D:\Dwg\sub\a.dwg" display as "sub\a.dwg".
                    string rel = f.Length > rootFolder.Length ? f.Substring(rootFolder.Length).TrimStart('\\', '/') : f;
                    // The filter matches anywhere in the relative path, so typing a subfolder name
                    // shows every drawing inside it.
                    if (filter.Length > 0 && rel.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var item = new FolderBatchItem { FullPath = f, Display = rel };
                    int idx = clb.Items.Add(item);
                    clb.SetItemChecked(idx, checkedByPath[f]);
                }
            };

            // Records each click against the full path, so the choice is kept when the row later
            // disappears under a filter.
            clb.ItemCheck += (sender, e) =>
            {
                if (e.Index < 0 || e.Index >= clb.Items.Count) return;
                var item = (FolderBatchItem)clb.Items[e.Index];
                checkedByPath[item.FullPath] = e.NewValue == CheckState.Checked;
            };
            txtFilter.TextChanged += (sender, e) => refreshList();
            // Only rows visible under the current filter are checked; hidden rows keep their
            // stored state.
            btnSelectAll.Click += (sender, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++) { clb.SetItemChecked(i, true); checkedByPath[((FolderBatchItem)clb.Items[i]).FullPath] = true; }
            };
            btnDeselectAll.Click += (sender, e) =>
            {
                for (int i = 0; i < clb.Items.Count; i++) { clb.SetItemChecked(i, false); checkedByPath[((FolderBatchItem)clb.Items[i]).FullPath] = false; }
            };
            btnConvert.Click += (sender, e) =>
            {
                // The selection is taken from checkedByPath, not from the visible rows, so checked
                // drawings hidden by the filter are converted too.
                var selected = checkedByPath.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
                if (selected.Count == 0) { MessageBox.Show(form, "No drawing selected.", "Talledex ACAD2IFC"); return; }

                // Every input, including Close, is disabled during the run because DoEvents in the
                // progress callback lets the form process clicks while the batch is still
                // executing.
                btnConvert.Enabled = false; btnSelectAll.Enabled = false; btnDeselectAll.Enabled = false;
                txtFilter.Enabled = false; clb.Enabled = false; btnClose.Enabled = false;
                try
                {
                    int done = 0, ok, fail;
                    RunBatchOnFiles(selected, activeEd, out ok, out fail, msg =>
                    {
                        // The callback fires once per file, including files skipped for the batch
                        // limit and files that failed, so done reaches selected.Count at the end.
                        done++;
                        lblStatus.Text = done + "/" + selected.Count + " — " + msg;
                        // Refresh repaints the label immediately and DoEvents keeps the window
                        // responsive between drawings, since the batch blocks the UI thread.
                        lblStatus.Refresh();
                        System.Windows.Forms.Application.DoEvents();
                    });
                    MessageBox.Show(form, "Done — " + ok + " ok, " + fail + " failure(s).", "Talledex ACAD2IFC");
                }
                finally
                {
                    // The controls are re-enabled in finally so the dialog stays usable even if
                    // the batch throws out of the handler.
                    btnConvert.Enabled = true; btnSelectAll.Enabled = true; btnDeselectAll.Enabled = true;
                    txtFilter.Enabled = true; clb.Enabled = true; btnClose.Enabled = true;
                }
            };

            refreshList();
            return form;
        }
    }
}
