// Part of the stand-in for Rhino (RhinoCommon): planar breps, their faces, loops, trims and shared edges.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry {
    public enum BrepLoopType { Outer = 1, Inner = 2 }
    public enum PointFaceRelation { NotOnFace = 0, Interior = 1, Boundary = 2 }

    // A set of planar faces. Each face keeps its plane and its rings of 3D points (outer first, counter-clockwise
    // about the face normal, then the holes, clockwise). Edges, loops and trims are rebuilt from the rings: vertices
    // within the brep's tolerance are one vertex, a vertex lying on another ring's segment splits that segment,
    // and segments with the same two vertices are one edge, shared by the faces that use it.
    public partial class Brep : GeometryBase {
        internal List<BrepFace> faces = new List<BrepFace>();
        internal readonly List<BrepEdge> edges = new List<BrepEdge>();
        internal double tol = 0.001;

        /// <summary>
        /// A list taken before Transform or another rebuild keeps the old faces here, because the
        /// rebuild replaces the list. Rhino's lists follow the brep.
        /// </summary>
        public BrepFaceList Faces => new BrepFaceList(faces);
        public BrepEdgeList Edges => new BrepEdgeList(edges);
        // Closed: every edge is used by exactly two trims.
        public bool IsSolid => faces.Count > 0 && edges.Count > 0 && edges.All(e => e.trims.Count == 2);

        /// <summary>
        /// The copy goes through Rebuild, so vertices within tolerance merge and faces with fewer
        /// than three distinct vertices drop out. Rhino copies the brep as it is.
        /// </summary>
        public Brep DuplicateBrep() => Make(faces.Select(f => f.Copy()), tol);
        internal static Brep Make(IEnumerable<BrepFace> faces, double tolerance) {
            var b = new Brep { tol = tolerance }; b.faces.AddRange(faces); b.Rebuild(); return b;
        }

        /// <summary>
        /// This always returns true here, and the rebuild afterwards can renumber faces and edges.
        /// Rhino keeps the topology and its indices.
        /// </summary>
        public override bool Transform(Transform xform) {
            foreach (var f in faces) {
                foreach (var r in f.rings) for (int i = 0; i < r.Count; i++) r[i] = xform * r[i];
                f.plane.Origin = xform * f.plane.Origin;
                f.Refit(xform * f.plane.XAxis);
            }
            Rebuild(); return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) {
            var bb = BoundingBox.Empty;
            foreach (var f in faces) foreach (var p in f.rings[0]) bb.Union(p);
            return bb;
        }

        public Point3d ClosestPoint(Point3d testPoint) {
            var best = Point3d.Origin; double bd = double.PositiveInfinity;
            foreach (var f in faces) { var q = f.ClosestPointOnFace(testPoint); double d = q.DistanceTo(testPoint); if (d < bd) { bd = d; best = q; } }
            return best;
        }

        // Ray parity against the faces (closed breps only); a point within tolerance of a face counts as inside
        // unless strictlyIn.
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) {
            if (!IsSolid) return false;
            if (ClosestPoint(point).DistanceTo(point) <= tolerance) return !strictlyIn;
            var dirs = new[] { new Vector3d(0.5773, 0.5817, 0.5731), new Vector3d(-0.3123, 0.8471, 0.4299), new Vector3d(0.7071, -0.1409, -0.6928) };
            int votes = 0;
            foreach (var dir in dirs) {
                int hits = 0; bool clean = true;
                foreach (var f in faces) {
                    var n = f.plane.ZAxis; double dn = n * dir;
                    if (Math.Abs(dn) < 1e-12) continue;
                    double t = ((f.plane.Origin - point) * n) / dn;
                    if (t <= 0) continue;
                    int c = f.Classify(point + t * dir, 1e-7);
                    if (c == 0) { clean = false; break; }
                    if (c > 0) hits++;
                }
                if (clean) return hits % 2 == 1;
                if (hits % 2 == 1) votes++;
            }
            return votes >= 2;
        }

        // Connected sets of faces (through shared edges), one brep each.
        internal Brep[] Components() {
            var comp = ComponentIds(out int count);
            return Enumerable.Range(0, count).Select(c => Make(faces.Where((f, i) => comp[i] == c).Select(f => f.Copy()), tol)).ToArray();
        }
        internal int[] ComponentIds(out int count, int[] initial = null) {
            var parent = initial ?? Enumerable.Range(0, faces.Count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            foreach (var e in edges) { var fs = e.AdjacentFaces(); for (int k = 1; k < fs.Length; k++) parent[Find(fs[k])] = Find(fs[0]); }
            var ids = new Dictionary<int, int>(); var comp = new int[faces.Count];
            for (int i = 0; i < faces.Count; i++) { int r = Find(i); if (!ids.TryGetValue(r, out int c)) ids[r] = c = ids.Count; comp[i] = c; }
            count = ids.Count; return comp;
        }

        // Makes neighbouring faces run their shared edges in opposite directions (the lowest face of each connected
        // set keeps its side), then turns closed sets so that their normals point outwards.
        internal void OrientFaces() {
            var flip = new bool?[faces.Count];
            for (int s = 0; s < faces.Count; s++) {
                if (flip[s] != null) continue;
                flip[s] = false; var q = new Queue<int>(); q.Enqueue(s);
                while (q.Count > 0) {
                    var f = faces[q.Dequeue()];
                    foreach (var t in f.loops.SelectMany(l => l.trims)) foreach (var o in t.Edge.trims) {
                        int g = o.Loop.Face.FaceIndex;
                        if (o == t || flip[g] != null) continue;
                        flip[g] = flip[f.FaceIndex] ^ (o.reversed == t.reversed); q.Enqueue(g);
                    }
                }
            }
            bool any = false;
            for (int i = 0; i < faces.Count; i++) if (flip[i] == true) { faces[i].Flip(); any = true; }
            if (any) Rebuild();
            var comp = ComponentIds(out int count);
            for (int c = 0; c < count; c++) {
                var set = Enumerable.Range(0, faces.Count).Where(i => comp[i] == c).ToList();
                bool closed = set.SelectMany(i => faces[i].loops).SelectMany(l => l.trims).All(t => t.Edge.trims.Count == 2);
                if (!closed) continue;
                double vol = set.Sum(i => faces[i].Area() * (faces[i].plane.ZAxis * (Vector3d)faces[i].plane.Origin));
                if (vol < 0) { foreach (int i in set) faces[i].Flip(); any = true; }
            }
            if (any) Rebuild();
        }

        // Rebuilds the topology from the face rings (see the class comment).
        internal void Rebuild() {
            var verts = new List<Point3d>();
            int Id(Point3d p) {
                for (int i = 0; i < verts.Count; i++) if (verts[i].DistanceTo(p) <= tol) return i;
                verts.Add(p); return verts.Count - 1;
            }
            var idFaces = faces.Select(f => f.rings.Select(r => r.Select(Id).ToList()).ToList()).ToList();
            var keep = new List<BrepFace>(); var keepIds = new List<List<List<int>>>();
            for (int fi = 0; fi < faces.Count; fi++) {
                var f = faces[fi]; var rings = new List<List<int>>();
                foreach (var ring in idFaces[fi]) {
                    var ids = Dedup(ring); var split = new List<int>();
                    for (int i = 0; i < ids.Count; i++) {
                        int a = ids[i], b = ids[(i + 1) % ids.Count]; split.Add(a);
                        Point3d A = verts[a]; var d = verts[b] - A; double l2 = d * d;
                        if (l2 <= 0) continue;
                        var ins = new List<(double t, int id)>();
                        for (int k = 0; k < verts.Count; k++) {
                            if (k == a || k == b) continue;
                            double t = ((verts[k] - A) * d) / l2;
                            if (t > 1e-9 && t < 1 - 1e-9 && (A + t * d).DistanceTo(verts[k]) <= tol) ins.Add((t, k));
                        }
                        split.AddRange(ins.OrderBy(x => x.t).Select(x => x.id));
                    }
                    ids = Dedup(split);
                    if (ids.Count >= 3) rings.Add(ids);
                    else if (rings.Count == 0) break;
                }
                if (rings.Count == 0) continue;
                f.rings = rings.Select(r => r.Select(k => verts[k]).ToList()).ToList(); keep.Add(f); keepIds.Add(rings);
            }
            faces = keep; edges.Clear();
            var map = new Dictionary<long, BrepEdge>();
            for (int fi = 0; fi < faces.Count; fi++) {
                var f = faces[fi]; f.Brep = this; f.FaceIndex = fi; f.loops.Clear();
                for (int ri = 0; ri < f.rings.Count; ri++) {
                    var loop = new BrepLoop { Face = f, LoopType = ri == 0 ? BrepLoopType.Outer : BrepLoopType.Inner };
                    var ids = keepIds[fi][ri];
                    for (int i = 0; i < ids.Count; i++) {
                        int a = ids[i], b = ids[(i + 1) % ids.Count];
                        long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                        if (!map.TryGetValue(key, out var e)) {
                            map[key] = e = new BrepEdge(verts[a], verts[b]) { EdgeIndex = edges.Count, start = a };
                            edges.Add(e);
                        }
                        var t = new BrepTrim { Loop = loop, Edge = e, reversed = e.start != a };
                        e.trims.Add(t); loop.trims.Add(t);
                    }
                    f.loops.Add(loop);
                }
            }
        }

        // Signed distance of p from the plane.
        internal static double PlaneDist(Plane plane, Point3d p) => (p - plane.Origin) * plane.ZAxis;

        static List<int> Dedup(List<int> ids) {
            var r = new List<int>();
            foreach (int i in ids) if (r.Count == 0 || r[r.Count - 1] != i) r.Add(i);
            while (r.Count > 1 && r[0] == r[r.Count - 1]) r.RemoveAt(r.Count - 1);
            return r;
        }
    }

    public partial class BrepFace {
        internal Plane plane;                  // X, Y in the face; ZAxis is the face normal
        internal List<List<Point3d>> rings;    // outer (ccw about the normal), then holes (cw); no closing repeat
        internal readonly List<BrepLoop> loops = new List<BrepLoop>();

        internal BrepFace(Plane plane, List<List<Point3d>> rings) { this.plane = plane; this.rings = rings; }
        internal BrepFace Copy() => new BrepFace(plane, rings.Select(r => new List<Point3d>(r)).ToList());

        // Face from 3D rings: the normal follows the outer ring's winding, the X axis its longest segment (or xHint),
        // the points are projected onto the plane and the holes turned clockwise.
        internal static BrepFace FromRings(List<Point3d> outer, IEnumerable<List<Point3d>> holes, Vector3d? xHint = null) {
            var f = new BrepFace(Plane.WorldXY, new List<List<Point3d>> { outer });
            f.plane.Origin = new Point3d(outer.Average(p => p.X), outer.Average(p => p.Y), outer.Average(p => p.Z));
            f.Refit(xHint ?? LongestSegment(outer));
            foreach (var h in holes) f.rings.Add(h);
            for (int i = 0; i < f.rings.Count; i++) {
                var r = f.rings[i].Select(p => f.plane.ClosestPoint(p)).ToList();
                if (i > 0 && Clipping.NewellNormal(r) * f.plane.ZAxis > 0) r.Reverse();
                f.rings[i] = r;
            }
            return f;
        }

        static Vector3d LongestSegment(List<Point3d> ring) {
            var best = Vector3d.Zero;
            for (int i = 0; i < ring.Count; i++) { var d = ring[(i + 1) % ring.Count] - ring[i]; if (d.Length > best.Length) best = d; }
            return best;
        }

        // Normal from the outer ring's winding (kept when degenerate), X axis as close to xHint as the plane allows.
        internal void Refit(Vector3d xHint) {
            var n = Clipping.NewellNormal(rings[0]);
            if (!n.Unitize()) n = plane.ZAxis;
            var x = xHint - (xHint * n) * n;
            if (!x.Unitize()) { x = LongestSegment(rings[0]); x = x - (x * n) * n; if (!x.Unitize()) x = new Plane(plane.Origin, n).XAxis; }
            plane = new Plane(plane.Origin, x, Vector3d.CrossProduct(n, x));
        }

        internal void Flip() { plane = new Plane(plane.Origin, plane.YAxis, plane.XAxis); foreach (var r in rings) r.Reverse(); }

        internal Brep Brep;
        public int FaceIndex { get; internal set; }
        public BrepLoopList Loops => new BrepLoopList(loops);
        public BrepLoop OuterLoop => loops.Count > 0 ? loops[0] : null;
        /// <summary>
        /// This is always false here, because Flip turns the plane itself. In Rhino a face can be
        /// reversed against its surface.
        /// </summary>
        public bool OrientationIsReversed => false;
        public int[] AdjacentEdges() => loops.SelectMany(l => l.trims).Select(t => t.Edge.EdgeIndex).Distinct().ToArray();
        /// <summary>
        /// duplicateMeshIfAvailable is ignored, because this stub keeps no meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshIfAvailable) => Brep.Make(new[] { Copy() }, Brep?.tol ?? 0.001);

        // The face's plane, false where a ring vertex is farther than tolerance from it.
        public bool TryGetPlane(out Plane plane, double tolerance) {
            plane = this.plane;
            return rings.All(r => r.All(p => Math.Abs(Brep.PlaneDist(this.plane, p)) <= tolerance));
        }

        public Interval Domain(int direction) {
            var vs = rings[0].Select(p => UV(p)).Select(q => direction == 0 ? q.x : q.y).ToList();
            return new Interval(vs.Min(), vs.Max());
        }
        public Point3d PointAt(double u, double v) => plane.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => plane.ZAxis;
        public bool ClosestPoint(Point3d testPoint, out double u, out double v) {
            var q = UV(testPoint); Interval du = Domain(0), dv = Domain(1);
            u = Math.Max(du.T0, Math.Min(du.T1, q.x)); v = Math.Max(dv.T0, Math.Min(dv.T1, q.y));
            return true;
        }
        public PointFaceRelation IsPointOnFace(double u, double v) {
            int c = Classify(plane.PointAt(u, v), Brep?.tol ?? 1e-6);
            return c > 0 ? PointFaceRelation.Interior : c == 0 ? PointFaceRelation.Boundary : PointFaceRelation.NotOnFace;
        }

        internal (double x, double y) UV(Point3d p) { var d = p - plane.Origin; return (d * plane.XAxis, d * plane.YAxis); }

        // Where a point (projected onto the plane) lies: 1 inside, 0 within tolerance of a ring, -1 outside or in a hole.
        internal int Classify(Point3d p, double tolerance) {
            var (x, y) = UV(p); int inside = 0;
            foreach (var r in rings) {
                bool odd = false;
                for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) {
                    var (ax, ay) = UV(r[j]); var (bx, by) = UV(r[i]);
                    double ex = bx - ax, ey = by - ay, l2 = ex * ex + ey * ey;
                    double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * ex + (y - ay) * ey) / l2));
                    double dx = ax + t * ex - x, dy = ay + t * ey - y;
                    if (dx * dx + dy * dy <= tolerance * tolerance) return 0;
                    if ((ay > y) != (by > y) && x < ax + (y - ay) * ex / ey) odd = !odd;
                }
                if (odd) inside++;
            }
            return inside % 2 == 1 ? 1 : -1;
        }

        internal Point3d ClosestPointOnFace(Point3d p) {
            var q = plane.ClosestPoint(p);
            if (Classify(q, 0) >= 0) return q;
            Point3d best = q; double bd = double.PositiveInfinity;
            foreach (var r in rings) for (int i = 0; i < r.Count; i++) {
                var c = new Line(r[i], r[(i + 1) % r.Count]).ClosestPoint(p, true); double d = c.DistanceTo(p);
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        // Signed area (outer minus holes) and centroid, in plane coordinates.
        internal double Area() => Moments().a;
        internal (double a, double cx, double cy) Moments() {
            double a = 0, sx = 0, sy = 0;
            foreach (var r in rings) for (int i = 0; i < r.Count; i++) {
                var (x0, y0) = UV(r[i]); var (x1, y1) = UV(r[(i + 1) % r.Count]);
                double c = x0 * y1 - x1 * y0; a += c / 2; sx += (x0 + x1) * c / 6; sy += (y0 + y1) * c / 6;
            }
            return Math.Abs(a) < 1e-300 ? (0, 0, 0) : (a, sx / a, sy / a);
        }
    }

    public partial class BrepLoop {
        internal readonly List<BrepTrim> trims = new List<BrepTrim>();
        internal BrepFace Face;
        public BrepLoopType LoopType { get; internal set; }
        public BrepTrimList Trims => new BrepTrimList(trims);
        // The loop as a closed polyline, in the loop's direction.
        public Curve To3dCurve() {
            var ring = Face.rings[Face.loops.IndexOf(this)];
            return new PolylineCurve(ring.Concat(new[] { ring[0] }));
        }
    }

    public partial class BrepTrim {
        internal bool reversed;   // runs from the edge's end to its start
        internal BrepLoop Loop;
        public BrepEdge Edge { get; internal set; }
    }

    // A straight segment shared by the faces whose loops use it.
    public partial class BrepEdge : Curve {
        internal readonly List<BrepTrim> trims = new List<BrepTrim>();
        internal int start;
        internal BrepEdge(Point3d from, Point3d to) : base(new[] { from, to }) { }
        internal int EdgeIndex;
        public int[] AdjacentFaces() => trims.Select(t => t.Loop.Face.FaceIndex).Distinct().ToArray();
    }
}
