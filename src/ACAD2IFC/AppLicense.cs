using System;
using System.IO;
using System.Reflection;
using ACAD2IFC.Licensing;

namespace ACAD2IFC
{
    /// <summary>
    /// Capa fina entre los comandos de AutoCAD y el componente de licencias compartido <c>ACAD2IFC.Licensing</c>.
    /// AQUÍ solo va el <em>cableado</em>: ruta del archivo, fecha de construcción y huella de máquina; la lógica
    /// (validación, grace, límites) vive en el componente compartido.
    /// </summary>
    internal static class AppLicense
    {
        private static LicenseManager _manager;

        /// <summary>Gestor de licencia compartido de la sesión.</summary>
        public static LicenseManager Manager
        {
            // Built on first access and kept for the session; after Reset the next access builds
            // it again from the license file.
            get { return _manager ?? (_manager = Create()); }
        }

        public static ExportLimits Limits => Manager.Limits;

        private static LicenseManager Create()
        {
            DateTime built;
            // The build date is the assembly file's last write time in UTC; if reading it throws,
            // the current UTC time is used instead.
            try { built = File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location); }
            catch { built = DateTime.UtcNow; }

            // No network time is supplied, so only the build date and the machine id are passed in
            // as time and host references.
            return new LicenseManager(
                keys:             LicenseKeyRing.Embedded,
                licensePath:      LicenseManager.DefaultLicensePath,
                machineId:        MachineId.Current(),
                buildDateUtc:     built,
                networkTimeUtc:   null);   // sin red
        }

        /// <summary>Fuerza la re-lectura en la próxima consulta (tras importar una licencia nueva).</summary>
        public static void Reset() { _manager = null; }
    }
}
