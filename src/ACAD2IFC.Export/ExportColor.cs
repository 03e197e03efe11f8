namespace ACAD2IFC.Export;

/// <summary>Plain color value for the export writers (no AutoCAD types).</summary>
public readonly struct ExportColor
{
    public ExportColor(byte r, byte g, byte b) { R = r; G = g; B = b; }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    /// <summary>
    /// Fallback color: each channel 180 of 255, a light neutral gray.
    /// </summary>
    public static ExportColor DefaultGray { get; } = new ExportColor(180, 180, 180);
}
