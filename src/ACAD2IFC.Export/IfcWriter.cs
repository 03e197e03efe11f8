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
    public List<string> Lines { get; } = new();

    private int _c1 = 0;
    private const string IfcB64Chars =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Standard 22-character IFC Base64 GUID compression.</summary>
    private static string CompressGuid(Guid guid)
    {
        string hex = guid.ToString("N");
        var g = new byte[16];
        for (int i = 0; i < 16; i++)
            g[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        var sb = B64Digits(g[0], 2);
        for (int i = 1; i < 16; i += 3)
        {
            int tri = (g[i] << 16) + (g[i + 1] << 8) + g[i + 2];
            sb += B64Digits(tri, 4);
        }
        return sb;
    }

    private static string B64Digits(int v, int len)
    {
        var c = new char[len];
        int f = 1;
        for (int j = 0; j < len; j++)
        {
            c[len - 1 - j] = IfcB64Chars[(v / f) % 64];
            f = f * 64;
        }
        return new string(c);
    }

    private static string NewGuid() => CompressGuid(Guid.NewGuid());

    private static string PartGuidOrNew(IReadOnlyDictionary<string, string>? props)
    {
        if (props != null && props.TryGetValue("Part GUID", out string? g)
            && Guid.TryParse(g.Trim().Trim('{', '}'), out Guid parsed))
            return CompressGuid(parsed);
        return NewGuid();
    }

    private static string PropOr(IReadOnlyDictionary<string, string>? props, string key, string fallback)
        => props != null && props.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v)
           ? v.Replace("{", "").Replace("}", "") : fallback;

    /// <summary>Field from a ';'-separated value.</summary>
    private static string Field(string[] parts, int idx, string fallback)
    {
        if (parts.Length > idx && !string.IsNullOrWhiteSpace(parts[idx])) return parts[idx];
        // Otherwise fall back to the first field.
        return parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0] : fallback;
    }

    private double _scale = 1.0;

    private string Pt(ExportPoint p) =>
        (p.X * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
        (p.Y * _scale).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
        (p.Z * _scale).ToString("0.000000", CultureInfo.InvariantCulture);

    // Color component as an IFC ratio (byte/256).
    private static string Rgb(byte component) =>
        (0.00390625f * component).ToString("0.0000000", CultureInfo.InvariantCulture);

    // IFC string escaping: single quotes are doubled, line breaks become spaces.
    private static string Esc(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s!.Replace("'", "''").Replace("\r", " ").Replace("\n", " ");

    public void WriteHeader(IReadOnlyList<string> ifcProps, double metersPerUnit)
    {
        _scale = metersPerUnit;
        Lines.Add("ISO-10303-21;");
        Lines.Add("HEADER;");
        var fi = ifcProps[0].Split(';');
        Lines.Add($"FILE_DESCRIPTION((\'{Esc(Field(fi, 1, "ACAD2IFC"))}\'), '2;1');");
        Lines.Add($"FILE_NAME('Export_V1','{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}',(''),('',''),'','ACAD2IFC','');");
        Lines.Add("FILE_SCHEMA(('IFC2X3'));");
        Lines.Add("ENDSEC;");
        Lines.Add("DATA;");
        // #1 IfcProject — mandatory entity.
        string projGuid = NewGuid();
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
        Lines.Add("#15=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,0.0000010,#16,#20);");
        Lines.Add("#16=IFCAXIS2PLACEMENT3D(#17,#18,#19);");
        Lines.Add("#17=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        Lines.Add("#18=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        Lines.Add("#19=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        Lines.Add("#20=IFCDIRECTION((0.0000000,1.0000000));");
        Lines.Add("#21=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('FootPrint','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
        Lines.Add("#22=IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,#15,$,.MODEL_VIEW.,$);");
        // #23 IfcSite — elements are placed below IfcSite.
        var si = ifcProps[1].Split(';');
        string siteGuid = NewGuid();
        Lines.Add($"#23=IFCSITE('{siteGuid}',#7,'{Esc(Field(si, 1, "Site"))}','',$,#24,$,$,.ELEMENT.,$,$,0.0000000,$,#29);");
        Lines.Add("#24=IFCLOCALPLACEMENT($,#25);");
        Lines.Add("#25=IFCAXIS2PLACEMENT3D(#26,#27,#28);");
        Lines.Add("#26=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        Lines.Add("#27=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        Lines.Add("#28=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        Lines.Add("#29=IFCPOSTALADDRESS($,$,$,$,(''),$,'','','','');");
        string relGuid = NewGuid();
        Lines.Add($"#30=IFCRELAGGREGATES('{relGuid}',#7,$,$,#1,(#23));");
        _c1 = 30; // continue numbering locally
    }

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
        string elemLabel = Esc(label);
        string partGuid = PropOr(props, "Part GUID", "");
        string guidRef = string.IsNullOrEmpty(partGuid) ? "$" : $"'{Esc(partGuid)}'";
        var local = new List<string>();
        int rCs = Alloc(), rSb = Alloc(), rAm = Alloc();
        int mls = Alloc(), ml = Alloc(), mat = Alloc(), mdr = Alloc(), sr = Alloc();
        int si = Alloc(), psa = Alloc(), ss = Alloc(), ssr = Alloc(), rgb = Alloc();
        int spLp = Alloc(), spAx = Alloc(), spL = Alloc(), spCp = Alloc(), spDz = Alloc();
        int shl = Alloc(), repG = Alloc(), shpRep = Alloc(), brpFb = Alloc();
        int sty = Alloc(), stPsa = Alloc(), s1 = Alloc(), stM1 = Alloc(), pahM = Alloc();

        // [Ifc container] <- {Ifc element product proxy} -> [Ifc local placement {origin+zDir+xDir} + Ifc polyloop(vertice 1-2-3)]
        string g = NewGuid();
        local.Add($"#{rCs}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{rSb}),#23);");
        g = PartGuidOrNew(props);
        local.Add($"#{rSb}=IFCBUILDINGELEMENTPROXY('{g}',#7,'{elemLabel}','',$,#{spLp},#{repG},{guidRef},.ELEMENT.);");
        g = NewGuid();
        local.Add($"#{rAm}=IFCRELASSOCIATESMATERIAL('{g}',#7,$,$,(#{rSb}),#{mls});");
        local.Add($"#{mls}=IFCMATERIALLAYERSET((#{ml}),'ACAD2IFC Material Layer Set');");
        local.Add($"#{ml}=IFCMATERIALLAYER(#{mat},2.0440004,$);");
        local.Add($"#{mat}=IFCMATERIAL('{elemLabel}');");
        local.Add($"#{mdr}=IFCMATERIALDEFINITIONREPRESENTATION($,$,(#{sr}),#{mat});");
        local.Add($"#{sr}=IFCSTYLEDREPRESENTATION(#22,'Style','Material',(#{si}));");
        local.Add($"#{si}=IFCSTYLEDITEM($,(#{psa}),$);");
        local.Add($"#{psa}=IFCPRESENTATIONSTYLEASSIGNMENT((#{ss}));");
        local.Add($"#{ss}=IFCSURFACESTYLE('{elemLabel}',.BOTH.,(#{ssr}));");
        local.Add($"#{ssr}=IFCSURFACESTYLERENDERING(#{rgb},$,$,$,$,$,$,$,.NOTDEFINED.);");
        local.Add($"#{rgb}=IFCCOLOURRGB($,{Rgb(color.R)},{Rgb(color.G)},{Rgb(color.B)});");
        local.Add($"#{spLp}=IFCLOCALPLACEMENT(#24,#{spAx});");
        local.Add($"#{spAx}=IFCAXIS2PLACEMENT3D(#{spL},#{spCp},#{spDz});");
        local.Add($"#{spL}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{spCp}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{spDz}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{repG}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{shpRep}));");
        local.Add($"#{shpRep}=IFCSHAPEREPRESENTATION(#22,'Body','Brep',(#{brpFb}));");
        local.Add($"#{brpFb}=IFCFACETEDBREP(#{shl});");
        local.Add($"#{sty}=IFCSTYLEDITEM(#{brpFb},(#{stPsa}),$);");
        local.Add($"#{stPsa}=IFCPRESENTATIONSTYLEASSIGNMENT((#{s1}));");
        local.Add($"#{s1}=IFCSURFACESTYLE($,.BOTH.,(#{stM1}));");
        local.Add($"#{stM1}=IFCSURFACESTYLERENDERING(#{pahM},$,$,$,$,$,$,$,.NOTDEFINED.);");
        local.Add($"#{pahM}=IFCCOLOURRGB($,{Rgb(color.R)},{Rgb(color.G)},{Rgb(color.B)});");

        // All referenced triangles [triangle]-{vertice}
        var faceLines = new List<string>();
        var face = new List<string>();
        var realFaces = new List<ExportPoint[]>();
        foreach (var tri in faces)
        {
            if (tri.Length != 3 && tri.Length != 4) continue;
            int f = Alloc(), lpB = Alloc(), pL = Alloc();
            var pedge = new int[tri.Length];
            for (int k = 0; k < tri.Length; k++) pedge[k] = Alloc();

            face.Add($"#{f}");
            faceLines.Add($"#{f}=IFCFACE((#{lpB}));");
            faceLines.Add($"#{lpB}=IFCFACEOUTERBOUND(#{pL},.T.);");
            faceLines.Add($"#{pL}=IFCPOLYLOOP(({string.Join(",", pedge.Select(id => $"#{id}"))}));");
            for (int i = 0; i < tri.Length; i++)
                faceLines.Add($"#{pedge[i]}=IFCCARTESIANPOINT(({Pt(tri[i])}));");

            realFaces.Add(tri);
        }
        local.Add($"#{shl}=IFCCLOSEDSHELL(({string.Join(",", face)}));");

        // <- {Ifc property set}
        local.AddRange(faceLines);
        WriteProperties(local, props, propertyWhitelist, rSb, shpRep);
        Lines.AddRange(local);
        objWriter?.BeginEntity(label, props);
        objWriter?.WriteSolidFaces(color, realFaces);
    }

    /// <summary>Wireframe entity: polyline</summary>
    public void WriteWireframe(string label, IReadOnlyDictionary<string, string> props,
        IReadOnlyList<ExportPoint> points, HashSet<string>? propertyWhitelist)
    {
        if (points.Count < 2) return;
        string elemLabel = Esc(label);
        string partGuid = PropOr(props, "Part GUID", "");
        string guidRef = string.IsNullOrEmpty(partGuid) ? "$" : $"'{Esc(partGuid)}'";
        var local = new List<string>();
        int rCs = Alloc(), rSb = Alloc();
        int spLp = Alloc(), spAx = Alloc(), spL = Alloc(), spCp = Alloc(), spDz = Alloc();
        int repG = Alloc(), spR = Alloc(), pl = Alloc();
        var pts = new int[points.Count];
        for (int i = 0; i < points.Count; i++) pts[i] = Alloc();

        string g = NewGuid();
        local.Add($"#{rCs}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{rSb}),#23);");
        g = PartGuidOrNew(props);
        local.Add($"#{rSb}=IFCBUILDINGELEMENTPROXY('{g}',#7,'{elemLabel}','',$,#{spLp},#{repG},{guidRef},.ELEMENT.);");
        local.Add($"#{spLp}=IFCLOCALPLACEMENT(#24,#{spAx});");
        local.Add($"#{spAx}=IFCAXIS2PLACEMENT3D(#{spL},#{spCp},#{spDz});");
        local.Add($"#{spL}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{spCp}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{spDz}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{repG}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{spR}));");
        local.Add($"#{spR}=IFCSHAPEREPRESENTATION(#21,'Body','Curve3D',(#{pl}));");
        local.Add($"#{pl}=IFCPOLYLINE(({string.Join(",", pts.Select(id => $"#{id}"))}));");
        for (int i = 0; i < points.Count; i++)
            local.Add($"#{pts[i]}=IFCCARTESIANPOINT(({Pt(points[i])}));");

        WriteProperties(local, props, propertyWhitelist, rSb, spR);
        Lines.AddRange(local);
    }

    /// <summary>Multileader entity: annotation</summary>
    public void WriteAnnotation(string label, IReadOnlyDictionary<string, string> props,
        ExportPoint position, string text, HashSet<string>? propertyWhitelist)
    {
        string elemLabel = Esc(label);
        var local = new List<string>();
        int rCs = Alloc(), rSa = Alloc();
        int spLp = Alloc(), spAx = Alloc(), spL = Alloc(), spCp = Alloc(), spDz = Alloc();
        int repG = Alloc(), spR = Alloc(), pt = Alloc();

        string g = NewGuid();
        local.Add($"#{rCs}=IFCRELCONTAINEDINSPATIALSTRUCTURE('{g}',#7,$,$,(#{rSa}),#23);");
        g = PartGuidOrNew(props);
        local.Add($"#{rSa}=IFCANNOTATION('{g}',#7,'{elemLabel}','{Esc(text)}',$,#{spLp},#{repG});");
        local.Add($"#{spLp}=IFCLOCALPLACEMENT(#24,#{spAx});");
        local.Add($"#{spAx}=IFCAXIS2PLACEMENT3D(#{spL},#{spCp},#{spDz});");
        local.Add($"#{spL}=IFCCARTESIANPOINT((0.0000000,0.0000000,0.0000000));");
        local.Add($"#{spCp}=IFCDIRECTION((0.0000000,0.0000000,1.0000000));");
        local.Add($"#{spDz}=IFCDIRECTION((1.0000000,0.0000000,0.0000000));");
        local.Add($"#{repG}=IFCPRODUCTDEFINITIONSHAPE($,$,(#{spR}));");
        local.Add($"#{spR}=IFCSHAPEREPRESENTATION(#21,'Annotation','Point',(#{pt}));");
        local.Add($"#{pt}=IFCCARTESIANPOINT(({Pt(position)}));");

        WriteProperties(local, props, propertyWhitelist, rSa, spR);
        Lines.AddRange(local);
    }

    private int Alloc() => ++_c1;

    /// <summary>Writes a whitelist filtered property set and assigns it to the entity.</summary>
    private void WriteProperties(List<string> local, IReadOnlyDictionary<string, string> props,
        HashSet<string>? propertyWhitelist, int ownerId, int shapeRepId)
    {
        var keys = (propertyWhitelist != null
            ? props.Keys.Where(k => propertyWhitelist.Contains(k))
            : props.Keys).ToList();
        if (keys.Count == 0) return;

        int lay = Alloc(), rel = Alloc(), pset = Alloc();
        var vals = new int[keys.Count];
        for (int i = 0; i < keys.Count; i++) vals[i] = Alloc();

        local.Add($"#{lay}=IFCPRESENTATIONLAYERASSIGNMENT('ACAD2IFC',$,(#{shapeRepId}),$);");
        string g = NewGuid();
        local.Add($"#{rel}=IFCRELDEFINESBYPROPERTIES('{g}',#7,$,$,(#{ownerId}),#{pset});");
        g = NewGuid();
        local.Add($"#{pset}=IFCPROPERTYSET('{g}',#7,'Properties',$,({string.Join(",", vals.Select(v => $"#{v}"))}));");
        for (int i = 0; i < keys.Count; i++)
            local.Add($"#{vals[i]}=IFCPROPERTYSINGLEVALUE('{Esc(keys[i])}','',IFCLABEL('{Esc(props[keys[i]])}'),$);");
    }
}
