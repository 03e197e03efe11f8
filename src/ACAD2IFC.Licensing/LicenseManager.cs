using System;
using System.IO;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// The licence of this computer: where its file lives, what it allows now, and how a new
    /// one is installed. A file that can't be used leaves the tool in its free edition.
    /// </summary>
    public sealed class LicenseManager
    {
        private readonly LicenseKeyRing _keys;
        private readonly string _licensePath;
        private readonly DateTime _buildDateUtc;
        private readonly DateTime? _networkTimeUtc;
        /// <summary>
        /// Null until Refresh or Install runs. Limits fills it on first use.
        /// </summary>
        private LicenseStatus? _status;

        public LicenseManager(LicenseKeyRing keys, string licensePath, string? machineId,
            DateTime buildDateUtc, DateTime? networkTimeUtc)
        {
            _keys = keys;
            _licensePath = licensePath;
            // A null machine id is kept as "".
            MachineId = machineId ?? "";
            _buildDateUtc = buildDateUtc;
            _networkTimeUtc = networkTimeUtc;
        }

        /// <summary>%LOCALAPPDATA%\ACAD2IFC\ACAD2IFC.a2ilic, beside the Config folder.</summary>
        public static string DefaultLicensePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ACAD2IFC", "ACAD2IFC.a2ilic");

        public string MachineId { get; }

        /// <summary>Reads and verifies the installed licence file again.</summary>
        public LicenseStatus Refresh()
        {
            // A missing file means the free edition. Errors reading an existing file are not
            // caught here.
            _status = File.Exists(_licensePath)
                ? Verify(File.ReadAllText(_licensePath))
                : new LicenseStatus(LicenseState.Free, "No licence installed: free edition.");
            return _status;
        }

        /// <summary>Verifies <paramref name="text"/> and, when it is genuine and for this
        /// computer, makes it the installed licence. Otherwise the installed one stays.</summary>
        public LicenseStatus Install(string text)
        {
            var result = Verify(text);
            // Only Invalid is refused. Every other state is written over the installed file.
            if (result.State == LicenseState.Invalid) return result;
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
            File.WriteAllText(_licensePath, text);
            return _status = result;
        }

        public ExportLimits Limits
        {
            get
            {
                // The first access reads the licence file.
                var status = _status ?? Refresh();
                return new ExportLimits(
                    status.Allows(LicenseFeatures.UnlimitedEntities) ? null : ExportLimits.Free.MaxEntitiesPerExport,
                    status.Allows(LicenseFeatures.UnlimitedBatch) ? null : ExportLimits.Free.MaxBatchFiles);
            }
        }

        /// <summary>
        /// Network time is used when it was supplied; otherwise the local UTC clock.
        /// </summary>
        private LicenseStatus Verify(string text) =>
            LicenseVerifier.Verify(text, _keys, _networkTimeUtc ?? DateTime.UtcNow, _buildDateUtc, MachineId);
    }
}
