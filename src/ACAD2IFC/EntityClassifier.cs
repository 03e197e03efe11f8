using Autodesk.AutoCAD.DatabaseServices;

namespace ACAD2IFC
{
    /// <summary>How ACAD2IFC intends to handle an entity.</summary>
    public enum EntityKind
    {
        /// <summary>Real AutoCAD type this version doesn't export — left alone.</summary>
        UnsupportedInThisVersion,
        Solid,
        Wireframe,
        Annotation,
        Container
    }

    /// <summary>
    /// Classifies entities by their typed (data) geometry.
    /// </summary>
    internal static class EntityClassifier
    {
        public static EntityKind Classify(Entity ent)
        {
            // Unsupported-in-this-version types are checked FIRST so they're
            // leave-it-alone regardless of the geometry they derive from.
            if (ent is Hatch || ent is Dimension)
                return EntityKind.UnsupportedInThisVersion;

            // Regions are grouped with solids and surfaces.
            if (ent is Solid3d || ent is Autodesk.AutoCAD.DatabaseServices.Surface
                               || ent is Region)
                return EntityKind.Solid;
            if (IsWireframe(ent))
                return EntityKind.Wireframe;
            if (ent is DBText || ent is MText || ent is DBPoint)
                return EntityKind.Annotation;
            // Every type not matched above, including text-less or unknown types, is treated as
            // explodable. The catalog absorbs explode failures.
            return EntityKind.Container;
        }

        private static bool IsWireframe(Entity ent)
        {
            return ent is Line || ent is Arc || ent is Circle || ent is Ellipse
                || ent is Polyline || ent is Polyline2d || ent is Polyline3d
                || ent is Spline;
        }

        /// <summary>
        /// The ObjectId form reads the class without opening the object.
        /// </summary>
        public static string DxfName(ObjectId id) => id.IsNull ? "?" : NameOf(id.ObjectClass);
        public static string DxfName(Entity ent) => ent == null ? "?" : NameOf(ent.GetRXClass());

        /// <summary>
        /// The DXF name is preferred. The class name is used when it is empty, and "?" when there
        /// is no class.
        /// </summary>
        private static string NameOf(Autodesk.AutoCAD.Runtime.RXClass cls)
        {
            if (cls == null) return "?";
            return string.IsNullOrEmpty(cls.DxfName) ? cls.Name : cls.DxfName;
        }
    }
}
