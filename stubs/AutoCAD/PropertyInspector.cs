// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Internal.PropertyInspector): see README.md.
// It is not AutoCAD: an entity's properties are its layer, its colour and the named properties
// that the drawing gives it, in one category.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal.PropertyInspector
{
    public static class ObjectPropertyManagerPropertyUtility
    {
        /// <summary>The object's interface pointer: here, its handle (zero for none).</summary>
        public static IntPtr GetIUnknownFromObjectId(ObjectId id) =>
            id.IsNull ? IntPtr.Zero : new IntPtr(id.Object.HandleValue);
    }

    public static class ObjectPropertyManagerProperties
    {
        public static CollectionVector GetProperties(ObjectId id, bool isIUnknown, bool bIsDisplayOnly)
        {
            var entity = (Entity)id.Object;
            var names = new[] { "Layer", "Color" }.Concat(entity.Properties.Keys);
            return new CollectionVector(new object[]
            {
                new CategoryCollectable(
                    new CollectionVector(names.Select(n => (object)new PropertyCollectable(n, entity)).ToList()))
            });
        }
    }

    public sealed class CollectionVector : IDisposable
    {
        private readonly IList<object> _items;
        internal CollectionVector(IList<object> items) { _items = items; }
        public int Count() => _items.Count;
        public object Item(int index) => _items[index];
        public void Dispose() { }
    }

    public sealed class CategoryCollectable : IDisposable
    {
        internal CategoryCollectable(CollectionVector properties) { Properties = properties; }
        public CollectionVector Properties { get; }
        public void Dispose() { }
    }

    public sealed class PropertyCollectable : IDisposable
    {
        private readonly Entity _entity;
        internal PropertyCollectable(string name, Entity entity) { Name = name; _entity = entity; }
        public string Name { get; }

        /// <summary>Reads the property of the object behind <paramref name="pUnk"/>.</summary>
        public bool GetValue(IntPtr pUnk, ref object value)
        {
            if (pUnk.ToInt64() != _entity.HandleValue) return false;
            if (Name == "Layer") value = _entity.Layer;
            else if (Name == "Color") value = _entity.Color.ToString();
            else if (_entity.Properties.TryGetValue(Name, out var v)) value = v;
            else return false;
            return true;
        }

        public void Dispose() { }
    }
}
