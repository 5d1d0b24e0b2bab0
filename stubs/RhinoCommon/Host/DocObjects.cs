// Part of the stand-in for Rhino (RhinoCommon): document objects, attributes, layers and the document's tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects {
    /// <summary>Object kinds (Rhino's bit values); used as a filter too.</summary>
    [Flags]
    public enum ObjectType : uint { None = 0, Curve = 4, Surface = 8, Brep = 0x10 }

    /// <summary>A document object: geometry plus attributes, known by its id.</summary>
    public partial class RhinoObject {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) {
            Id = id; Geometry = geometry; Attributes = attributes;
        }

        public Guid Id { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectType ObjectType => Geometry is Brep ? ObjectType.Brep : Geometry is Curve ? ObjectType.Curve : ObjectType.None;
        public bool IsHidden { get; internal set; }
    }

    /// <summary>Layer, name, user strings and group membership of an object.</summary>
    public partial class ObjectAttributes {
        NameValueCollection userStrings = new NameValueCollection();
        List<int> groups = new List<int>();

        public int LayerIndex { get; set; }
        public string Name { get; set; }

        /// <summary>The value stored under key, or null when absent.</summary>
        public string GetUserString(string key) => key == null ? null : userStrings[key];

        /// <summary>Stores value under key; a null value removes the key.</summary>
        public bool SetUserString(string key, string value) {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }

        /// <summary>A copy of every key and value, in the order they were first set.</summary>
        public NameValueCollection GetUserStrings() => new NameValueCollection(userStrings);

        /// <summary>The indices of the groups the object belongs to, or null when none.</summary>
        public int[] GetGroupList() => groups.Count == 0 ? null : groups.ToArray();

        internal void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !groups.Contains(groupIndex)) groups.Add(groupIndex); }

        public ObjectAttributes Duplicate() {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.userStrings = new NameValueCollection(userStrings);
            copy.groups = new List<int>(groups);
            return copy;
        }
    }

    /// <summary>A layer; its place in the tree is given by ParentLayerId.</summary>
    public partial class Layer {
        internal Tables.LayerTable Table;

        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public Guid Id { get; internal set; }
        /// <summary>The position in the document's layer table; -1 until added.</summary>
        public int Index { get; internal set; } = -1;

        /// <summary>The names from the root down to this layer, joined with "::".</summary>
        public string FullPath {
            get {
                Layer parent = Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        /// <summary>The layers whose parent is this one, or null when there are none.</summary>
        public Layer[] GetChildren() {
            Layer[] children = Table?.Where(l => l.ParentLayerId == Id && Id != Guid.Empty).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }
    }

    /// <summary>A picked object, and the face picked on it when a sub-object was picked.</summary>
    public partial class ObjRef {
        readonly RhinoObject obj;
        readonly int faceIndex;

        internal ObjRef(RhinoObject obj, int faceIndex) { this.obj = obj; this.faceIndex = faceIndex; }

        public Guid ObjectId => obj.Id;
        public Brep Brep() => obj.Geometry as Brep;
        public BrepFace Face() {
            Brep b = Brep();
            return b == null || faceIndex < 0 || faceIndex >= b.Faces.Count ? null : b.Faces[faceIndex];
        }
    }
}

namespace Rhino.DocObjects.Tables {
    /// <summary>The document's objects, in the order they were added.</summary>
    public partial class ObjectTable : IEnumerable<RhinoObject> {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        /// <summary>Adds a copy of the curve; an invalid layer index means the Default layer.</summary>
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => curve == null ? Guid.Empty : Add(curve.DuplicateCurve(), attributes);

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null ? Guid.Empty : Add(brep.DuplicateBrep(), attributes);

        Guid Add(GeometryBase geometry, ObjectAttributes attributes) {
            ObjectAttributes attrs = attributes?.Duplicate() ?? new ObjectAttributes();
            if (attrs.LayerIndex < 0 || attrs.LayerIndex >= doc.Layers.Count) attrs.LayerIndex = 0;
            var obj = new RhinoObject(Guid.NewGuid(), geometry, attrs);
            objects.Add(obj);
            return obj.Id;
        }

        /// <summary>Gives the object a copy of the attributes.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) {
            if (obj == null || newAttributes == null || !objects.Contains(obj)) return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        /// <summary>Transforms a copy of the object's geometry. deleteOriginal: the object takes the result and keeps
        /// its id; otherwise the result is added as a new object. The id of the result, Guid.Empty on failure.</summary>
        public Guid Transform(Guid objectId, Rhino.Geometry.Transform xform, bool deleteOriginal) {
            RhinoObject obj = FindId(objectId);
            GeometryBase copy = obj?.Geometry is Curve c ? c.DuplicateCurve() : obj?.Geometry is Brep b ? b.DuplicateBrep() : null;
            if (copy == null || !copy.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(copy, obj.Attributes);
            obj.Geometry = copy;
            return obj.Id;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, true);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, false);

        bool SetHidden(Guid id, bool hidden) {
            RhinoObject obj = FindId(id);
            if (obj == null) return false;
            obj.IsHidden = hidden;
            return true;
        }

        /// <summary>The objects on the layer (not its sublayers); empty when none.</summary>
        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's layers; full paths are unique (compared ignoring case, as Rhino does).</summary>
    public partial class LayerTable : IEnumerable<Layer> {
        readonly List<Layer> layers = new List<Layer>();

        internal LayerTable() { }

        internal int Count => layers.Count;
        public Layer this[int index] => layers[index];

        public int FindByFullPath(string layerPath, int notFoundReturnValue) {
            Layer found = layers.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return found == null ? notFoundReturnValue : found.Index;
        }

        internal Layer FindId(Guid id) => id == Guid.Empty ? null : layers.FirstOrDefault(l => l.Id == id);

        /// <summary>Adds a copy of the layer and returns its index; -1 for an empty name, an unknown parent or a full path
        /// already in the table.</summary>
        public int Add(Layer layer) {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || layer.Name.Contains("::")) return -1;
            Layer parent = FindId(layer.ParentLayerId);
            if (layer.ParentLayerId != Guid.Empty && parent == null) return -1;
            string path = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
            if (FindByFullPath(path, -1) >= 0) return -1;
            Guid id = layer.Id == Guid.Empty || FindId(layer.Id) != null ? Guid.NewGuid() : layer.Id;
            var copy = new Layer { Name = layer.Name, ParentLayerId = layer.ParentLayerId, Color = layer.Color, Id = id, Index = layers.Count, Table = this };
            layers.Add(copy);
            return copy.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Groups are indices; membership is kept in each object's attributes.</summary>
    public partial class GroupTable {
        readonly RhinoDoc doc;
        internal GroupTable(RhinoDoc doc) { this.doc = doc; }

        int Count { get; set; }

        /// <summary>Adds an empty group and returns its index.</summary>
        public int Add() => Count++;

        public bool AddToGroup(int groupIndex, Guid objectId) {
            RhinoObject obj = doc.Objects.FindId(objectId);
            if (obj == null || groupIndex < 0 || groupIndex >= Count) return false;
            obj.Attributes.AddToGroup(groupIndex);
            return true;
        }
    }

    /// <summary>No views here: nothing is drawn.</summary>
    public partial class ViewTable {
        internal ViewTable() { }
        public void Redraw() { }
    }
}
