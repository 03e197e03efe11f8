/*
 * Builds the main window, whose menu and toolbar both send work to the same handlers: exports go
 * through RunWithProgress, while settings and licence commands go through RunModal. Both handlers
 * attach AppendLog to the static Commands.LogSink, and exports also attach a progress callback to
 * Commands.ProgressSink. Exports run on the UI thread, and the progress callback pumps messages,
 * so the menu stays clickable during an export. Disabled buttons serve as the "export running"
 * flag. The licence label is refreshed from AppLicense.Manager when the window is first shown,
 * after each export, and after the licence Status and Import actions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ACAD2IFC.Licensing;

namespace ACAD2IFC
{
    /// <summary>
    /// Ventana principal de la aplicación: menú con Archivo / Configuración / Licencia / Ayuda,
    /// barra de acciones, barra de progreso y un log de mensajes.
    /// </summary>
    public sealed class MainWindow : Form
    {
        private readonly RichTextBox _log;
        private readonly ProgressBar _progress;
        private readonly Label _licenseLabel;
        /// <summary>
        /// These three buttons are enabled and disabled together, and the Enabled state of
        /// _btnExport is what RunWithProgress checks to detect an export already in progress.
        /// </summary>
        private readonly Button _btnExport;
        private readonly Button _btnBatchFiles;
        private readonly Button _btnBatchFolder;

        public MainWindow()
        {
            Text = "Talledex ACAD2IFC";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.5f);
            MinimumSize = new Size(560, 420);
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // A null icon, from a missing resource or a failed load, hides the title-bar icon
            // instead of showing the default one.
            Icon appIcon = LoadEmbeddedIcon();
            if (appIcon != null) { Icon = appIcon; ShowIcon = true; }
            else { ShowIcon = false; }

            MenuStrip menu = BuildMenu();
            // The out parameters let BuildToolbar assign these readonly fields, which is allowed
            // only because it is called from the constructor.
            Control toolbar = BuildToolbar(out _btnExport, out _btnBatchFiles, out _btnBatchFolder);

            _progress = new ProgressBar
            {
                Dock = DockStyle.Top,
                Height = 18,
                Margin = new Padding(0)
            };

            _licenseLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Color.FromArgb(90, 90, 96)
            };

            _log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(250, 250, 251),
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Orden de añadido importa con DockStyle.Top: el último añadido queda arriba del todo
            Controls.Add(_log);
            Controls.Add(_licenseLabel);
            Controls.Add(_progress);
            Controls.Add(toolbar);
            // With this order the stack from the top is menu, toolbar, progress bar, licence
            // label, and the log fills the remaining space.
            Controls.Add(menu);
            MainMenuStrip = menu;

            // The label is filled only once the window is shown, and this first read is what
            // creates the licence manager.
            Shown += (s, e) => RefreshLicenseLabel();
        }

        private MenuStrip BuildMenu()
        {
            var menu = new MenuStrip { Dock = DockStyle.Top };

            var archivo = new ToolStripMenuItem("&File");
            // These menu entries call the same methods as the toolbar buttons, so the reentry
            // guard in RunWithProgress covers both paths.
            archivo.DropDownItems.Add("Export selection...", null, (s, e) => RunSelectionExport());
            archivo.DropDownItems.Add("Export batch (choose files)...", null, (s, e) => RunBatchFiles());
            archivo.DropDownItems.Add("Export batch (whole folder)...", null, (s, e) => RunBatchFolder());
            archivo.DropDownItems.Add(new ToolStripSeparator());
            archivo.DropDownItems.Add("Exit", null, (s, e) => Close());

            var configuracion = new ToolStripMenuItem("&Settings");
            configuracion.DropDownItems.Add("Mesh quality...", null, (s, e) => RunModal(Commands.ShowConfig));
            configuracion.DropDownItems.Add("Entity types to export...", null, (s, e) => RunModal(Commands.ConfigureEntityTypes));

            var licencia = new ToolStripMenuItem("&Licence");
            // The label is refreshed after the dialog returns because Status and Import can change
            // what the manager reads.
            licencia.DropDownItems.Add("Status", null, (s, e) => { RunModal(Commands.ShowLicense); RefreshLicenseLabel(); });
            licencia.DropDownItems.Add("Import licence file...", null, (s, e) => { RunModal(Commands.ImportLicense); RefreshLicenseLabel(); });
            licencia.DropDownItems.Add("Copy machine ID", null, (s, e) => CopyMachineId());

            var ayuda = new ToolStripMenuItem("&Help");
            ayuda.DropDownItems.Add("About Talledex ACAD2IFC", null, (s, e) => ShowAbout());

            menu.Items.Add(archivo);
            menu.Items.Add(configuracion);
            menu.Items.Add(licencia);
            menu.Items.Add(ayuda);
            return menu;
        }

        private Control BuildToolbar(out Button btnExport, out Button btnBatchFiles, out Button btnBatchFolder)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(6)
            };

            btnExport = new Button { Text = "Export selection", AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            btnExport.Click += (s, e) => RunSelectionExport();

            btnBatchFiles = new Button { Text = "Batch (files)...", AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            btnBatchFiles.Click += (s, e) => RunBatchFiles();

            btnBatchFolder = new Button { Text = "Batch (folder)...", AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            btnBatchFolder.Click += (s, e) => RunBatchFolder();

            // This button is not part of SetButtonsEnabled, so it stays clickable during an export
            // and runs through RunModal.
            var btnTypes = new Button { Text = "Entity types...", AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            btnTypes.Click += (s, e) => RunModal(Commands.ConfigureEntityTypes);

            panel.Controls.Add(btnExport);
            panel.Controls.Add(btnBatchFiles);
            panel.Controls.Add(btnBatchFolder);
            panel.Controls.Add(btnTypes);
            return panel;
        }

        private void RunSelectionExport() => RunWithProgress(Commands.ExportSelection);
        private void RunBatchFiles() => RunWithProgress(Commands.ExportBatch);
        private void RunBatchFolder() => RunWithProgress(Commands.ExportBatchFolder);

        /// <summary>Para comandos cortos (configuración, licencia) sin barra de progreso.</summary>
        private void RunModal(Action action)
        {
            // Restoring the previous sink in the finally block means a settings dialog opened from
            // the menu during an export hands logging back to the running export.
            Action<string> previous = Commands.LogSink;   // la de una exportación en curso, si la hay
            Commands.LogSink = AppendLog;
            try { action(); }
            finally { Commands.LogSink = previous; }
        }

        /// <summary>Ejecuta una exportación con log y barra de progreso; los botones se desactivan
        /// durante la ejecución para que no se lancen dos exportaciones a la vez.</summary>
        private void RunWithProgress(Action action)
        {
            if (!_btnExport.Enabled) return;   // ya hay una exportación en curso (el menú sigue activo mientras la barra bombea mensajes)
            SetButtonsEnabled(false);
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.Value = 0;

            Commands.LogSink = AppendLog;
            Commands.ProgressSink = (done, total) =>
            {
                // A total of zero or less is ignored, which avoids dividing by zero and leaves the
                // bar where it was.
                if (total <= 0) return;
                // The long cast keeps done * 100 from overflowing int, and Min caps overshoot; for
                // example, done = 3 and total = 7 gives 300 / 7 = 42 percent.
                int pct = (int)Math.Min(100, (long)done * 100 / total);
                // The clamp to 0 also handles a negative done, because Value throws outside 0 to
                // 100.
                if (_progress.IsHandleCreated) _progress.Value = Math.Max(0, Math.Min(100, pct));
                Application.DoEvents();   // mantiene la ventana viva mientras el bucle de exportación ocupa el hilo
            };
            try
            {
                action();
            }
            finally
            {
                // Both sinks are cleared rather than restored, so any log or progress calls made
                // after the export are dropped.
                Commands.LogSink = null;
                Commands.ProgressSink = null;
                _progress.Value = 0;
                SetButtonsEnabled(true);
                RefreshLicenseLabel();
            }
        }

        private void SetButtonsEnabled(bool enabled)
        {
            _btnExport.Enabled = enabled;
            _btnBatchFiles.Enabled = enabled;
            _btnBatchFolder.Enabled = enabled;
        }

        private void AppendLog(string message)
        {
            if (!IsHandleCreated) return; // la append puede llegar antes de mostrar la ventana
            _log.AppendText(message);
            // Moving the caret to the end before scrolling keeps the newest message in view.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        private void CopyMachineId()
        {
            // Reading MachineId creates the manager on first use if the label refresh has not done
            // so yet.
            string id = AppLicense.Manager.MachineId;
            Clipboard.SetText(id);
            AppendLog("\nMachine ID copied to the clipboard: " + id);
        }

        private void RefreshLicenseLabel()
        {
            // Limits are read after Refresh so that they reflect the licence state just
            // re-evaluated.
            LicenseStatus st = AppLicense.Manager.Refresh();
            ExportLimits lim = AppLicense.Limits;
            // Whenever MaxEntitiesPerExport has a value, the code also reads MaxBatchFiles.Value;
            // for example, 500 and 3 produce "(free: up to 500 entities, 3 files per batch)".
            string extra = lim.MaxEntitiesPerExport.HasValue
                ? " (free: up to " + lim.MaxEntitiesPerExport.Value + " entities, "
                  + lim.MaxBatchFiles.Value + " files per batch)"
                : "";
            _licenseLabel.Text = "Licence: " + st.State + extra;
        }

        private void ShowAbout()
        {
            // Showing the machine ID here lets a user read it without using the clipboard command.
            MessageBox.Show(this,
                "Talledex ACAD2IFC\r\n\r\n" +
                "Exports AutoCAD entities of any type to IFC.\r\n\r\n" +
                "https://vendor.example\r\n" +
                "support@vendor.example\r\n\r\n" +
                "Machine ID: " + AppLicense.Manager.MachineId,
                "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static Icon LoadEmbeddedIcon()
        {
            try
            {
                // A missing "app.ico" resource yields a null stream and returns null, and a
                // failure while building the Icon is caught below, which also returns null.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    return s == null ? null : new Icon(s);
            }
            catch
            {
                return null;
            }
        }
    }
}
