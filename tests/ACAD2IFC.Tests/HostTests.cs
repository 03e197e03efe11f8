/*
 * Runs the plugin end to end: one test calls its initializer in-process and times the splash form,
 * the other starts the host program under mono on a one-line drawing, types commands on its
 * standard input, and checks the printed text and the single IFC file written.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ACAD2IFC.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadShowsTheSplashForTwoSecondsThenClosesIt()
        {
            var clock = Stopwatch.StartNew();
            new AppInitialize().Initialize();

            Assert.Single(Application.OpenForms.OfType<SplashForm>());
            // Pumping messages lets the splash's closing timer fire; the ten-second cap keeps a
            // splash that never closes from hanging the test.
            while (Application.OpenForms.OfType<SplashForm>().Any() && clock.Elapsed.TotalSeconds < 10)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 5);
        }

        [Fact]
        public void HostExampleLoadsThePluginAndRunsTypedCommands()
        {
            Sandbox.Clean();
            var drawing = Sandbox.Drawing("host.dwg", "<line start='0,0,0' end='1,0,0'/>");
            var start = new ProcessStartInfo("mono", "Host.exe \"" + drawing + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            string output;
            using (var host = Process.Start(start))
            {
                host.StandardInput.Write("ACAD2IFC\nALL\nQUIT\n");
                host.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full pipe from blocking the host.
                output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }

            Assert.Contains("ACAD2IFC loaded.", output);
            Assert.Contains("\nCommand: \nSelect entities to export to IFC: ", output);
            Assert.Contains("1 entity(ies) exported", output);
            Assert.Single(Sandbox.Outputs("*.ifc"));
        }
    }
}
