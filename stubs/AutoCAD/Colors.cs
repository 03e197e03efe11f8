// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): see README.md. It is not AutoCAD.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>A true colour; the stand-in has no colour index, ByLayer or ByBlock.</summary>
    public sealed class Color
    {
        private Color(System.Drawing.Color value) { ColorValue = value; }
        public System.Drawing.Color ColorValue { get; }
        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(System.Drawing.Color.FromArgb(red, green, blue));
        public override string ToString() => ColorValue.R + "," + ColorValue.G + "," + ColorValue.B;
    }
}
