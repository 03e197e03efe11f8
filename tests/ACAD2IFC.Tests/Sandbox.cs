using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ACAD2IFC.Export;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACAD2IFC.Tests
{
    /// <summary>
    /// What the tests share: a clean output and config folder (HOME points into the test
    /// output folder, see tests.runsettings), drawings written in the stand-in's XML form,
    /// typed input, captured output, and WinForms dialogs answered by timers.
    /// </summary>
    internal static class Sandbox
    {
        /// <summary>
        /// A property, so it follows the Personal folder in effect when read.
        /// </summary>
        public static string OutputFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Talledex ACAD2IFC", "Output");

        public static readonly string Drawings = Path.Combine(Path.GetTempPath(), "acad2ifc-tests");

        /// <summary>Empties the output, config and drawings folders.</summary>
        public static void Clean()
        {
            foreach (var dir in new[] { OutputFolder, MeshSettings.ConfigFolder, Drawings })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Drawings is recreated because Drawing writes into it.
            Directory.CreateDirectory(Drawings);
        }

        /// <summary>Writes a drawing (model-space entities, block definitions) and returns its path.</summary>
        public static string Drawing(string name, string model, string blocks = "")
        {
            var path = Path.Combine(Drawings, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<drawing insunits=\"Millimeters\">" + blocks + "<model>" + model + "</model></drawing>");
            return path;
        }

        /// <summary>
        /// Always active.dwg, which is why exports after Open are read back as active.ifc.
        /// </summary>
        public static void Open(string model, string blocks = "") =>
            AcadApp.DocumentManager.Open(Drawing("active.dwg", model, blocks));

        /// <summary>Runs a command with <paramref name="input"/> typed at its prompts; returns what it printed.</summary>
        public static string Run(Action command, string input = "")
        {
            var output = new StringWriter();
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            // The console is restored in finally, so a failing command cannot leave the next test
            // on the redirect. The console is process-wide, hence no parallel tests.
            try { command(); }
            finally { Console.SetOut(oldOut); Console.SetIn(oldIn); }
            return output.ToString();
        }

        public static string[] Outputs(string pattern) =>
            Directory.Exists(OutputFolder) ? Directory.GetFiles(OutputFolder, pattern) : new string[0];

        /// <summary>Answers the dialogs to come, one step each, on the topmost open form. The
        /// next step is armed before a step runs, so it also answers a dialog nested in it.</summary>
        public static void Answer(params Action<Form>[] steps) => Arm(steps, 0);

        private static void Arm(Action<Form>[] steps, int index)
        {
            if (index == steps.Length) return;
            // A WinForms timer ticks on the UI thread only while messages are pumped, as a modal
            // dialog's loop does.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                // No visible form yet: keep ticking.
                if (form == null) return;
                timer.Stop();
                // Stop first, then arm the next step before running this one, so a dialog this
                // step opens itself is answered.
                Arm(steps, index + 1);
                steps[index](form);
            };
            timer.Start();
        }

        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Form form, string text = null) where T : Control =>
            All(form).OfType<T>().First(c => text == null || c.Text == text);

        public static void Click(Form form, string button) => Find<Button>(form, button).PerformClick();
    }
}
