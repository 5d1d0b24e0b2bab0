// Part of the stand-in for Rhino (RhinoCommon): planar loops mapped to 2D for Clipper2 booleans and offsets.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry {
    // Planar polygon work on loops of Point3d. A loop is a vertex list; a repeated closing point is allowed
    // on input and always written on output. Coordinates in 2D are (u, v) of the given Plane.
    internal static class Clipping {
        // Decimal places Clipper2 keeps (1e-6 units: fine enough for 0.001 tolerances).
        internal const int Precision = 6;

        // Newell normal (length = twice the loop's area) of a closed loop, in 3D.
        internal static Vector3d NewellNormal(IList<Point3d> loop) {
            var n = Vector3d.Zero; int c = loop.Count;
            for (int i = 0; i < c; i++) {
                var p = loop[i]; var q = loop[(i + 1) % c];
                n.X += (p.Y - q.Y) * (p.Z + q.Z); n.Y += (p.Z - q.Z) * (p.X + q.X); n.Z += (p.X - q.X) * (p.Y + q.Y);
            }
            return n;
        }

        // Plane through the loop's vertex average with the Newell normal (the loop runs counter-clockwise in it); false when degenerate.
        internal static bool FitPlane(IList<Point3d> loop, out Plane plane) {
            plane = Plane.WorldXY;
            var pts = Open(loop); if (pts.Count < 3) return false;
            var n = NewellNormal(pts); if (!n.Unitize()) return false;
            double x = 0, y = 0, z = 0; foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; }
            plane = new Plane(new Point3d(x / pts.Count, y / pts.Count, z / pts.Count), n);
            return true;
        }

        // Largest distance of any point from the plane.
        internal static double MaxDeviation(IEnumerable<Point3d> pts, Plane plane) =>
            pts.Select(p => Math.Abs((p - plane.Origin) * plane.Normal)).DefaultIfEmpty(0).Max();

        // The loop without its repeated closing point.
        internal static List<Point3d> Open(IList<Point3d> loop) {
            var l = new List<Point3d>(loop);
            while (l.Count > 1 && l[0].DistanceTo(l[l.Count - 1]) < 1e-12) l.RemoveAt(l.Count - 1);
            return l;
        }

        // 3D loop -> 2D path in plane coordinates (closing point dropped).
        internal static PathD ToPath(IList<Point3d> loop, Plane plane) {
            var path = new PathD();
            foreach (var p in Open(loop)) { var d = p - plane.Origin; path.Add(new PointD(d * plane.XAxis, d * plane.YAxis)); }
            return path;
        }

        // Several 3D loops -> 2D paths.
        internal static PathsD ToPaths(IEnumerable<IList<Point3d>> loops, Plane plane) {
            var paths = new PathsD(); foreach (var l in loops) paths.Add(ToPath(l, plane)); return paths;
        }

        // 2D path -> closed 3D loop on the plane (first point repeated at the end), collinear vertices removed.
        internal static List<Point3d> ToLoop(PathD path, Plane plane) {
            var pts = RemoveCollinear(path).Select(q => plane.PointAt(q.x, q.y)).ToList();
            if (pts.Count > 0) pts.Add(pts[0]);
            return pts;
        }

        // 2D paths -> closed 3D loops (degenerate paths skipped).
        internal static List<List<Point3d>> ToLoops(PathsD paths, Plane plane) =>
            paths.Select(p => ToLoop(p, plane)).Where(l => l.Count >= 4).ToList();

        // Drops vertices lying on the line through their neighbours (within 1e-6) and repeated vertices.
        internal static PathD RemoveCollinear(PathD path, double eps = 1e-6) {
            var l = new List<PointD>(path); bool changed = true;
            while (changed && l.Count >= 3) {
                changed = false;
                for (int i = 0; i < l.Count && l.Count >= 3; i++) {
                    PointD a = l[(i + l.Count - 1) % l.Count], b = l[i], c = l[(i + 1) % l.Count];
                    double dx = c.x - a.x, dy = c.y - a.y, len = Math.Sqrt(dx * dx + dy * dy);
                    double dist = len < 1e-12 ? Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y))
                        : Math.Abs((b.x - a.x) * dy - (b.y - a.y) * dx) / len;
                    double along = (b.x - a.x) * dx + (b.y - a.y) * dy;
                    if (dist < eps && (len < 1e-12 || (along >= -eps * len && along <= len * len + eps * len))) { l.RemoveAt(i); changed = true; i--; }
                }
            }
            var r = new PathD(); r.AddRange(l); return r;
        }

        // Signed area (positive = counter-clockwise).
        internal static double Area(PathD path) => Clipper.Area(path);

        // The same paths, each turned counter-clockwise.
        internal static PathsD Positive(PathsD paths) {
            var r = new PathsD(); foreach (var p in paths) r.Add(Clipper.Area(p) < 0 ? Clipper.ReversePath(p) : p); return r;
        }

        // Union of all paths of a and b (NonZero: give loops the same winding, see Positive; EvenOdd: nested loops make holes).
        internal static PathsD Union(PathsD a, PathsD b = null, FillRule rule = FillRule.NonZero) =>
            Clipper.Union(a, b ?? new PathsD(), rule, Precision);

        // Closed-polygon offset with sharp (mitred) corners: positive delta grows outer loops and shrinks holes.
        internal static PathsD Offset(PathsD paths, double delta, double miterLimit = 10) =>
            Clipper.InflatePaths(paths, delta, JoinType.Miter, EndType.Polygon, miterLimit, Precision);

        // Union that also closes gaps and slits narrower than tol (grow by tol/2, unite, shrink back).
        internal static PathsD UnionClosingGaps(PathsD paths, double tol) {
            var positive = Positive(paths);
            if (tol <= 0) return Union(positive);
            var grown = Offset(positive, tol / 2, 1000);
            return Offset(Union(grown), -tol / 2, 1000);
        }

        // Point in polygon: 1 inside, 0 on the boundary (within Precision), -1 outside.
        internal static int PointIn(PointD p, PathD polygon) {
            var r = Clipper.PointInPolygon(p, polygon, Precision);
            return r == PointInPolygonResult.IsInside ? 1 : r == PointInPolygonResult.IsOn ? 0 : -1;
        }

        // Result regions of a boolean, each an outer path (counter-clockwise) with its holes (clockwise).
        internal static List<(PathD Outer, List<PathD> Holes)> Regions(ClipType op, PathsD subject, PathsD clip, FillRule rule = FillRule.NonZero) {
            var tree = new PolyTreeD();
            Clipper.BooleanOp(op, subject, clip ?? new PathsD(), tree, rule, Precision);
            var result = new List<(PathD, List<PathD>)>();
            void Collect(PolyPathD outer) {
                var holes = new List<PathD>();
                for (int j = 0; j < outer.Count; j++) {
                    var hole = outer[j]; holes.Add(Orient(hole.Polygon, false));
                    for (int k = 0; k < hole.Count; k++) Collect(hole[k]);
                }
                result.Add((Orient(outer.Polygon, true), holes));
            }
            for (int i = 0; i < tree.Count; i++) Collect(tree[i]);
            return result;
        }

        static PathD Orient(PathD p, bool ccw) => (Clipper.Area(p) > 0) == ccw ? p : Clipper.ReversePath(p);
    }
}
