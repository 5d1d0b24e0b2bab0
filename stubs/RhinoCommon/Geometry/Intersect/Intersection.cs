// Part of the stand-in for Rhino (RhinoCommon): plane/plane and polyline curve/curve intersections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect {
    public partial class IntersectionEvent {
        public bool IsPoint { get; internal set; }
        public double ParameterA { get; internal set; }
        /// <summary>
        /// ParameterB, PointB, the second overlap ends (PointA2, PointB2) and the overlap intervals
        /// are internal in this stub, whereas RhinoCommon exposes them publicly on
        /// IntersectionEvent.
        /// </summary>
        internal double ParameterB { get; set; }
        public Point3d PointA { get; internal set; }
        internal Point3d PointB { get; set; }
        // Overlap ends (for a point event: the same as PointA/PointB and the parameters).
        internal Point3d PointA2 { get; set; }
        internal Point3d PointB2 { get; set; }
        internal Interval OverlapA { get; set; }
        internal Interval OverlapB { get; set; }
    }

    public partial class CurveIntersections : Collections.ReadOnlyItems<IntersectionEvent> {
        internal CurveIntersections(List<IntersectionEvent> events) : base(events) { }
    }

    public static partial class Intersection {
        // The line where the planes meet (unit direction, through the point nearest the midpoint of the two origins); false when parallel.
        public static bool PlanePlane(Plane planeA, Plane planeB, out Line intersectionLine) {
            intersectionLine = default;
            Vector3d na = planeA.Normal, nb = planeB.Normal, dir = Vector3d.CrossProduct(na, nb);
            double det = dir * dir;
            if (det < 1e-20) return false;
            double da = na * (Vector3d)planeA.Origin, db = nb * (Vector3d)planeB.Origin;
            var p = (Point3d)(Vector3d.CrossProduct(da * nb - db * na, dir) / det);
            // Move along the line to the point nearest the midpoint of the two origins.
            dir.Unitize();
            var mid = new Point3d((planeA.Origin.X + planeB.Origin.X) / 2, (planeA.Origin.Y + planeB.Origin.Y) / 2, (planeA.Origin.Z + planeB.Origin.Z) / 2);
            p += ((mid - p) * dir) * dir;
            intersectionLine = new Line(p, p + dir);
            return true;
        }

        // Points where the polylines meet within tolerance (one per crossing, shared vertices once) and collinear overlaps.
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) {
            var points = new List<IntersectionEvent>(); var overlaps = new List<IntersectionEvent>();
            var a = curveA.Points; var b = curveB.Points; double tol = Math.Max(tolerance, 1e-9);
            // Each curve is handled only as the polyline through its Points, and every segment of
            // A is tested against every segment of B; RhinoCommon intersects the actual curve
            // geometry instead.
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    SegmentSegment(a[i], a[i + 1], i, b[j], b[j + 1], j, tol, Math.Max(overlapTolerance, tol), points, overlaps);
            // Join overlaps that continue one another along A.
            overlaps.Sort((x, y) => x.OverlapA.T0.CompareTo(y.OverlapA.T0));
            var merged = new List<IntersectionEvent>();
            foreach (var o in overlaps) {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && last.PointA2.DistanceTo(o.PointA) <= tol && last.PointB2.DistanceTo(o.PointB) <= tol) {
                    last.OverlapA = new Interval(last.OverlapA.T0, o.OverlapA.T1); last.PointA2 = o.PointA2;
                    last.OverlapB = new Interval(last.OverlapB.T0, o.OverlapB.T1); last.PointB2 = o.PointB2;
                } else merged.Add(o);
            }
            // Points: drop those on an overlap and repeats at the same place (segment joints).
            var kept = new List<IntersectionEvent>();
            foreach (var p in points) {
                if (merged.Any(o => new Line(o.PointA, o.PointA2).ClosestPoint(p.PointA, true).DistanceTo(p.PointA) <= tol)) continue;
                if (kept.Any(k => k.PointA.DistanceTo(p.PointA) <= tol && k.PointB.DistanceTo(p.PointB) <= tol)) continue;
                kept.Add(p);
            }
            kept.AddRange(merged);
            kept.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
            return new CurveIntersections(kept);
        }

        static void SegmentSegment(Point3d p0, Point3d p1, int i, Point3d q0, Point3d q1, int j, double tol, double overlapTol,
                                   List<IntersectionEvent> points, List<IntersectionEvent> overlaps) {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a < 1e-24 || e < 1e-24) return;
            var lineA = new Line(p0, p1); var lineB = new Line(q0, q1);
            double sin = Vector3d.CrossProduct(d1, d2).Length / Math.Sqrt(a * e);
            bool collinear = sin < 1e-9 || (lineA.ClosestPoint(q0, false).DistanceTo(q0) <= overlapTol && lineA.ClosestPoint(q1, false).DistanceTo(q1) <= overlapTol);
            if (collinear && lineA.ClosestPoint(q0, false).DistanceTo(q0) <= overlapTol) {
                double s0 = lineA.ClosestParameter(q0), s1 = lineA.ClosestParameter(q1);
                double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                if ((hi - lo) * Math.Sqrt(a) < -tol) return;
                if ((hi - lo) * Math.Sqrt(a) <= tol) { // touching ends: a point
                    double s = Math.Max(0, Math.Min(1, (lo + hi) / 2)); var pa = lineA.PointAt(s);
                    double u = Math.Max(0, Math.Min(1, lineB.ClosestParameter(pa)));
                    points.Add(Point(i + s, j + u, pa, lineB.PointAt(u)));
                    return;
                }
                double ub0 = lineB.ClosestParameter(lineA.PointAt(lo)), ub1 = lineB.ClosestParameter(lineA.PointAt(hi));
                ub0 = Math.Max(0, Math.Min(1, ub0)); ub1 = Math.Max(0, Math.Min(1, ub1));
                overlaps.Add(new IntersectionEvent {
                    IsPoint = false, ParameterA = i + lo, ParameterB = j + ub0, PointA = lineA.PointAt(lo), PointA2 = lineA.PointAt(hi),
                    PointB = lineB.PointAt(ub0), PointB2 = lineB.PointAt(ub1),
                    OverlapA = new Interval(i + lo, i + hi), OverlapB = new Interval(j + ub0, j + ub1) });
                return;
            }
            if (collinear) return;
            // Closest points of two non-parallel segments.
            double b = d1 * d2, c = d1 * r, denom = a * e - b * b;
            double sA = Math.Max(0, Math.Min(1, (b * f - c * e) / denom));
            double tB = (b * sA + f) / e;
            if (tB < 0) { tB = 0; sA = Math.Max(0, Math.Min(1, -c / a)); }
            else if (tB > 1) { tB = 1; sA = Math.Max(0, Math.Min(1, (b - c) / a)); }
            Point3d ca = lineA.PointAt(sA), cb = lineB.PointAt(tB);
            if (ca.DistanceTo(cb) <= tol) points.Add(Point(i + sA, j + tB, ca, cb));
        }

        static IntersectionEvent Point(double ta, double tb, Point3d pa, Point3d pb) => new IntersectionEvent {
            IsPoint = true, ParameterA = ta, ParameterB = tb, PointA = pa, PointB = pb, PointA2 = pa, PointB2 = pb,
            OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) };
    }
}
