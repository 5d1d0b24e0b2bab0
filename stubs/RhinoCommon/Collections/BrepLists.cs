// Part of the stand-in for Rhino (RhinoCommon): the face, edge, loop and trim lists of a brep.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Collections {
    /// <summary>A read-only list over items kept elsewhere (the stand-in's base for Rhino's lists).</summary>
    public abstract class ReadOnlyItems<T> : IEnumerable<T> {
        readonly List<T> items;
        internal ReadOnlyItems(List<T> items) { this.items = items; }
        public int Count => items.Count;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepFaceList : ReadOnlyItems<BrepFace> { internal BrepFaceList(List<BrepFace> items) : base(items) { } }
    public partial class BrepEdgeList : ReadOnlyItems<BrepEdge> { internal BrepEdgeList(List<BrepEdge> items) : base(items) { } }
    public partial class BrepLoopList : ReadOnlyItems<BrepLoop> { internal BrepLoopList(List<BrepLoop> items) : base(items) { } }
    public partial class BrepTrimList : ReadOnlyItems<BrepTrim> { internal BrepTrimList(List<BrepTrim> items) : base(items) { } }
}
