using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACAD2IFC.Export;

namespace ACAD2IFC
{
    /// <summary>
    /// User type filter. Without a whitelist every type is exported; with one,
    /// only the listed types are. Names follow the catalog's own DXF-name
    /// convention ("LINE", "3DFACE", "MESH", "EXTRUDEDSURFACE", "BODY"...),
    /// compared case-insensitively.
    /// </summary>
    public class EntityTypeSettings
    {
        // null = no filter (export all); otherwise only the listed DXF type names.
        public HashSet<string> TypeWhitelist;
        public static string FilePath => Path.Combine(MeshSettings.ConfigFolder, "EntityTypeSettings.csv");

        public static EntityTypeSettings Load()
        {
            var s = new EntityTypeSettings();
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            // A missing file is written out with the default "(all)" line, and no filter applies.
            if (!File.Exists(FilePath)) { s.Save(); return s; }
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var p = line.Split(';');
                // Lines without a ';' are ignored. A repeated TypeWhitelist line replaces the
                // earlier one.
                if (p.Length < 2) continue;
                string key = p[0].Trim();
                string val = p[1].Trim();
                // An empty value produces an empty set, and an empty set allows no type at all.
                if (key == "TypeWhitelist" && val != "(all)")
                    s.TypeWhitelist = new HashSet<string>(val.Split('|').Where(x => x.Length > 0),
                                                          StringComparer.OrdinalIgnoreCase);
            }
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(MeshSettings.ConfigFolder);
            var lines = new List<string>
            {
                "TypeWhitelist;" + (TypeWhitelist == null ? "(all)" : string.Join("|", TypeWhitelist)),
            };
            File.WriteAllLines(FilePath, lines);
        }

        public bool Allows(string dxfName)
            => TypeWhitelist == null || TypeWhitelist.Contains(dxfName);
    }
}
