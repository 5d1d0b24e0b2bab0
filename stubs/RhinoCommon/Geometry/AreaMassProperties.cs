// Part of the stand-in for Rhino (RhinoCommon): area and centroid of planar regions.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry {
    public partial class AreaMassProperties {
        public double Area { get; }
        public Point3d Centroid { get; }
        internal AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        // Null for an open or degenerate curve; otherwise the enclosed planar polygon's area and centroid.
        public static AreaMassProperties Compute(Curve closedPlanarCurve) {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            // The curve's points are measured as a polygon here, while Rhino measures the curve
            // itself, arcs included.
            return LoopProperties(closedPlanarCurve.Points, out var area, out var c) && area > 1e-12 ? new AreaMassProperties(area, c) : null;
        }

        // Area (unsigned) and centroid of a planar loop, by a fan of triangles weighted along its Newell normal.
        internal static bool LoopProperties(IList<Point3d> loop, out double area, out Point3d centroid) {
            var pts = Clipping.Open(loop); area = 0; centroid = Point3d.Origin;
            if (pts.Count < 3) return false;
            var n = Clipping.NewellNormal(pts); if (!n.Unitize()) return false;
            double sx = 0, sy = 0, sz = 0, total = 0; var o = pts[0];
            for (int i = 1; i + 1 < pts.Count; i++) {
                double a = Vector3d.CrossProduct(pts[i] - o, pts[i + 1] - o) * n / 2;
                sx += a * (o.X + pts[i].X + pts[i + 1].X) / 3; sy += a * (o.Y + pts[i].Y + pts[i + 1].Y) / 3; sz += a * (o.Z + pts[i].Z + pts[i + 1].Z) / 3;
                total += a;
            }
            if (Math.Abs(total) < 1e-300) return false;
            area = Math.Abs(total); centroid = new Point3d(sx / total, sy / total, sz / total);
            return true;
        }
    }
}
