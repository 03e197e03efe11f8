// Host example standing in for AutoCAD (see README.md): it opens the drawing named on its
// command line as the active document, loads ACAD2IFC.dll, calls the plug-in's
// IExtensionApplication, then runs the commands typed at its "Command:" prompt by their
// [CommandMethod] names. While a window of the plug-in is open it runs the WinForms message loop.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host <drawing.dwg>");
                return 2;
            }
            AcadApp.DocumentManager.Open(Path.GetFullPath(args[0]));

            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ACAD2IFC.dll"));
            var apps = plugin.GetTypes()
                .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
            var commands = plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);

            apps.ForEach(a => a.Initialize());
            Console.WriteLine("ACAD2IFC loaded. Commands: " + string.Join(", ", commands.Keys) + ", QUIT.");
            while (true)
            {
                RunWindows();
                Console.Write("\nCommand: ");
                var name = Console.ReadLine()?.Trim();
                if (name == null || name.Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
                if (name.Length == 0) continue;
                if (!commands.TryGetValue(name, out var method))
                {
                    Console.Write("Unknown command \"" + name + "\".");
                    continue;
                }
                try { method.Invoke(null, null); }
                catch (TargetInvocationException ex) { Console.Write("\n" + name + " failed: " + ex.InnerException); }
            }
            apps.ForEach(a => a.Terminate());
            return 0;
        }

        /// <summary>The WinForms message loop, for as long as a window is open.</summary>
        private static void RunWindows()
        {
            while (Application.OpenForms.Count > 0)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents(); // takes down the windows of the forms that have just closed
        }
    }
}
