using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace ACAD2IFC
{
    /// <summary>One row of the entity-type catalog.</summary>
    public sealed class EntityTypeInfo
    {
        public string DxfName;
        public int Count;
        /// <summary>False = the type exists in the drawing but is not exported in
        /// this version.</summary>
        public bool SupportedInThisVersion;
    }

    /// <summary>
    /// AutoCAD entity type catalog. Scans a selection and counts each DXF type name,
    /// exploding containers (blocks / xrefs) and counting their pieces too.
    /// Types the classifier leaves unsupported are reported as exist-but-unsupported.
    /// </summary>
    public static class EntityCatalog
    {
        /// <summary>
        /// Recursion cap for nested containers. Pieces below this depth are not counted at all, so
        /// deep block nesting gives lower totals.
        /// </summary>
        private const int MaxDepth = 8;

        /// <summary>Scan the given top-level object ids, recursing into containers.</summary>
        public static SortedDictionary<string, EntityTypeInfo> Scan(
            IEnumerable<ObjectId> ids, Transaction tr)
        {
            // Case-insensitive keys merge names that differ only in case into one row, and the
            // sorted map returns rows alphabetically.
            var result = new SortedDictionary<string, EntityTypeInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids)
            {
                if (id.IsNull) continue;
                ScanOne(id, tr, result, 0);
            }
            return result;
        }

        private static void ScanOne(ObjectId id, Transaction tr,
                                    SortedDictionary<string, EntityTypeInfo> result, int depth)
        {
            // Depths 0 through MaxDepth are scanned, which is nine levels including the top level.
            if (depth > MaxDepth) return;
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) return;

            var kind = EntityClassifier.Classify(ent);
            string dxf = EntityClassifier.DxfName(id);

            if (kind == EntityKind.Container)
            {
                // The container is counted as its own row before its pieces, and is always marked
                // supported.
                Add(result, dxf, true);
                using (var pieces = new DBObjectCollection())
                {
                    // If explode fails, the container stays counted but none of its pieces are.
                    try { ent.Explode(pieces); } catch { return; }
                    foreach (DBObject p in pieces)
                    {
                        var sub = p as Entity;
                        // Exploded pieces belong to no database, so each one is disposed here
                        // after use.
                        if (sub == null) { p.Dispose(); continue; }
                        // Exploded pieces have no ObjectId, so recursion goes to the Entity
                        // overload.
                        try { ScanOne(sub, result, depth + 1); } finally { sub.Dispose(); }
                    }
                }
                return;
            }
            Add(result, dxf, kind != EntityKind.UnsupportedInThisVersion);
        }

        /// <summary>Variant over already-open sub-entity instances (insert pieces,
        /// which have NO ObjectId — ObjectClass/transaction access would throw).</summary>
        private static void ScanOne(Entity ent, SortedDictionary<string, EntityTypeInfo> result, int depth)
        {
            if (depth > MaxDepth || ent == null) return;
            var kind = EntityClassifier.Classify(ent);
            var cls = ent.GetRXClass();
            // Same naming rule as EntityClassifier.NameOf: the DXF name, else the class name, else
            // "?".
            string dxf = cls == null ? "?" : (string.IsNullOrEmpty(cls.DxfName) ? cls.Name : cls.DxfName);
            if (kind == EntityKind.Container)
            {
                Add(result, dxf, true);
                using (var pieces = new DBObjectCollection())
                {
                    try { ent.Explode(pieces); } catch { return; }
                    foreach (DBObject p in pieces)
                    {
                        var sub = p as Entity;
                        if (sub == null) { p.Dispose(); continue; }
                        try { ScanOne(sub, result, depth + 1); } finally { sub.Dispose(); }
                    }
                }
                return;
            }
            Add(result, dxf, kind != EntityKind.UnsupportedInThisVersion);
        }

        private static void Add(SortedDictionary<string, EntityTypeInfo> result, string name, bool supported)
        {
            EntityTypeInfo t;
            if (!result.TryGetValue(name, out t))
            {
                // The supported flag comes from the first occurrence of a name. Later adds only
                // raise the count.
                t = new EntityTypeInfo { DxfName = name, SupportedInThisVersion = supported };
                result[name] = t;
            }
            // A new row starts at 0, so its first add makes the count 1.
            t.Count++;
        }
    }
}
