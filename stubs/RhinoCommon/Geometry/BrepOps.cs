// Part of the stand-in for Rhino (RhinoCommon): making, joining, merging, trimming and splitting planar breps.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry {
    public partial class Brep {
        // Closed coplanar loops nested into faces with holes (a loop inside a hole is a new outer loop): one brep per
        // region, its normal given by the winding of its outer loop. Open, non-planar or degenerate loops are skipped;
        // null when no region is left.
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) {
            double tol = Math.Max(tolerance, 1e-9);
            var loops = new List<(List<Point3d> pts, Plane pl)>();
            foreach (var c in inputLoops ?? Enumerable.Empty<Curve>()) {
                if (c == null || c.Points.Count < 4 || c.PointAtStart.DistanceTo(c.PointAtEnd) > tol) continue;
                var pts = Clean(c.Points.Take(c.Points.Count - 1).ToList(), tol);
                if (pts.Count < 3 || !Clipping.FitPlane(pts, out var pl) || Clipping.MaxDeviation(pts, pl) > tol) continue;
                loops.Add((pts, pl));
            }
            var result = new List<Brep>(); var used = new bool[loops.Count];
            for (int i = 0; i < loops.Count; i++) {
                if (used[i]) continue;
                var group = Enumerable.Range(i, loops.Count - i).Where(j => !used[j] && Clipping.MaxDeviation(loops[j].pts, loops[i].pl) <= tol).ToList();
                foreach (int j in group) used[j] = true;
                var paths = group.Select(j => Clipping.ToPath(loops[j].pts, loops[i].pl)).ToList();
                var area = paths.Select(p => Math.Abs(Clipper.Area(p))).ToList();
                bool Inside(int a, int b) {   // loop a inside loop b
                    if (area[a] >= area[b]) return false;
                    foreach (var q in paths[a]) { int r = Clipping.PointIn(q, paths[b]); if (r != 0) return r > 0; }
                    return false;
                }
                int n = group.Count; var depth = new int[n]; var parent = new int[n];
                for (int a = 0; a < n; a++) {
                    parent[a] = -1;
                    for (int b = 0; b < n; b++) if (a != b && Inside(a, b)) { depth[a]++; if (parent[a] < 0 || area[b] < area[parent[a]]) parent[a] = b; }
                }
                for (int a = 0; a < n; a++) {
                    if (depth[a] % 2 == 1) continue;
                    var holes = Enumerable.Range(0, n).Where(h => depth[h] % 2 == 1 && parent[h] == a).Select(h => loops[group[h]].pts);
                    result.Add(Make(new[] { BrepFace.FromRings(loops[group[a]].pts, holes) }, tol));
                }
            }
            return result.Count == 0 ? null : result.ToArray();
        }

        // Ring without repeated points (within tol) and without vertices on the line through their neighbours.
        internal static List<Point3d> Clean(List<Point3d> ring, double tol, double eps = 1e-8) {
            var r = new List<Point3d>();
            foreach (var p in ring) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > tol) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= tol) r.RemoveAt(r.Count - 1);
            for (int i = 0; r.Count >= 3 && i < r.Count; i++) {
                Point3d a = r[(i + r.Count - 1) % r.Count], b = r[i], c = r[(i + 1) % r.Count];
                if (new Line(a, c).ClosestPoint(b, true).DistanceTo(b) < eps) { r.RemoveAt(i); i = Math.Max(-1, i - 2); }
            }
            return r;
        }

        // Faces whose edges coincide within tolerance share them (a vertex on another face's segment splits it); one
        // brep per connected set (an input brep stays together), neighbours oriented alike, closed sets outwards.
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) {
            var all = new Brep { tol = tolerance }; int bi = 0;
            foreach (var b in brepsToJoin ?? Enumerable.Empty<Brep>()) {
                if (b == null) continue;
                foreach (var f in b.faces) { var c = f.Copy(); c.tag = bi; all.faces.Add(c); }
                bi++;
            }
            if (all.faces.Count == 0) return null;
            all.Rebuild();
            var init = all.faces.Select(f => all.faces.FindIndex(g => g.tag == f.tag)).ToArray();
            var comp = all.ComponentIds(out int count, init);
            var result = new Brep[count];
            for (int c = 0; c < count; c++) {
                result[c] = Make(all.faces.Where((f, i) => comp[i] == c).Select(f => f.Copy()), tolerance);
                result[c].OrientFaces();
            }
            return result;
        }

        // Adds the other brep's faces (turned to match where they join); true when an edge joined.
        public bool Join(Brep otherBrep, double tolerance, bool compact) {
            // The compact argument is ignored in this stub, unlike Rhino, which compacts the
            // joined brep when it is true.
            if (otherBrep == null) return false;
            tol = Math.Max(tol, tolerance);
            foreach (var f in faces) f.tag = 0;
            foreach (var f in otherBrep.faces) { var c = f.Copy(); c.tag = 1; faces.Add(c); }
            Rebuild();
            bool joined = edges.Any(e => e.trims.Select(t => t.Loop.Face.tag).Distinct().Count() > 1);
            OrientFaces();
            return joined;
        }

        // Unites neighbouring faces that lie in one plane (same side) into one face, holes included.
        public bool MergeCoplanarFaces(double tolerance) {
            var parent = Enumerable.Range(0, faces.Count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            double cosTol = Math.Cos(Math.PI / 180);
            foreach (var e in edges) {
                var fs = e.AdjacentFaces();
                for (int k = 1; k < fs.Length; k++) {
                    BrepFace f = faces[fs[0]], g = faces[fs[k]];
                    if (f.plane.ZAxis * g.plane.ZAxis >= cosTol && g.rings.All(r => r.All(p => Math.Abs(Brep.PlaneDist(f.plane, p)) <= tolerance)))
                        parent[Find(fs[k])] = Find(fs[0]);
                }
            }
            var result = new List<BrepFace>(); bool any = false;
            foreach (var group in Enumerable.Range(0, faces.Count).GroupBy(Find)) {
                var ids = group.ToList();
                if (ids.Count == 1) { result.Add(faces[ids[0]]); continue; }
                var frame = faces[ids[0]].plane;
                var paths = Clipping.ToPaths(ids.SelectMany(i => faces[i].rings), frame);
                var orig = ids.SelectMany(i => faces[i].rings).SelectMany(r => r).ToList();
                var merged = Clipping.Regions(ClipType.Union, paths, null).Select(r => BrepFace.FromPaths(frame, r.Outer, r.Holes, orig)).Where(f => f != null).ToList();
                if (merged.Count == 0) { result.AddRange(ids.Select(i => faces[i])); continue; }
                result.AddRange(merged); any = true;
            }
            if (!any) return false;
            faces = result;
            foreach (var f in faces) f.rings = f.rings.Select(r => Clean(r, 0, 1e-6)).Where(r => r.Count >= 3).ToList();
            faces.RemoveAll(f => f.rings.Count == 0);
            Rebuild();
            return true;
        }

        // The part behind the plane (opposite its normal), one brep per connected piece; empty where the plane does
        // not cut.
        public Brep[] Trim(Plane cutter, double intersectionTolerance) {
            double tolerance = intersectionTolerance;
            var n = cutter.ZAxis; double Dist(Point3d p) => (p - cutter.Origin) * n;
            var d = faces.SelectMany(f => f.rings[0]).Select(Dist).ToList();
            if (d.Count == 0 || d.Max() <= tolerance || d.Min() >= -tolerance) return new Brep[0];
            var kept = new List<BrepFace>();
            foreach (var f in faces) {
                var fd = f.rings[0].Select(Dist).ToList();
                if (fd.Max() <= tolerance) kept.Add(f.Copy());
                else if (fd.Min() < -tolerance) kept.AddRange(f.Boolean(ClipType.Intersection, f.HalfPlane(cutter), tolerance));
            }
            return kept.Count == 0 ? new Brep[0] : Make(kept, tol).Components();
        }
    }

    public partial class BrepFace {
        internal int tag;

        // Face from Clipper output; points within Clipper's rounding of an original vertex are put back on it.
        internal static BrepFace FromPaths(Plane frame, PathD outer, IEnumerable<PathD> holes, List<Point3d> originals) {
            var o = Clipping.ToLoop(outer, frame); if (o.Count < 4) return null;
            var rings = new[] { o }.Concat(holes.Select(h => Clipping.ToLoop(h, frame)).Where(l => l.Count >= 4));
            Point3d Snap(Point3d p) { foreach (var q in originals) if (q.DistanceTo(p) < 1e-5) return q; return p; }
            return new BrepFace(frame, rings.Select(l => l.Take(l.Count - 1).Select(Snap).ToList()).ToList());
        }

        // Regions of (this face op clip) in the face's plane, narrow slivers (width under tolerance/2) dropped.
        internal List<BrepFace> Boolean(ClipType op, PathsD clip, double tolerance) {
            var res = new List<BrepFace>();
            foreach (var (outer, holes) in Clipping.Regions(op, Clipping.ToPaths(rings, plane), clip)) {
                double a = Math.Abs(Clipper.Area(outer)) - holes.Sum(h => Math.Abs(Clipper.Area(h)));
                double per = Perimeter(outer) + holes.Sum(Perimeter);
                if (per <= 0 || 2 * a / per < tolerance / 2) continue;
                var f = FromPaths(plane, outer, holes, rings.SelectMany(r => r).ToList()); if (f != null) res.Add(f);
            }
            return res;
        }
        static double Perimeter(PathD p) {
            double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y)); }
            return s;
        }

        // Far-reaching polygon, in plane coordinates, covering the face's part behind the cutter.
        internal PathsD HalfPlane(Plane cutter) {
            var n = cutter.ZAxis; double gx = plane.XAxis * n, gy = plane.YAxis * n, d0 = (plane.Origin - cutter.Origin) * n;
            double g = Math.Sqrt(gx * gx + gy * gy);
            if (g < 1e-12) return new PathsD();
            gx /= g; gy /= g; d0 /= g;
            double R = 10 * (Reach() + Math.Abs(d0)) + 1;
            double qx = -d0 * gx, qy = -d0 * gy, tx = -gy, ty = gx;
            return new PathsD { new PathD { new PointD(qx + tx * R, qy + ty * R), new PointD(qx + tx * R - gx * 2 * R, qy + ty * R - gy * 2 * R),
                new PointD(qx - tx * R - gx * 2 * R, qy - ty * R - gy * 2 * R), new PointD(qx - tx * R, qy - ty * R) } };
        }
        double Reach() => rings[0].Max(p => { var (x, y) = UV(p); return Math.Max(Math.Abs(x), Math.Abs(y)); });

        // The pieces of the face cut by closed loops and by open polylines that cross it (curves are projected onto
        // the face's plane; slivers dropped); one face when nothing cuts.
        public Brep Split(IEnumerable<Curve> curves, double tolerance) {
            var pieces = new List<BrepFace> { Copy() };
            foreach (var c in curves ?? Enumerable.Empty<Curve>()) {
                if (c == null || c.Points.Count < 2) continue;
                var region = c.IsClosed ? new PathsD { Clipping.ToPath(c.Points, plane) } : CutRegion(c.Points, tolerance);
                if (region == null) continue;
                var next = new List<BrepFace>();
                foreach (var p in pieces) {
                    var parts = p.Boolean(ClipType.Intersection, region, tolerance).Concat(p.Boolean(ClipType.Difference, region, tolerance)).ToList();
                    if (parts.Count <= 1) next.Add(p); else next.AddRange(parts);
                }
                pieces = next;
            }
            return Brep.Make(pieces, Brep?.tol ?? tolerance);
        }

        // One side of an open polyline that crosses the face: the polyline extended far at both ends, closed round
        // one side; null when an end lies inside the face.
        PathsD CutRegion(List<Point3d> pts, double tolerance) {
            if (Classify(pts[0], tolerance) > 0 || Classify(pts[pts.Count - 1], tolerance) > 0) return null;
            var path = new PathD(); foreach (var p in Clipping.ToPath(pts, plane)) if (path.Count == 0 || Dist(path[path.Count - 1], p) > 1e-9) path.Add(p);
            if (path.Count < 2) return null;
            double R = 10 * (Reach() + path.Max(p => Math.Max(Math.Abs(p.x), Math.Abs(p.y)))) + 1;
            PointD Ext(PointD a, PointD b) { double l = Dist(a, b); return new PointD(a.x + (a.x - b.x) / l * R, a.y + (a.y - b.y) / l * R); }
            var e0 = Ext(path[0], path[1]); var e1 = Ext(path[path.Count - 1], path[path.Count - 2]);
            double cx = e1.x - e0.x, cy = e1.y - e0.y, cl = Math.Sqrt(cx * cx + cy * cy);
            double lx = -cy / cl * 3 * R, ly = cx / cl * 3 * R;
            var poly = new PathD { e0 }; poly.AddRange(path); poly.Add(e1);
            poly.Add(new PointD(e1.x + lx, e1.y + ly)); poly.Add(new PointD(e0.x + lx, e0.y + ly));
            return new PathsD { poly };
        }
        static double Dist(PointD a, PointD b) => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public partial class AreaMassProperties {
        // Area of the face (holes subtracted) and its centroid; null when degenerate.
        public static AreaMassProperties Compute(BrepFace face) {
            if (face == null) return null;
            var (a, x, y) = face.Moments();
            return Math.Abs(a) < 1e-12 ? null : new AreaMassProperties(Math.Abs(a), face.plane.PointAt(x, y));
        }
        // Sum over the faces; the centroid weighted by area.
        public static AreaMassProperties Compute(Brep brep) {
            if (brep == null) return null;
            double total = 0; var c = Vector3d.Zero;
            foreach (var f in brep.faces) { var m = Compute(f); if (m == null) continue; total += m.Area; c += (Vector3d)m.Centroid * m.Area; }
            return total < 1e-12 ? null : new AreaMassProperties(total, (Point3d)(c / total));
        }
    }
}
