/*
 * Tries to load every DLL beside this plugin's assembly into AutoCAD's process, and registers a
 * resolver that looks in that folder for any assembly the runtime can't find. Both the static
 * constructor and Initialize start this work, and a flag keeps it to one run. Initialize then
 * shows a two-second splash.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;
using System.Reflection;

namespace ACAD2IFC
{
    public class AppInitialize : IExtensionApplication
    {
        private static bool _pluginAssembliesLoaded;

        static AppInitialize()
        {
            EnsurePluginAssembliesLoaded();
        }

        private static void EnsurePluginAssembliesLoaded()
        {
            if (_pluginAssembliesLoaded)
                return;

            // The flag is set before any work, so a failure below never leads to the handler being
            // registered twice.
            _pluginAssembliesLoaded = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;

            string pluginFolder = PluginFolder();
            if (pluginFolder == null)
                return;

            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                try
                {
                    // Errors are ignored so that one unloadable DLL doesn't stop the rest.
                    Assembly.LoadFrom(dll);
                }
                catch
                {
                }
            }
        }

        private static string PluginFolder()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                return null;
            }
        }

        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyName = new AssemblyName(args.Name).Name;
                string pluginFolder = PluginFolder();
                if (pluginFolder == null)
                    return null;

                string candidate = Path.Combine(pluginFolder, assemblyName + ".dll");
                // Returning null lets the runtime report the missing assembly as usual.
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch
            {
                return null;
            }
        }
        public void Initialize()
        {
            EnsurePluginAssembliesLoaded();
            // Splash errors are swallowed so they can't abort plugin startup.
            try
            {
                SplashForm splash = new SplashForm(TimeSpan.FromSeconds(2));
                splash.Show();
            }
            catch
            {
            }
        }


        public void Terminate()
        {
        }
    }
}
