namespace ACAD2IFC
{
    /// <summary>Clasificación de una entidad del dibujo para la exportación.</summary>
    internal enum EntityKind
    {
        Solid = 0,
        Wireframe = 1,
        Annotation = 2,
        Container = 3,
        UnsupportedInThisVersion = 4
    }
}
