// Part of the stand-in for Rhino (RhinoCommon): geometry base and polyline curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry {
    public abstract partial class GeometryBase {
        public abstract bool Transform(Transform xform);
        public bool Translate(double x, double y, double z) => Transform(Rhino.Geometry.Transform.Translation(new Vector3d(x, y, z)));
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum CurveSimplifyOptions { All = 63 }
    public enum CurveOffsetCornerStyle { Sharp = 1 }

    // A polyline underneath: Points are the vertices (a closed curve repeats its first point at the end);
    // the domain is [0, segment count] and parameter t lies on segment floor(t).
    public abstract partial class Curve : GeometryBase {
        internal List<Point3d> Points;
        internal Curve(IEnumerable<Point3d> points) { Points = new List<Point3d>(points); }

        /// <summary>
        /// A two-point curve always comes back as a LineCurve here, even when it was made as a
        /// PolylineCurve, unlike Rhino, whose duplicate keeps the curve's own type.
        /// </summary>
        public virtual Curve DuplicateCurve() => Points.Count == 2 ? new LineCurve(Points[0], Points[1]) : new PolylineCurve(Points);
        public override bool Transform(Transform xform) {
            for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) {
            var bb = BoundingBox.Empty; foreach (var p in Points) bb.Union(p); return bb;
        }

        internal int SegmentCount => Math.Max(0, Points.Count - 1);
        public Interval Domain => new Interval(0, SegmentCount);
        public Point3d PointAtStart => Points[0];
        public Point3d PointAtEnd => Points[Points.Count - 1];
        public bool IsClosed => Points.Count >= 4 && Points[0].DistanceTo(Points[Points.Count - 1]) < 1e-9;
        public Point3d PointAt(double t) {
            int n = SegmentCount;
            if (n == 0) return Points.Count > 0 ? Points[0] : Point3d.Origin;
            if (t <= 0) return Points[0];
            if (t >= n) return Points[n];
            int i = (int)Math.Floor(t);
            return Points[i] + (t - i) * (Points[i + 1] - Points[i]);
        }
        // Unit direction of the segment that holds t (the last segment at the end).
        public Vector3d TangentAt(double t) {
            int n = SegmentCount; if (n == 0) return Vector3d.Zero;
            int i = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(t)));
            var d = Points[i + 1] - Points[i]; d.Unitize(); return d;
        }
        public double GetLength() {
            double l = 0; for (int i = 1; i < Points.Count; i++) l += Points[i].DistanceTo(Points[i - 1]); return l;
        }

        public bool ClosestPoint(Point3d testPoint, out double t) {
            t = 0; double best = double.PositiveInfinity;
            if (Points.Count == 1) return true;
            for (int i = 0; i + 1 < Points.Count; i++) {
                var s = new Line(Points[i], Points[i + 1]);
                double u = Math.Max(0, Math.Min(1, s.ClosestParameter(testPoint)));
                double d = testPoint.DistanceTo(s.PointAt(u));
                if (d < best) { best = d; t = i + u; }
            }
            return Points.Count > 0;
        }

        // The test point and the curve projected onto the plane; Coincident within tolerance of the curve.
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance) {
            if (!IsClosed) return PointContainment.Unset;
            var path = Clipping.ToPath(Points, plane); var d = testPoint - plane.Origin;
            double x = d * plane.XAxis, y = d * plane.YAxis; bool inside = false;
            for (int i = 0, j = path.Count - 1; i < path.Count; j = i++) {
                double ax = path[j].x, ay = path[j].y, bx = path[i].x, by = path[i].y;
                double ex = bx - ax, ey = by - ay, l2 = ex * ex + ey * ey;
                double u = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * ex + (y - ay) * ey) / l2));
                double dx = ax + u * ex - x, dy = ay + u * ey - y;
                if (Math.Sqrt(dx * dx + dy * dy) <= tolerance) return PointContainment.Coincident;
                if ((ay > y) != (by > y) && x < ax + (y - ay) * ex / ey) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Points); return Points.Count >= 2; }
        // Already straight segments: a copy.
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => new PolylineCurve(Points);

        // The part between parameters t0 < t1.
        internal List<Point3d> SubPoints(double t0, double t1) {
            var pts = new List<Point3d> { PointAt(t0) };
            for (int i = (int)Math.Floor(t0) + 1; i < t1 - 1e-9; i++) if (i > t0 + 1e-9) pts.Add(Points[i]);
            pts.Add(PointAt(t1));
            return pts;
        }
        static Curve Make(List<Point3d> pts) => pts.Count == 2 ? new LineCurve(pts[0], pts[1]) : new PolylineCurve(pts);

        // Pieces between the parameters; on a closed curve the piece across the seam is one.
        public Curve[] Split(IEnumerable<double> t) {
            int n = SegmentCount; bool closed = IsClosed; const double eps = 1e-9;
            var ts = t.Select(x => closed ? Wrap(x, n) : x).Where(x => closed ? x >= 0 : x > eps && x < n - eps)
                .OrderBy(x => x).ToList();
            for (int i = ts.Count - 1; i > 0; i--) if (ts[i] - ts[i - 1] < eps) ts.RemoveAt(i);
            if (closed && ts.Count > 1 && n - ts[ts.Count - 1] + ts[0] < eps) ts.RemoveAt(ts.Count - 1);
            if (ts.Count == 0) return null;
            var pieces = new List<Curve>();
            if (!closed) {
                ts.Insert(0, 0); ts.Add(n);
                for (int i = 0; i + 1 < ts.Count; i++) pieces.Add(Make(SubPoints(ts[i], ts[i + 1])));
            } else {
                for (int i = 0; i + 1 < ts.Count; i++) pieces.Add(Make(SubPoints(ts[i], ts[i + 1])));
                var last = ts[ts.Count - 1] >= n - eps ? new List<Point3d>() : SubPoints(ts[ts.Count - 1], n);
                var first = ts[0] <= eps ? new List<Point3d> { Points[0] } : SubPoints(0, ts[0]);
                if (last.Count > 0) last.RemoveAt(last.Count - 1);
                last.AddRange(first);
                pieces.Add(Make(last.Count >= 2 ? last : SubPoints(0, n)));
            }
            return pieces.ToArray();
        }

        static double Wrap(double x, int n) { x = ((x % n) + n) % n; return x > n - 1e-9 ? 0 : x; }

        // Closes the curve by moving its end onto its start (gap within tolerance; tolerance 0: any gap, adding a segment).
        public bool MakeClosed(double tolerance) {
            if (IsClosed) return true;
            if (Points.Count < 3) return false;
            double gap = PointAtStart.DistanceTo(PointAtEnd);
            if (tolerance > 0 && gap > tolerance) return false;
            if (tolerance > 0 && Points.Count >= 4) Points[Points.Count - 1] = Points[0];
            else Points.Add(Points[0]);
            return true;
        }

        // Merges collinear segments and drops tiny ones; null when nothing changes.
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians) {
            bool closed = IsClosed;
            var pts = closed ? Points.Take(Points.Count - 1).ToList() : new List<Point3d>(Points);
            int before = pts.Count; bool changed = true;
            while (changed && pts.Count > (closed ? 3 : 2)) {
                changed = false;
                for (int i = closed ? 0 : 1; i < (closed ? pts.Count : pts.Count - 1) && pts.Count > (closed ? 3 : 2); i++) {
                    var a = pts[(i + pts.Count - 1) % pts.Count]; var b = pts[i]; var c = pts[(i + 1) % pts.Count];
                    Vector3d u = b - a, v = c - b;
                    bool tiny = u.Length <= 1e-9;
                    bool straight = u.Unitize() && v.Unitize() && Math.Acos(Math.Max(-1, Math.Min(1, u * v))) <= angleToleranceRadians
                        && new Line(a, c).ClosestPoint(b, true).DistanceTo(b) <= distanceTolerance;
                    if (tiny || straight) { pts.RemoveAt(i); changed = true; i--; }
                }
            }
            if (pts.Count == before) return null;
            if (closed) pts.Add(pts[0]);
            return Make(pts);
        }

        // Closed curves parallel to the plane only; positive distance offsets to the right of the curve's
        // direction seen from the plane's normal (outwards for a counter-clockwise loop).
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) {
            // Open curves give null in this stub, unlike Rhino, which offsets open curves as well;
            // the corner style argument is never read, and corners are always mitred with a limit
            // of 10.
            if (!IsClosed) return null;
            double h = (Points[0] - plane.Origin) * plane.Normal;
            if (Points.Any(p => Math.Abs((p - plane.Origin) * plane.Normal - h) > Math.Max(tolerance, 1e-9))) return null;
            var at = new Plane(plane.Origin + h * plane.Normal, plane.XAxis, plane.YAxis);
            var path = Clipping.ToPath(Points, at); double area = Clipping.Area(path);
            if (Math.Abs(area) < 1e-12) return null;
            var paths = new Clipper2Lib.PathsD { area > 0 ? path : Clipper2Lib.Clipper.ReversePath(path) };
            var res = Clipping.Offset(paths, area > 0 ? distance : -distance);
            if (res.Count == 0) return null;
            return res.Select(r => Clipping.ToLoop(area > 0 ? r : Clipper2Lib.Clipper.ReversePath(r), at))
                .Where(l => l.Count >= 4).Select(l => (Curve)new PolylineCurve(l)).ToArray();
        }

        // Chains curve ends within the tolerance (reversing pieces as needed); closed where a chain closes.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) {
            var open = new List<List<Point3d>>(); var result = new List<Curve>();
            foreach (var c in inputCurves) {
                if (c == null || c.Points.Count < 2) continue;
                if (c.IsClosed) result.Add(c.DuplicateCurve()); else open.Add(new List<Point3d>(c.Points));
            }
            double tol = Math.Max(joinTolerance, 1e-9);
            while (open.Count > 0) {
                var chain = open[0]; open.RemoveAt(0);
                bool closed = false, flipped = false;
                for (int side = 0; side < 2 && !closed; side++) {
                    while (true) {
                        var end = chain[chain.Count - 1]; int best = -1; bool rev = false; double bd = tol;
                        for (int k = 0; k < open.Count; k++) {
                            double d0 = end.DistanceTo(open[k][0]), d1 = end.DistanceTo(open[k][open[k].Count - 1]);
                            if (d0 <= bd) { bd = d0; best = k; rev = false; }
                            if (d1 < bd) { bd = d1; best = k; rev = true; }
                        }
                        double gap = chain[0].DistanceTo(end); // close unless another piece is nearer
                        if (Distinct(chain) >= 3 && gap <= tol && (best < 0 || gap <= bd)) {
                            chain[chain.Count - 1] = chain[0]; closed = true; break;
                        }
                        if (best < 0) break;
                        var next = open[best]; open.RemoveAt(best);
                        if (rev) next.Reverse();
                        chain.AddRange(next.Skip(1));
                    }
                    if (!closed) { chain.Reverse(); flipped = !flipped; }
                }
                if (flipped) chain.Reverse();
                result.Add(Make(chain));
            }
            return result.ToArray();
        }
        static int Distinct(List<Point3d> pts) {
            int n = 1; for (int i = 1; i < pts.Count; i++) if (pts[i].DistanceTo(pts[0]) > 1e-9 && pts[i].DistanceTo(pts[i - 1]) > 1e-9) n++;
            return n;
        }

        // Union of closed coplanar loops (gaps narrower than tolerance closed); every loop of the result, or null.
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) {
            var list = curves.Where(c => c != null).ToList();
            if (list.Count == 0 || list.Any(c => !c.IsClosed)) return null;
            if (!Clipping.FitPlane(list[0].Points, out var plane)) return null;
            if (Clipping.MaxDeviation(list.SelectMany(c => c.Points), plane) > Math.Max(tolerance, 1e-6) * 10) return null;
            var paths = Clipping.ToPaths(list.Select(c => c.Points), plane);
            var res = Clipping.UnionClosingGaps(paths, tolerance);
            var loops = Clipping.ToLoops(res, plane);
            return loops.Count == 0 ? null : loops.Select(l => (Curve)new PolylineCurve(l)).ToArray();
        }
    }

    public partial class LineCurve : Curve {
        public LineCurve(Line line) : base(new[] { line.From, line.To }) { }
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public partial class PolylineCurve : Curve {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public partial class Polyline : Rhino.Collections.Point3dList {
        internal Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    }
}

namespace Rhino.Collections {
    public partial class Point3dList : List<Rhino.Geometry.Point3d> {
        internal Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection) : base(collection) { }
    }
}
