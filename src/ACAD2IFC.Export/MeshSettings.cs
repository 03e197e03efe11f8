/*
 * Holds tessellation options and a filename choice, read from and written to a semicolon-separated
 * key;value file in the user's local application data folder. Load starts from the defaults,
 * overlays each recognised line that passes its range check, and creates the file with the
 * defaults when it is missing. Save rewrites all seven keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ACAD2IFC.Export;

/// <summary>
/// Tessellation parameters for the 3D solids export.
/// Persisted in %LOCALAPPDATA%\ACAD2IFC\Config\MeshSettings.csv.
/// </summary>
public sealed class MeshSettings
{
    /// <summary>
    /// These defaults survive any missing, unparseable or out-of-range line in the file.
    /// </summary>
    public double MaxNodeSpacingDivisor { get; set; } = 20.0;
    public double MaxSubdivisions { get; set; } = 8.0;
    public double DistanceToleranceDivisor { get; set; } = 1000.0;
    public double AngleTolerance { get; set; } = 0.2;
    /// <summary>
    /// Load accepts only these three exact values, compared case-sensitively.
    /// </summary>
    public string ElementShape { get; set; } = "Default"; // Default | AllTriangles | AllQuadrilaterals
    public bool UseOriginalFilename { get; set; } = false;
    /// <summary>
    /// Defaults to 0, which Load also accepts.
    /// </summary>
    public double ExplodeFacetRes { get; set; }

    public static string ConfigFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ACAD2IFC", "Config");

    public static string FilePath => Path.Combine(ConfigFolder, "MeshSettings.csv");

    public static MeshSettings Load()
    {
        var s = new MeshSettings();
        Directory.CreateDirectory(ConfigFolder);
        // On a first run a file with the defaults is written so that it can be edited.
        if (!File.Exists(FilePath)) { s.Save(); return s; }
        foreach (var line in File.ReadAllLines(FilePath))
        {
            // Text after a second ';' is ignored and unknown keys match no case; a key repeated
            // later in the file overrides the earlier line.
            var parts = line.Split(';');
            if (parts.Length < 2) continue;
            var key = parts[0].Trim();
            var val = parts[1].Trim();
            switch (key)
            {
                case "MaxNodeSpacingDivisor":
                    // Invariant parsing without thousands separators: "1,5" fails and keeps the
                    // default, while "1.5" is read as 1.5.
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v1) && v1 > 0) s.MaxNodeSpacingDivisor = v1;
                    break;
                case "MaxSubdivisions":
                    // Values below 1 are rejected, e.g. 0.5 keeps the default 8.
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v2) && v2 >= 1) s.MaxSubdivisions = v2;
                    break;
                case "DistanceToleranceDivisor":
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v3) && v3 > 0) s.DistanceToleranceDivisor = v3;
                    break;
                case "AngleTolerance":
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v4) && v4 > 0) s.AngleTolerance = v4;
                    break;
                case "ElementShape":
                    if (val == "Default" || val == "AllTriangles" || val == "AllQuadrilaterals") s.ElementShape = val;
                    break;
                case "UseOriginalFilename":
                    // bool.TryParse ignores case, so both "true" and Save's "True" are read.
                    if (bool.TryParse(val, out var v5)) s.UseOriginalFilename = v5;
                    break;
                case "ExplodeFacetRes":
                    // Zero is allowed here, unlike the divisors and tolerances, which must be
                    // positive.
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v6) && v6 >= 0) s.ExplodeFacetRes = v6;
                    break;
            }
        }
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigFolder);
        var lines = new List<string>
        {
            "MaxNodeSpacingDivisor;" + MaxNodeSpacingDivisor.ToString(CultureInfo.InvariantCulture),
            "MaxSubdivisions;" + MaxSubdivisions.ToString(CultureInfo.InvariantCulture),
            "DistanceToleranceDivisor;" + DistanceToleranceDivisor.ToString(CultureInfo.InvariantCulture),
            "AngleTolerance;" + AngleTolerance.ToString(CultureInfo.InvariantCulture),
            "ElementShape;" + ElementShape,
            "UseOriginalFilename;" + UseOriginalFilename.ToString(),
            "ExplodeFacetRes;" + ExplodeFacetRes.ToString(CultureInfo.InvariantCulture)
        };
        // Overwrites the whole file, dropping any unknown keys or extra lines that were added by
        // hand.
        File.WriteAllLines(FilePath, lines);
    }
}
