// Part of the stand-in for Rhino (RhinoCommon): the face, edge, loop and trim lists of a brep.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Collections {
    public partial class BrepFaceList : IEnumerable<BrepFace> {
        readonly List<BrepFace> items;
        internal BrepFaceList(List<BrepFace> items) { this.items = items; }
        public int Count => items.Count;
        public BrepFace this[int index] => items[index];
        public IEnumerator<BrepFace> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepEdgeList : IEnumerable<BrepEdge> {
        readonly List<BrepEdge> items;
        internal BrepEdgeList(List<BrepEdge> items) { this.items = items; }
        public int Count => items.Count;
        public BrepEdge this[int index] => items[index];
        public IEnumerator<BrepEdge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepLoopList : IEnumerable<BrepLoop> {
        readonly List<BrepLoop> items;
        internal BrepLoopList(List<BrepLoop> items) { this.items = items; }
        public int Count => items.Count;
        public BrepLoop this[int index] => items[index];
        public IEnumerator<BrepLoop> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepTrimList : IEnumerable<BrepTrim> {
        readonly List<BrepTrim> items;
        internal BrepTrimList(List<BrepTrim> items) { this.items = items; }
        public int Count => items.Count;
        public BrepTrim this[int index] => items[index];
        public IEnumerator<BrepTrim> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
