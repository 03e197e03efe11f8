namespace ACAD2IFC.Export;

/// <summary>Plain point value for the export writers (no AutoCAD types).</summary>
public readonly struct ExportPoint
{
    /// <summary>
    /// Coordinates are stored as given; no unit conversion happens here.
    /// </summary>
    public ExportPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}
