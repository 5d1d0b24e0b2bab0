// Part of the stand-in for Rhino (RhinoCommon): polyline/brep and brep/plane intersections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect {
    public static partial class Intersection {
        // Points where the polyline crosses a face (inside it or on its boundary), and the parts of the polyline
        // lying in a face's plane inside the face, as overlap curves (overlaps across faces are united).
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) {
            var pts = new List<Point3d>(); var spans = new List<(double t0, double t1)>();
            // This stub walks the curve as straight segments between its Points, whereas
            // RhinoCommon intersects curves of any kind, including NURBS curves.
            var P = curve.Points;
            for (int s = 0; s + 1 < P.Count; s++) {
                Point3d A = P[s], B = P[s + 1];
                foreach (var f in brep.faces) {
                    double da = Brep.PlaneDist(f.plane, A), db = Brep.PlaneDist(f.plane, B), t;
                    bool ina = Math.Abs(da) <= tolerance, inb = Math.Abs(db) <= tolerance;
                    if (ina && inb) { spans.AddRange(f.InsideSpans(A, B, tolerance).Select(x => (s + x.t0, s + x.t1))); continue; }
                    if (ina) t = 0; else if (inb) t = 1; else if ((da > 0) != (db > 0)) t = da / (da - db); else continue;
                    var p = A + t * (B - A);
                    if (f.Classify(p, tolerance) >= 0 && !pts.Any(q => q.DistanceTo(p) <= tolerance)) pts.Add(p);
                }
            }
            var merged = new List<(double t0, double t1)>();
            foreach (var sp in spans.OrderBy(x => x.t0)) {
                if (merged.Count > 0 && sp.t0 <= merged[merged.Count - 1].t1 + 1e-9) {
                    var last = merged[merged.Count - 1]; merged[merged.Count - 1] = (last.t0, Math.Max(last.t1, sp.t1));
                } else merged.Add(sp);
            }
            overlapCurves = merged.Select(m => curve.SubPoints(m.t0, m.t1)).Where(l => l[0].DistanceTo(l[l.Count - 1]) > tolerance || l.Count > 2)
                .Select(l => l.Count == 2 ? new LineCurve(l[0], l[1]) : (Curve)new PolylineCurve(l)).ToArray();
            intersectionPoints = pts.ToArray();
            // Always true in this stub; RhinoCommon's CurveBrep returns false when the
            // intersection fails.
            return true;
        }

        // The section of the brep by the plane: each face's chords, joined into polylines (closed where the section
        // closes). Faces parallel to the plane give nothing.
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) {
            var segs = new List<(Point3d a, Point3d b)>(); var n = plane.ZAxis;
            foreach (var f in brep.faces) {
                double gx = f.plane.XAxis * n, gy = f.plane.YAxis * n, d0 = (f.plane.Origin - plane.Origin) * n, g = Math.Sqrt(gx * gx + gy * gy);
                if (g < 1e-9) continue;
                var ss = new List<double>();
                foreach (var r in f.rings) for (int i = 0; i < r.Count; i++) {
                    var (ax, ay) = f.UV(r[i]); var (bx, by) = f.UV(r[(i + 1) % r.Count]);
                    double da = d0 + gx * ax + gy * ay, db = d0 + gx * bx + gy * by;
                    if ((da < 0) == (db < 0)) continue;
                    double k = da / (da - db), x = ax + k * (bx - ax), y = ay + k * (by - ay);
                    ss.Add((-gy * x + gx * y) / g);
                }
                ss.Sort();
                Point3d At(double s) => f.plane.PointAt(-d0 * gx / (g * g) - s * gy / g, -d0 * gy / (g * g) + s * gx / g);
                for (int i = 0; i + 1 < ss.Count; i += 2) {
                    if (ss[i + 1] - ss[i] <= tolerance) continue;
                    Point3d a = At(ss[i]), b = At(ss[i + 1]);
                    if (!segs.Any(o => (o.a.DistanceTo(a) <= tolerance && o.b.DistanceTo(b) <= tolerance) || (o.a.DistanceTo(b) <= tolerance && o.b.DistanceTo(a) <= tolerance)))
                        segs.Add((a, b));
                }
            }
            intersectionCurves = Curve.JoinCurves(segs.Select(s => new LineCurve(s.a, s.b)), tolerance);
            // Always empty in this stub, and the method always returns true; RhinoCommon's
            // BrepPlane can also report isolated intersection points and returns false on failure.
            intersectionPoints = new Point3d[0];
            return true;
        }
    }
}

namespace Rhino.Geometry {
    public partial class BrepFace {
        // Parameter spans (within [0, 1]) of the segment a-b, lying in the face's plane, that are inside the face or
        // on its boundary.
        internal List<(double t0, double t1)> InsideSpans(Point3d a, Point3d b, double tolerance) {
            var (ax, ay) = UV(a); var (bx, by) = UV(b); double rx = bx - ax, ry = by - ay, rl = Math.Sqrt(rx * rx + ry * ry);
            var ts = new List<double> { 0, 1 };
            if (rl > 0) foreach (var ring in rings) for (int i = 0; i < ring.Count; i++) {
                var (cx, cy) = UV(ring[i]); var (dx, dy) = UV(ring[(i + 1) % ring.Count]);
                double sx = dx - cx, sy = dy - cy, den = rx * sy - ry * sx, wx = cx - ax, wy = cy - ay;
                if (Math.Abs(den) > 1e-12 * rl * Math.Sqrt(sx * sx + sy * sy)) {
                    double t = (wx * sy - wy * sx) / den, u = (wx * ry - wy * rx) / den;
                    if (u >= -1e-9 && u <= 1 + 1e-9) ts.Add(t);
                } else if (Math.Abs(wx * ry - wy * rx) / rl <= tolerance) {
                    ts.Add((wx * rx + wy * ry) / (rl * rl)); ts.Add(((dx - ax) * rx + (dy - ay) * ry) / (rl * rl));
                }
            }
            var sorted = ts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
            var spans = new List<(double, double)>();
            for (int i = 0; i + 1 < sorted.Count; i++) {
                double t0 = sorted[i], t1 = sorted[i + 1];
                if (t1 - t0 < 1e-12) continue;
                if (Classify(a + (t0 + t1) / 2 * (b - a), tolerance) < 0) continue;
                if (spans.Count > 0 && spans[spans.Count - 1].Item2 >= t0) spans[spans.Count - 1] = (spans[spans.Count - 1].Item1, t1);
                else spans.Add((t0, t1));
            }
            return spans;
        }
    }
}
