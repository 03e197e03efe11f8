/*
 * Converts a selection from an AutoCAD database into an IFC text file, an OBJ/MTL pair and an
 * .ifczip archive of the IFC file. RunExport temporarily raises FACETRES, opens one transaction
 * and passes each top-level id through ProcessTopLevel into the recursive ProcessEntity.
 * ProcessEntity applies the type filter, reads palette properties, classifies the entity and
 * routes it to the solid, wireframe or annotation writer, or explodes it and recurses. Every path
 * increments exactly one counter in the shared ExportResult: an Exported* counter together with
 * ExportedEntities on success, or SkippedEntities otherwise. The writers are filled in memory, and
 * the files are only written after the whole walk finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ACAD2IFC.Export;

namespace ACAD2IFC
{
    /// <summary>
    /// Tallies for one export run; ExportedEntities is the sum of the three per-kind counters, and
    /// the entity cap in RunExport is checked against it.
    /// </summary>
    public sealed class ExportResult
    {
        public int ExportedEntities;
        public int ExportedSolids;
        public int ExportedWireframes;
        public int ExportedAnnotations;
        public int SkippedEntities;
    }

    /// <summary>
    /// Export pipeline: walks the selection (exploding containers), tessellates
    /// solids, samples curves, places annotations, and writes the IFC file, the
    /// OBJ/MTL pair and an .ifczip copy.
    /// </summary>
    public static class ExportEngine
    {
        /// <summary>
        /// Deepest container nesting followed: pieces at depth 9 and below are counted as skipped
        /// instead of being exploded further.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>Curve sampling density (whole curve, endpoints included).</summary>
        private const int WireframeSamples = 48;

        // Exports every selected entity, reporting progress per top-level id.
        public static ExportResult RunExport(
            Database db, Editor ed, ICollection<ObjectId> ids,
            MeshSettings meshSettings, EntityTypeSettings typeSettings,
            List<string> ifcProps, HashSet<string> propertyWhitelist,
            string ifcPath, string objPath, string mtlPath, int? maxEntities,
            Action<int, int> onProgress = null)
        {
            // Shared by every recursive call, so the counts include pieces of exploded containers
            // as well as top-level ids.
            var result = new ExportResult();

            // Tessellation fidelity: a coarse FACETRES shows round shapes as
            // polygons. The previous value is restored afterwards.
            double? prevFacetres = null;
            // A value of zero or below leaves FACETRES untouched and prevFacetres null, so the
            // finally block restores nothing.
            if (meshSettings.ExplodeFacetRes > 0)
            {
                // If either the read or the write throws, the drawing value is unchanged, so
                // prevFacetres is cleared to stop a pointless restore.
                try
                {
                    prevFacetres = db.Facetres;
                    db.Facetres = meshSettings.ExplodeFacetRes;
                }
                catch { prevFacetres = null; }
            }

            try
            {
            // Scale from drawing units to meters; the IFC header and the OBJ writer both receive
            // it, so the two outputs use the same scale.
            double metersPerUnit = Units.MetersPerUnit(db.Insunits);

            var writer = new IfcWriter();
            writer.WriteHeader(ifcProps, metersPerUnit);
            // Only the MTL file name is passed, so the OBJ refers to its material file by a
            // relative name.
            var objWriter = new ObjWriter(Path.GetFileName(mtlPath), metersPerUnit);

            var progress = new ProgressMeter();
            progress.Start("ACAD2IFC: exporting entities to IFC...");
            progress.SetLimit(ids.Count);

            // A single transaction covers the whole walk; the top-level entities are only opened
            // for read, and the exploded pieces live outside the database, so they are disposed by
            // hand.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                int i = 0;
                foreach (var id in ids)
                {
                    i++;
                    // The cap is only checked between top-level ids, so a container that explodes
                    // into many pieces can exceed it; for example, with a cap of 10 and 9
                    // exported, one block yielding 5 solids ends at 14, and every later id just
                    // adds to SkippedEntities without being opened.
                    if (maxEntities.HasValue && result.ExportedEntities >= maxEntities.Value) result.SkippedEntities++;
                    else if (!id.IsNull)
                        ProcessTopLevel(id, tr, writer, objWriter, meshSettings, typeSettings, propertyWhitelist, result);
                    progress.MeterProgress();
                    onProgress?.Invoke(i, ids.Count);
                    // Pumps the Windows message queue so the progress meter and any onProgress
                    // display can repaint during a long export.
                    System.Windows.Forms.Application.DoEvents();
                }
                tr.Commit();
            }
            progress.Stop();

            writer.WriteFooter();
            // The IFC file has to exist on disk before the archive below is built from it.
            File.WriteAllLines(ifcPath, writer.Lines);
            File.WriteAllLines(objPath, objWriter.ObjLines);
            File.WriteAllLines(mtlPath, objWriter.MtlLines);

            string zipPath = Path.ChangeExtension(ifcPath, ".ifczip");
            // ZipFile.Open in Create mode throws if the file already exists, so an archive left
            // from an earlier run is deleted first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(ifcPath, Path.GetFileName(ifcPath));
            }
            return result;
            }
            finally
            {
                // Runs even when the export throws, so the drawing keeps its original FACETRES.
                if (prevFacetres != null)
                {
                    try { db.Facetres = prevFacetres.Value; } catch { }
                }
            }
        }

        /// <summary>Opens a top-level selection and hands it to the entity walk.</summary>
        private static void ProcessTopLevel(ObjectId id, Transaction tr, IfcWriter writer, ObjWriter objWriter,
            MeshSettings meshSettings, EntityTypeSettings typeSettings,
            HashSet<string> propertyWhitelist, ExportResult result)
        {
            // An id that opens as something other than an Entity is counted as skipped without
            // being walked.
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) { result.SkippedEntities++; return; }
            ProcessEntity(ent, false, tr, writer, objWriter, meshSettings, typeSettings, propertyWhitelist, result, 0);
        }

        /// <summary>
        /// Recursive sub-entity walk. Sub-entities of inserts have NO ObjectId,
        /// so typed paths (solid/wireframe/annotation) work over already-open
        /// instances; containers explode recursively.
        /// </summary>
        private static void ProcessEntity(Entity ent, bool transient, Transaction tr, IfcWriter writer, ObjWriter objWriter,
            MeshSettings meshSettings, EntityTypeSettings typeSettings,
            HashSet<string> propertyWhitelist, ExportResult result, int depth)
        {
            // Depth 0 is the top-level entity; each explode adds one level.
            if (depth > MaxDepth) { result.SkippedEntities++; return; }

            // Type catalog filter first: never spend time exploding/tessellating
            // what the user did not allow.
            string dxf = transient ? EntityClassifier.DxfName(ent)
                                   : EntityClassifier.DxfName(ent.ObjectId);
            // A null settings object exports every type. The filter is checked by DXF name before
            // classification, so disallowed containers are never exploded and their pieces are
            // neither seen nor counted.
            if (typeSettings != null && !typeSettings.Allows(dxf))
            { result.SkippedEntities++; return; }

            // Anything that is not unsupported, solid, wireframe or annotation is classified as
            // Container and lands in the default branch below.
            var kind = EntityClassifier.Classify(ent);

            // Entity-level properties. Transients (insert exploded pieces) have
            // no ObjectId and therefore none.
            var entProps = ReadEntityProperties(transient ? ObjectId.Null : ent.ObjectId);
            // IFC item Name: the 'Part Name' property, else the DXF name for
            // transients or the handle for database entities.
            string label = PropOr(entProps, "Part Name",
                           transient ? dxf : ent.Handle.ToString());

            // Properties and label are already read at this point, but an unsupported entity such
            // as a hatch or dimension is simply counted as skipped.
            if (kind == EntityKind.UnsupportedInThisVersion)
            { result.SkippedEntities++; return; }

            switch (kind)
            {
                case EntityKind.Solid:
                    if (WriteSolidEntity(ent, label, entProps, meshSettings, propertyWhitelist, writer, objWriter))
                    {
                        result.ExportedSolids++;
                        result.ExportedEntities++;
                    }
                    else
                        result.SkippedEntities++;
                    break;

                case EntityKind.Wireframe:
                    // The cast holds because every type accepted as wireframe (line, arc, circle,
                    // ellipse, the polylines and spline) derives from Curve.
                    if (WriteWireframeEntity((Curve)ent, label, entProps, propertyWhitelist, writer))
                    {
                        result.ExportedWireframes++;
                        result.ExportedEntities++;
                    }
                    else
                        result.SkippedEntities++;
                    break;

                case EntityKind.Annotation:
                    if (WriteAnnotationEntity(ent, label, entProps, propertyWhitelist, writer))
                    {
                        result.ExportedAnnotations++;
                        result.ExportedEntities++;
                    }
                    else
                        result.SkippedEntities++;
                    break;

                // The container itself is never counted as exported; only its pieces are counted,
                // plus one skip when exploding throws or yields no entities.
                default: // Container: explode one level and recurse
                {
                    using (var pieces = new DBObjectCollection())
                    {
                        bool any = false;
                        // A failed explode adds one skip, and break leaves the switch, which
                        // disposes the empty collection.
                        try { ent.Explode(pieces); }
                        catch { result.SkippedEntities++; break; }
                        foreach (DBObject p in pieces)
                        {
                            var sub = p as Entity;
                            // Pieces that are not entities are disposed and not counted at all.
                            if (sub == null) { p.Dispose(); continue; }
                            try
                            {
                                any = true;
                                // Pieces are passed as transient: they have no ObjectId, so names
                                // come from their runtime class and they carry no palette
                                // properties.
                                ProcessEntity(sub, true, tr, writer, objWriter, meshSettings, typeSettings, propertyWhitelist, result, depth + 1);
                            }
                            finally
                            {
                                // Disposed even if the recursive call throws, since exploded
                                // pieces are not owned by the transaction.
                                sub.Dispose();
                            }
                        }
                        if (!any) result.SkippedEntities++;
                    }
                    break;
                }
            }
        }

        /// <summary>Solid -> B-rep -> mesh2d -> IFC faces (triangles/quads).
        /// Takes the already-open entity: sub-entities of inserts have no
        /// ObjectId, so it cannot be re-opened.</summary>
        private static bool WriteSolidEntity(Entity sol, string label, Dictionary<string, string> props,
            MeshSettings settings, HashSet<string> propertyWhitelist, IfcWriter writer, ObjWriter objWriter)
        {
            // If reading the color throws, the face set falls back to the default gray.
            ExportColor color;
            try
            {
                var c = sol.Color.ColorValue;
                color = new ExportColor(c.R, c.G, c.B);
            }
            catch { color = ExportColor.DefaultGray; }

            // The extents diagonal scales the mesh tolerances to the object's size; for extents
            // from (0,0,0) to (3,4,0), diag is 5, and a divisor of 50 gives a node spacing of 0.1.
            double diag;
            try
            {
                var ext = sol.GeometricExtents;
                diag = ext.MinPoint.GetVectorTo(ext.MaxPoint).Length;
            }
            catch { diag = 1.0; }
            // Zero or negative size, such as a degenerate extent, falls back to 1 so the divisions
            // below give usable positive tolerances.
            if (diag <= 0) diag = 1.0;

            var faces = new List<ExportPoint[]>();
            using (var brep = new Brep(sol))
            using (var control = new Mesh2dControl())
            {
                control.MaxNodeSpacing = diag / settings.MaxNodeSpacingDivisor;
                control.MaxSubdivisions = (uint)settings.MaxSubdivisions;
                control.DistanceTolerance = diag / settings.DistanceToleranceDivisor;
                control.AngleTolerance = settings.AngleTolerance;
                control.ElementShape = ParseElementShape(settings.ElementShape);
                using (var filter = new Mesh2dFilter())
                {
                    filter.Insert(brep, control);
                    using (var mesh = new Mesh2d(filter))
                    {
                        // Each node and element is disposed as soon as its points are copied,
                        // which keeps native mesh objects from piling up on large solids.
                        foreach (Element2d element in mesh.Element2ds)
                        {
                            var nodePoints = new Point3dCollection();
                            foreach (Node node in element.Nodes)
                            {
                                nodePoints.Add(node.Point);
                                node.Dispose();
                            }
                            element.Dispose();
                            // Only triangles and quads are kept; an element with any other node
                            // count is dropped without notice.
                            if (nodePoints.Count == 3 || nodePoints.Count == 4)
                            {
                                var face = new ExportPoint[nodePoints.Count];
                                for (int k = 0; k < nodePoints.Count; k++)
                                    face[k] = ToExportPoint(nodePoints[k]);
                                faces.Add(face);
                            }
                        }
                    }
                }
            }

            // A solid that meshes to nothing returns false, and the caller counts it as skipped.
            if (faces.Count == 0) return false;
            writer.WriteSolid(label, props, faces, color, propertyWhitelist, objWriter);
            return true;
        }

        private static bool WriteWireframeEntity(Curve curve, string label, Dictionary<string, string> props,
            HashSet<string> propertyWhitelist, IfcWriter writer)
        {
            var linePts = SampleCurve(curve);
            // A curve whose sampling failed completely yields no points and is reported as not
            // exported.
            if (linePts.Count < 2) return false;
            writer.WriteWireframe(label, props, linePts, propertyWhitelist);
            return true;
        }

        private static List<ExportPoint> SampleCurve(Curve curve)
        {
            var pts = new List<ExportPoint>();
            // A line is written as its two endpoints, since sampling a straight segment would only
            // add collinear points.
            var line = curve as Line;
            if (line != null)
            {
                pts.Add(ToExportPoint(line.StartPoint));
                pts.Add(ToExportPoint(line.EndPoint));
                return pts;
            }
            try
            {
                double p0 = curve.StartParam;
                double p1 = curve.EndParam;
                // NaN or a non-increasing parameter range cannot be stepped, so only the start and
                // end points are used.
                if (double.IsNaN(p0) || double.IsNaN(p1) || p0 >= p1)
                {
                    pts.Add(ToExportPoint(curve.StartPoint));
                    pts.Add(ToExportPoint(curve.EndPoint));
                    return pts;
                }
                // The loop includes both ends, giving WireframeSamples + 1 points: for a full
                // circle with parameters 0 to 2π, the step is 2π/48 and 49 points come out, with
                // the first and last at the same place.
                for (int i = 0; i <= WireframeSamples; i++)
                {
                    double param = p0 + (p1 - p0) * i / WireframeSamples;
                    pts.Add(ToExportPoint(curve.GetPointAtParameter(param)));
                }
            }
            catch
            {
                // Points gathered before the failure are dropped so that a partial sample is never
                // written; the endpoint pair is tried instead.
                pts.Clear();
                try
                {
                    pts.Add(ToExportPoint(curve.StartPoint));
                    pts.Add(ToExportPoint(curve.EndPoint));
                }
                catch { pts.Clear(); }
            }
            return pts;
        }

        // Typed annotation: DBText position+string, MText location+text,
        // DBPoint position.
        private static bool WriteAnnotationEntity(Entity ent, string label, Dictionary<string, string> props,
            HashSet<string> propertyWhitelist, IfcWriter writer)
        {
            ExportPoint pos;
            string text = null;
            var txt = ent as DBText;
            // DBText is anchored at Position and MText at Location; a DBPoint keeps text null and
            // exports the position only.
            if (txt != null) { pos = ToExportPoint(txt.Position); text = txt.TextString; }
            else
            {
                var mtxt = ent as MText;
                if (mtxt != null) { pos = ToExportPoint(mtxt.Location); text = mtxt.Text; }
                else
                {
                    var pt = ent as DBPoint;
                    if (pt != null) pos = ToExportPoint(pt.Position);
                    else return false;
                }
            }
            writer.WriteAnnotation(label, props, pos, text, propertyWhitelist);
            return true;
        }

        private static ExportPoint ToExportPoint(Point3d p) => new ExportPoint(p.X, p.Y, p.Z);

        private static Element2dShape ParseElementShape(string s)
        {
            // The match is exact and case-sensitive; any other string, including null, gives the
            // mesher's default shape.
            switch (s)
            {
                case "AllTriangles": return Element2dShape.AllTriangles;
                case "AllQuadrilaterals": return Element2dShape.AllQuadrilaterals;
                default: return Element2dShape.Default;
            }
        }

        // Property value with braces stripped, or the fallback when missing/blank.
        private static string PropOr(Dictionary<string, string> props, string key, string fallback)
        {
            string v;
            // A missing, null or whitespace-only value returns the fallback; otherwise all braces
            // are stripped, so {Bracket} becomes Bracket.
            if (props != null && props.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v))
                return v.Replace("{", "").Replace("}", "");
            return fallback;
        }

        // ------------------------------------------------------------------
        // Typed entity properties, read through the same property-inspector
        // API the Properties palette uses.
        // ------------------------------------------------------------------
        private static Dictionary<string, string> ReadEntityProperties(ObjectId id)
        {
            var result = new Dictionary<string, string>();
            // Transient pieces are passed as ObjectId.Null and always get an empty dictionary.
            if (id.IsNull) return result;
            var pUnk = Autodesk.AutoCAD.Internal.PropertyInspector.ObjectPropertyManagerPropertyUtility.GetIUnknownFromObjectId(id);
            if (pUnk == IntPtr.Zero) return result;

            using (var cats = Autodesk.AutoCAD.Internal.PropertyInspector.ObjectPropertyManagerProperties.GetProperties(id, false, false))
            {
                int numCats = cats.Count();
                for (int c = 0; c < numCats; c++)
                {
                    using (var cat = cats.Item(c) as Autodesk.AutoCAD.Internal.PropertyInspector.CategoryCollectable)
                    {
                        if (cat == null) continue;
                        var props = cat.Properties;
                        int numProps = props.Count();
                        for (int i = 0; i < numProps; i++)
                        {
                            using (var prop = props.Item(i) as Autodesk.AutoCAD.Internal.PropertyInspector.PropertyCollectable)
                            {
                                if (prop == null) continue;
                                object value = null;
                                if (!prop.GetValue(pUnk, ref value) || value == null) continue;
                                // When the same display name occurs in more than one category, the
                                // first category in palette order wins.
                                if (result.ContainsKey(prop.Name)) continue; // skip duplicate display names
                                string text = PropertyValueToText(value);
                                // Values that PropertyValueToText cannot turn into meaningful text
                                // are left out, not stored as empty strings.
                                if (text != null) result[prop.Name] = text;
                            }
                        }
                    }
                }
            }
            return result;
        }

        // Typed -> text. COM values are read late-bound (color name, or the
        // URLs of a hyperlink collection); values whose ToString() is only the
        // type name give null.
        private static string PropertyValueToText(object value)
        {
            if (value == null) return null;
            // Strings are returned as-is, including empty ones.
            if (value is string) return (string)value;
            if (Marshal.IsComObject(value))
            {
                // AutoCAD colors are COM-visible AcColor wrappers; never call
                // ToString() (prints a useless type name) — read late-bound.
                string colorName = ComGetString(value, "ColorName");
                // A non-empty ColorName identifies a color object; otherwise the value is tried as
                // an indexed collection.
                if (!string.IsNullOrEmpty(colorName)) return colorName;
                object count = ComGet(value, "Count");
                if (count is int)
                {
                    var urls = new List<string>();
                    // Each item's URL property is read; two items with URLs u1 and u2 give "u1;
                    // u2", and items without a URL are skipped.
                    for (int k = 0; k < (int)count; k++)
                    {
                        object item = ComGet(value, "Item", k);
                        string url = item == null ? null : ComGetString(item, "URL");
                        if (!string.IsNullOrEmpty(url)) urls.Add(url);
                    }
                    return urls.Count > 0 ? string.Join("; ", urls) : null;
                }
                // COM objects that are neither colors nor countable collections are dropped.
                return null;
            }
            string text = value.ToString();
            // Values whose ToString only repeats the full type name give null; a double such as
            // 2.5 gives its formatted text.
            return text == value.GetType().ToString() ? null : text;
        }

        private static object ComGet(object com, string member, params object[] args)
        {
            try
            {
                // With arguments, InvokeMethod is added so that a member such as Item can be
                // reached whether the COM object exposes it as an indexed property or as a method.
                var flags = args.Length == 0
                    ? System.Reflection.BindingFlags.GetProperty
                    : System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod;
                // Any failure, such as a member the object lacks, is swallowed and returns null,
                // so probing unknown COM values never breaks the export.
                return com.GetType().InvokeMember(member, flags, null, com, args);
            }
            catch { return null; }
        }

        private static string ComGetString(object com, string member)
        {
            // Non-string results, including nulls from failed lookups, become null.
            return ComGet(com, member) as string;
        }
    }
}
