/*
 * Stores an optional, case-insensitive whitelist of property names in a semicolon-separated file
 * in the shared config folder, where null means every property. Load writes defaults when the file
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ACAD2IFC.Export
{
    public sealed class PropertiesSettings
    {
        public HashSet<string>? PropertyWhitelist { get; set; }

        public static string FilePath => Path.Combine(MeshSettings.ConfigFolder, "PropertiesSettings.csv");

        public static PropertiesSettings Load()
        {
            var s = new PropertiesSettings();
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            // On first run, this writes the "(all)" default line.
            if (!File.Exists(FilePath))
            {
                s.Save();
                return s;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] p = line.Split(';');
                if (p.Length < 2) continue;
                string k = p[0].Trim();
                string v = p[1].Trim();
                // A value of "PropertyWhitelist;Name|Layer" yields {Name, Layer}, with empty
                // pieces dropped. A later matching line replaces an earlier one.
                if (k == "PropertyWhitelist" && v != "(all)")
                    s.PropertyWhitelist = new HashSet<string>(
                        v.Split('|').Where(x => x.Length > 0),
                        StringComparer.OrdinalIgnoreCase);
            }
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            var lines = new List<string>
            {
                "PropertyWhitelist;" + (PropertyWhitelist == null ? "(all)" : String.Join("|", PropertyWhitelist))
            };
            File.WriteAllLines(FilePath, lines);
        }
    }
}
