/*
 * Builds an IFC2X3 STEP text in memory as a list of lines, one entity per line. WriteHeader must
 * be called first: it writes the fixed header and entities #1 to #30 (project, units, contexts,
 * site), and it sets the id counter and the drawing-unit scale. The element writers then refer to
 * those fixed ids: #7 owner history, #21 and #22 contexts, #23 site and #24 site placement. Each
 * element writer reserves its ids through Alloc up front, builds its lines in a local list and
 * appends them to Lines as one block. WriteFooter closes the data section after the last element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ACAD2IFC.Export;

/// <summary>
/// Writes an ISO-10303-21 (IFC2X3) file. Solids become an
/// IfcBuildingElementProxy with a FacetedBrep, polylines a proxy with a
/// Curve3D representation and annotations an IfcAnnotation.
/// Standalone (no AutoCAD types).
/// </summary>
public sealed class IfcWriter
{
    /// <summary>
    /// Collects every output line in call order; lines inside an entity block are not sorted by id,
    /// since STEP allows references to ids that appear later.
    /// </summary>
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Highest entity id issued so far; WriteHeader sets it to 30 and each Alloc raises it by one.
    /// </summary>
    private int _lastId = 0;
    /// <summary>
    /// The 64 digit characters of the IFC GUID encoding, indexed by digit value 0 to 63.
    /// </summary>
    private const string IfcB64Chars =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Standard 22-character IFC Base64 GUID compression.</summary>
    private static string CompressGuid(Guid guid)
    {
        // Bytes are taken from the "N" hex string in printed order, not from ToByteArray, whose
        // first three fields are stored little-endian.
        string hex = guid.ToString("N");
        var g = new byte[16];
        for (int i = 0; i < 16; i++)
            g[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        // The first byte alone needs 2 digits (255 < 64*64), and the other 15 bytes form five
        // 24-bit groups of 4 digits each, giving 2 + 20 = 22 characters. Example: a first byte of
        // 0xFF = 255 gives digits 3 and 63, i.e. "3$".
        var sb = B64Digits(g[0], 2);
        for (int i = 1; i < 16; i += 3)
        {
            // Packs three bytes big-endian into one value of at most 16777215 = 64^4 - 1, so four
            // digits hold it exactly.
            int tri = (g[i] << 16) + (g[i + 1] << 8) + g[i + 2];
            sb += B64Digits(tri, 4);
        }
        return sb;
    }

    /// <summary>
    /// Writes v in base 64 with exactly len digits, most significant first; higher digits are
    /// dropped and v is assumed non-negative.
    /// </summary>
    private static string B64Digits(int v, int len)
    {
        var c = new char[len];
        int f = 1;
        for (int j = 0; j < len; j++)
        {
            // f is 64^j here, so this picks digit j counting from the right.
            c[len - 1 - j] = IfcB64Chars[(v / f) % 64];
            f = f * 64;
        }
        return new string(c);
    }

    private static string NewGuid() => CompressGuid(Guid.NewGuid());

    /// <summary>
    /// A parseable "Part GUID" property gives the same GlobalId on every export, after surrounding
    /// whitespace and braces are stripped; a missing or unparseable value gets a fresh random id.
    /// </summary>
    private static string PartGuidOrNew(IReadOnlyDictionary<string, string>? props)
    {
        if (props != null && props.TryGetValue("Part GUID", out string? g)
            && Guid.TryParse(g.Trim().Trim('{', '}'), out Guid parsed))
            return CompressGuid(parsed);
        return NewGuid();
    }

    /// <summary>
    /// Returns the property with all braces removed when it is present and not blank, else
    /// fallback; used for the raw Tag text, not a compressed GlobalId.
    /// </summary>
    private static string PropOr(IReadOnlyDictionary<string, string>? props, string key, string fallback)
        => props != null && props.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v)
           ? v.Replace("{", "").Replace("}", "") : fallback;

    /// <summary>Field from a ';'-separated value.</summary>
    private static string Field(string[] parts, int idx, string fallback)
    {
        // Example: "Desc;" splits into ["Desc", ""], so index 1 is blank and "Desc" is used; if
        // every field is blank, fallback is returned.
        if (parts.Length > idx && !string.IsNullOrWhiteSpace(parts[idx])) return parts[idx];
        // Otherwise fall back to the first field.
        return parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0] : fallback;
    }

    /// <summary>
    /// Factor from drawing units to metres, set by WriteHeader; until then points are written
    /// unscaled.
    /// </summary>
    private double _scale = 1.0;

    /// <summary>
    /// Example: with scale 0.001, X = 2500 becomes "2.500000"; invariant culture keeps the dot as
    /// decimal separator, so commas only separate coordinates.
    /// </summary>
    private string Pt(ExportPoint p) =>
        (p.X * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
        (p.Y * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
        (p.Z * _scale).ToString("0.000000", CultureInfo.InvariantCulture);

    // Color component as an IFC ratio (byte/256).
    private static string Rgb(byte component) =>
        (0.00390625f * component).ToString("0.0000000", CultureInfo.InvariantCulture);

    // IFC string escaping: backslashes and single quotes are doubled, line breaks become spaces,
    // non-ASCII characters are written as \X2\hhhh\X0\.
    private static string Esc(string? s) =>
        string.IsNullOrEmpty(s) ? "" : string.Concat(s!.Replace("\\", "\\\\").Replace("'", "''").Replace("\r", " ").Replace("\n", " ")
            .Select(c => c > '~' ? $"\\X2\\{(int)c:X4}\\X0\\" : c.ToString()));

    /// <summary>
    /// ifcProps needs at least two entries: field 1 of entry 0 becomes the file description and
    /// field 1 of entry 1 the site name, each falling back as in Field. Must run before any element
    /// writer, because those refer to the ids fixed here and Alloc would otherwise start at 1 and
    /// collide with them.
    /// </summary>
    public void WriteHeader(IReadOnlyList<string> ifcProps, double metersPerUnit)
    {
        // The unit assignment below declares SI metres, so Pt multiplies every coordinate by this
        // factor.
        _scale = metersPerUnit;
        Lines.Add("ISO-10303-21;");
        Lines.Add("HEADER;");
        var fi = ifcProps[0].Split(';');
        Lines.Add($"FILE_DESCRIPTION(('{Esc(Field(fi, 1, "ACAD2IFC"))}'), '2;1');");
        // The timestamp is local time without a zone, formatted with invariant culture.
        Lines.Add($"FILE_NAME('Export_V1','{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}',(''),('',''),'','ACAD2IFC','');");
        Lines.Add("FILE_SCHEMA(('IFC2X3'));");
        Lines.Add("ENDSEC;");
        Lines.Add("DATA;");
        // #1 IfcProject — mandatory entity.
        string projGuid = NewGuid();
        // #1 refers forward to #7, #13 and #15, which STEP permits, so the entities below must
        // keep these exact numbers.
        Lines.Add($"#1=IFCPROJECT('{projGuid}',#7,'',$,$,$,$,(#15),#13);");
        Lines.Add("#2=IFCPERSON($,'unknown','user',$,$,$,$,$);");
        Lines.Add("#3=IFCORGANIZATION($,'unknown','organization',$,$);");
        Lines.Add("#4=IFCPERSONANDORGANIZATION(#2,#3,$);");
        Lines.Add("#5=IFCORGANIZATION($,'ACAD2IFC',$,$,$);");
        Lines.Add("#6=IFCAPPLICATION(#5,'1.0','Talledex ACAD2IFC',' ');");
        Lines.Add("#7=IFCOWNERHISTORY(#4,#6,$,.ADDED.,1629789950,$,$,1629789950);");
        Lines.Add("#8=IFCDIMENSIONALEXPONENTS(0,0,0,0,0,0,0);");
        Lines.Add("#9=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);");
        Lines.Add("#10=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);");
        Lines.Add("#11=IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.);");
        Lines.Add("#12=IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.);");
        Lines.Add("#13=IFCUNITASSIGNMENT((#9,#10,#11,#12,#14));");
        Lines.Add("#14=IFCSIUNIT(*,.MASSUNIT.,.KILO.,.GRAM.);");
        // 3D context with precision 1e-6 m; #16 is the world origin and #20 the true north
        // direction.
        Lines.Add("#15=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,0.0000010,#16,#20);");
        Lines.Add("#16=IFCAXIS2PLACEMENT3D(#17,#18,#19);");
        Lines.Add("#17=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        Lines.Add("#18=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        Lines.Add("#19=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        Lines.Add("#20=IFCDIRECTION((0.0000000,1.0000000));");
        // #21 holds wireframe and annotation shapes, #22 the solid bodies and material styles.
        Lines.Add("#21=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('FootPrint','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
        Lines.Add("#22=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
        // #23 IfcSite — elements are placed below IfcSite.
        var si = ifcProps[1].Split(';');
        string siteGuid = NewGuid();
        // The name falls back to the first field, then to "Site"; #24 is the placement that every
        // element placement is relative to.
        Lines.Add($"#23=IFCSITE('{siteGuid}',#7,'{Esc(Field(si, 1, "Site"))}','',$,#24,$,$,.ELEMENT.,$,$,0.0000000,$,#29);");
        Lines.Add("#24=IFCLOCALPLACEMENT($,#25);");
        Lines.Add("#25=IFCAXIS2PLACEMENT3D(#26,#27,#28);");
        Lines.Add("#26=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        Lines.Add("#27=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        Lines.Add("#28=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        Lines.Add("#29=IFCPOSTALADDRESS($,$,$,$,(''),$,'','','','');");
        string relGuid = NewGuid();
        // Links project #1 to site #23, which serves as the spatial container for each element
        // written later.
        Lines.Add($"#30=IFCRELAGGREGATES('{relGuid}',#7,$,$,#1,(#23));");
        // Alloc then hands out ids from 31 upward.
        _lastId = 30; // continue numbering locally
    }

    /// <summary>
    /// Call once after the last element; lines added later fall outside the DATA section.
    /// </summary>
    public void WriteFooter()
    {
        Lines.Add("ENDSEC;");
        Lines.Add("END-ISO-10303-21;");
    }

    /// <param name="faces">Triangles or quads (closed boundary loops).</param>
    public void WriteSolid(string label, IReadOnlyDictionary<string, string> props,
        IReadOnlyList<ExportPoint[]> faces, ExportColor color,
        HashSet<string>? propertyWhitelist, ObjWriter? objWriter)
    {
        // Entity and material names use the escaped label, while the OBJ writer receives the raw
        // label.
        string elemLabel = Esc(label);
        string partGuid = PropOr(props, "Part GUID", "");
        // The Tag attribute is the brace-stripped Part GUID text, or $ (unset) when it is missing
        // or blank.
        string guidRef = string.IsNullOrEmpty(partGuid) ? "$" : $"'{Esc(partGuid)}'";
        var local = new List<string>();
        // All fixed ids are reserved before any line is built, so lines can refer to each other
        // whatever order they are added in.
        int containedRel = Alloc(), proxy = Alloc(), materialRel = Alloc();
        int layerSet = Alloc(), materialLayer = Alloc(), material = Alloc(), materialDefRep = Alloc(), styledRep = Alloc();
        int styledItem = Alloc(), styleAssignment = Alloc(), surfaceStyle = Alloc(), rendering = Alloc(), colour = Alloc();
        int placement = Alloc(), axisPlacement = Alloc(), origin = Alloc(), zAxis = Alloc(), xAxis = Alloc();
        int shell = Alloc(), productShape = Alloc(), shapeRep = Alloc(), brep = Alloc();
        int brepStyledItem = Alloc(), brepStyleAssignment = Alloc(), brepSurfaceStyle = Alloc(), brepRendering = Alloc(), brepColour = Alloc();

        // [Ifc container] <- {Ifc element product proxy} -> [Ifc local placement {origin+zDir+xDir} + Ifc polyloop(vertice 1-2-3)]
        string g = NewGuid();
        local.Add($"#{containedRel}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{proxy}),#23);");
        g = PartGuidOrNew(props);
        local.Add($"#{proxy}=IFCBUILDINGELEMENTPROXY('{g}',#7,'{elemLabel}','',$,#{placement},#{productShape},{guidRef},.ELEMENT.);");
        g = NewGuid();
        local.Add($"#{materialRel}=IFCRELASSOCIATESMATERIAL('{g}',#7,$,$,(#{proxy}),#{layerSet});");
        local.Add($"#{layerSet}=IFCMATERIALLAYERSET((#{materialLayer}),'ACAD2IFC Material Layer Set');");
        local.Add($"#{materialLayer}=IFCMATERIALLAYER(#{material},2.0440004,$);");
        local.Add($"#{material}=IFCMATERIAL('{elemLabel}');");
        local.Add($"#{materialDefRep}=IFCMATERIALDEFINITIONREPRESENTATION($,$,(#{styledRep}),#{material});");
        local.Add($"#{styledRep}=IFCSTYLEDREPRESENTATION(#22,'Style','Material',(#{styledItem}));");
        local.Add($"#{styledItem}=IFCSTYLEDITEM($,(#{styleAssignment}),$);");
        local.Add($"#{styleAssignment}=IFCPRESENTATIONSTYLEASSIGNMENT((#{surfaceStyle}));");
        local.Add($"#{surfaceStyle}=IFCSURFACESTYLE('{elemLabel}',.BOTH.,(#{rendering}));");
        local.Add($"#{rendering}=IFCSURFACESTYLERENDERING(#{colour},$,$,$,$,$,$,$,.NOTDEFINED.);");
        // The colour is written twice, once in the material style and once styling the brep
        // itself. Example: 180 gives 180/256 = 0.703125, written "0.7031250"; 255 gives about
        // 0.996, so 1.0 is never reached.
        local.Add($"#{colour}=IFCCOLOURRGB($,{Rgb(color.R)},{Rgb(color.G)},{Rgb(color.B)});");
        local.Add($"#{placement}=IFCLOCALPLACEMENT(#24,#{axisPlacement});");
        local.Add($"#{axisPlacement}=IFCAXIS2PLACEMENT3D(#{origin},#{zAxis},#{xAxis});");
        local.Add($"#{origin}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{zAxis}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{xAxis}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{productShape}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{shapeRep}));");
        local.Add($"#{shapeRep}=IFCSHAPEREPRESENTATION(#22,'Body','Brep',(#{brep}));");
        // The shell entity is written further down, once the faces have been numbered.
        local.Add($"#{brep}=IFCFACETEDBREP(#{shell});");
        local.Add($"#{brepStyledItem}=IFCSTYLEDITEM(#{brep},(#{brepStyleAssignment}),$);");
        local.Add($"#{brepStyleAssignment}=IFCPRESENTATIONSTYLEASSIGNMENT((#{brepSurfaceStyle}));");
        local.Add($"#{brepSurfaceStyle}=IFCSURFACESTYLE($,.BOTH.,(#{brepRendering}));");
        local.Add($"#{brepRendering}=IFCSURFACESTYLERENDERING(#{brepColour},$,$,$,$,$,$,$,.NOTDEFINED.);");
        local.Add($"#{brepColour}=IFCCOLOURRGB($,{Rgb(color.R)},{Rgb(color.G)},{Rgb(color.B)});");

        // All referenced triangles [triangle]-{vertice}
        var faceLines = new List<string>();
        var faceRefs = new List<string>();
        var realFaces = new List<ExportPoint[]>();
        foreach (var polygon in faces)
        {
            // Only triangles and quads are kept; other polygons are skipped silently and are also
            // left out of the OBJ output.
            if (polygon.Length != 3 && polygon.Length != 4) continue;
            // Each face gets its own points, so a vertex shared by neighbouring faces is written
            // once per face. Example: a quad takes 3 + 4 = 7 ids.
            int face = Alloc(), bound = Alloc(), loop = Alloc();
            var vertices = new int[polygon.Length];
            for (int k = 0; k < polygon.Length; k++) vertices[k] = Alloc();

            faceRefs.Add($"#{face}");
            faceLines.Add($"#{face}=IFCFACE((#{bound}));");
            faceLines.Add($"#{bound}=IFCFACEOUTERBOUND(#{loop},.T.);");
            faceLines.Add($"#{loop}=IFCPOLYLOOP(({string.Join(",", vertices.Select(id => $"#{id}"))}));");
            for (int i = 0; i < polygon.Length; i++)
                faceLines.Add($"#{vertices[i]}=IFCCARTESIANPOINT(({Pt(polygon[i])}));");

            realFaces.Add(polygon);
        }
        // Written before the face lines because all face ids are already known; the shell lists
        // the kept faces in input order.
        local.Add($"#{shell}=IFCCLOSEDSHELL(({string.Join(",", faceRefs)}));");

        // <- {Ifc property set}
        local.AddRange(faceLines);
        // Property ids are allocated after the face ids, so they come last in this entity's id
        // range.
        WriteProperties(local, props, propertyWhitelist, proxy, shapeRep);
        Lines.AddRange(local);
        // The OBJ output gets the same filtered faces as the brep, keeping both formats in step.
        objWriter?.BeginEntity(label, props);
        objWriter?.WriteSolidFaces(color, realFaces);
    }

    /// <summary>Wireframe entity: polyline</summary>
    public void WriteWireframe(string label, IReadOnlyDictionary<string, string> props,
        IReadOnlyList<ExportPoint> points, HashSet<string>? propertyWhitelist)
    {
        // With fewer than two points nothing is written and no ids are used.
        if (points.Count < 2) return;
        string elemLabel = Esc(label);
        string partGuid = PropOr(props, "Part GUID", "");
        string guidRef = string.IsNullOrEmpty(partGuid) ? "$" : $"'{Esc(partGuid)}'";
        var local = new List<string>();
        int containedRel = Alloc(), proxy = Alloc();
        // Same placement chain as a solid: identity axes relative to site placement #24, so the
        // scaled coordinates stay absolute.
        int placement = Alloc(), axisPlacement = Alloc(), origin = Alloc(), zAxis = Alloc(), xAxis = Alloc();
        int productShape = Alloc(), shapeRep = Alloc(), polyline = Alloc();
        var pts = new int[points.Count];
        for (int i = 0; i < points.Count; i++) pts[i] = Alloc();

        string g = NewGuid();
        local.Add($"#{containedRel}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{proxy}),#23);");
        g = PartGuidOrNew(props);
        local.Add($"#{proxy}=IFCBUILDINGELEMENTPROXY('{g}',#7,'{elemLabel}','',$,#{placement},#{productShape},{guidRef},.ELEMENT.);");
        local.Add($"#{placement}=IFCLOCALPLACEMENT(#24,#{axisPlacement});");
        local.Add($"#{axisPlacement}=IFCAXIS2PLACEMENT3D(#{origin},#{zAxis},#{xAxis});");
        local.Add($"#{origin}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{zAxis}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{xAxis}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{productShape}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{shapeRep}));");
        // Wireframes use the FootPrint context #21, not the Body context of solids, and carry no
        // material or colour.
        local.Add($"#{shapeRep}=IFCSHAPEREPRESENTATION(#21,'Body','Curve3D',(#{polyline}));");
        // Vertices keep the input order and the polyline is not closed automatically.
        local.Add($"#{polyline}=IFCPOLYLINE(({string.Join(",", pts.Select(id => $"#{id}"))}));");
        for (int i = 0; i < points.Count; i++)
            local.Add($"#{pts[i]}=IFCCARTESIANPOINT(({Pt(points[i])}));");

        WriteProperties(local, props, propertyWhitelist, proxy, shapeRep);
        Lines.AddRange(local);
    }

    /// <summary>Multileader entity: annotation</summary>
    public void WriteAnnotation(string label, IReadOnlyDictionary<string, string> props,
        ExportPoint position, string text, HashSet<string>? propertyWhitelist)
    {
        // Annotations get no Tag; the Part GUID only feeds the GlobalId through PartGuidOrNew.
        string elemLabel = Esc(label);
        var local = new List<string>();
        int containedRel = Alloc(), annotation = Alloc();
        int placement = Alloc(), axisPlacement = Alloc(), origin = Alloc(), zAxis = Alloc(), xAxis = Alloc();
        int productShape = Alloc(), shapeRep = Alloc(), point = Alloc();

        string g = NewGuid();
        local.Add($"#{containedRel}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{annotation}),#23);");
        g = PartGuidOrNew(props);
        // The escaped text goes into the Description attribute; no material or style is attached.
        local.Add($"#{annotation}=IFCANNOTATION('{g}',#7,'{elemLabel}','{Esc(text)}',$,#{placement},#{productShape});");
        local.Add($"#{placement}=IFCLOCALPLACEMENT(#24,#{axisPlacement});");
        local.Add($"#{axisPlacement}=IFCAXIS2PLACEMENT3D(#{origin},#{zAxis},#{xAxis});");
        local.Add($"#{origin}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{zAxis}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{xAxis}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{productShape}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{shapeRep}));");
        // The shape is a single point at the scaled position, while the placement axes remain the
        // identity.
        local.Add($"#{shapeRep}=IFCSHAPEREPRESENTATION(#21,'Annotation','Point',(#{point}));");
        local.Add($"#{point}=IFCCARTESIANPOINT(({Pt(position)}));");

        WriteProperties(local, props, propertyWhitelist, annotation, shapeRep);
        Lines.AddRange(local);
    }

    /// <summary>
    /// Pre-increment, so the first call after WriteHeader returns 31.
    /// </summary>
    private int Alloc() => ++_lastId;

    /// <summary>Writes a whitelist filtered property set and assigns it to the entity.</summary>
    private void WriteProperties(List<string> local, IReadOnlyDictionary<string, string> props,
        HashSet<string>? propertyWhitelist, int ownerId, int shapeRepId)
    {
        // A null whitelist exports every property; otherwise only keys in the set are kept,
        // compared with the set's own comparer, in dictionary enumeration order.
        var keys = (propertyWhitelist != null
            ? props.Keys.Where(k => propertyWhitelist.Contains(k))
            : props.Keys).ToList();
        // With no keys left, no ids are used and neither the property set nor the layer assignment
        // is written.
        if (keys.Count == 0) return;

        int layerAssignment = Alloc(), rel = Alloc(), pset = Alloc();
        var vals = new int[keys.Count];
        for (int i = 0; i < keys.Count; i++) vals[i] = Alloc();

        // Puts the entity's shape representation on a presentation layer named ACAD2IFC.
        local.Add($"#{layerAssignment}=IFCPRESENTATIONLAYERASSIGNMENT('ACAD2IFC',$,(#{shapeRepId}),$);");
        string g = NewGuid();
        local.Add($"#{rel}=IFCRELDEFINESBYPROPERTIES('{g}',#7,$,$,(#{ownerId}),#{pset});");
        g = NewGuid();
        local.Add($"#{pset}=IFCPROPERTYSET('{g}',#7,'Properties',$,({string.Join(",", vals.Select(v => $"#{v}"))}));");
        // Every value is written as an IfcLabel, numeric text included, with names and values
        // escaped. Example: {"Weight":"12"} gives one IfcPropertySingleValue 'Weight' with
        // IFCLABEL('12').
        for (int i = 0; i < keys.Count; i++)
            local.Add($"#{vals[i]}=IFCPROPERTYSINGLEVALUE('{Esc(keys[i])}','',IFCLABEL('{Esc(props[keys[i]])}'),$);");
    }
}
