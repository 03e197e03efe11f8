using Autodesk.AutoCAD.DatabaseServices;

namespace ACAD2IFC
{
    /// <summary>
    /// Conversión del valor maestro de unidades del DWG a metros (las longitudes del DWG se multiplican por
    /// este factor). El resto de valores de AutoCAD <c>UnitsValue</c> cae en el valor por defecto.
    /// </summary>
    internal static class Units
    {
        /// <summary>Metros por cada unidad de dibujo para el valor maestro de unidades dado.</summary>
        public static double MetersPerUnit(UnitsValue u)
        {
            switch (u)
            {
                // For example, 2500 drawing units in a millimetre drawing become 2500 × 0.001 =
                // 2.5 m.
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Decimeters: return 0.1;
                case UnitsValue.Meters: return 1.0;
                case UnitsValue.Kilometers: return 1000.0;
                case UnitsValue.Microns: return 1e-6;
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Yards: return 0.9144;
                // Unitless or unlisted units are treated as metres, so lengths pass through
                // unchanged.
                default: return 1.0;
            }
        }
    }
}
