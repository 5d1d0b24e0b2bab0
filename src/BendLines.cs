/*
 * Turns flattened bend curves into marking geometry by clipping them against the flat outside
 * profile. ProcessBendLines intersects each FlatCurves entry with the profile. It emits either the
 * plain curve, or one diamond plus the curve for a single crossing, or two diamonds plus one line
 * or two dashes between the first and last crossings. MakeDiamond builds the arrows from fixed
 * inch sizes. As a side effect, each bend's DashInnerPts is rebuilt with the inner dash endpoints
 * used for dimensioning.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;

namespace IxreVia.Pillbug {
  public static class BendLines {
    public static double BendDashLength {
      get { return 3.0 * Units.Inch; }
    }

    public static double BendDiamondLength {
      get { return 1.0 * Units.Inch; }
    }

    public static double BendDiamondWidth {
      get { return 0.5 * Units.Inch; }
    }

    // Make a diamond outline at *tip*, oriented along *along* with width perp.
    public static PolylineCurve MakeDiamond(Point3d tip, Vector3d along, Vector3d perp) {
      // The four vertices form a rhombus with one point on tip and the opposite point
      // BendDiamondLength along "along". Both vectors should be unit length for the sizes to hold:
      // with 1 in by 0.5 in, v1 and v3 sit 0.5 in along and 0.25 in to either side.
      double halfW = BendDiamondWidth / 2.0;
      double halfL = BendDiamondLength / 2.0;
      var v0 = tip;
      var v1 = tip + along * halfL + perp * halfW;
      var v2 = tip + along * BendDiamondLength;
      var v3 = tip + along * halfL - perp * halfW;

      // Repeating v0 closes the outline.
      return new PolylineCurve(new[] { v0, v1, v2, v3, v0 });
    }

    /// <summary>
    /// Returns one flat list of output curves. tol serves as both the intersection and the overlap
    /// tolerance, and pn is the sheet normal used to orient the diamond width.
    /// </summary>
    public static List<Curve> ProcessBendLines(
        List<NasEdgeBend> nasEdgeBends,
        Curve outsideCrv,
        Vector3d pn,
        double tol)
    {
        var outCol = new List<Curve>();

        // --- Case 1: outside profile is missing (Simple logic) ---
        if (outsideCrv == null)
        {
            // Without a profile, every flat curve passes through unclipped and DashInnerPts is not
            // touched.
            foreach (var nasEdgeBend in nasEdgeBends)
                outCol.AddRange(nasEdgeBend.FlatCurves);

            return outCol;
        }

        // --- Case 2: Full logic ---
        foreach (var nasEdgeBend in nasEdgeBends)
        {
            // Bends with no flat curves keep whatever DashInnerPts they already had.
            if (nasEdgeBend.FlatCurves.Count == 0) continue;

            // Reset the "DashInnerPts" list for the dimension calculation next step
            nasEdgeBend.DashInnerPts = new List<Point3d>();

            foreach (var c in nasEdgeBend.FlatCurves)
            {
                CurveIntersections inters = Intersection.CurveCurve(c, outsideCrv, tol, tol);

                // --- Case 2A: No intersection ---
                if (inters == null || inters.Count == 0)
                {
                    outCol.Add(c);
                    continue;
                }

                // --- Case 2B: Any intersection(s) ---
                var isecParams = new List<(double param, Point3d pt)>();
                for (int i = 0; i < inters.Count; i++)
                {
                    var ev = inters[i];
                    isecParams.Add((ev.ParameterA, ev.PointA));
                }

                // Sorting by parameter on c makes the first and last entries the extreme crossings
                // along the curve, whatever order the intersector reports them in.
                isecParams.Sort((a, b) => a.param.CompareTo(b.param));

                // --- Case 2B1: Only one intersection found ---
                if (isecParams.Count < 2)
                {
                    var (single, ptA) = isecParams[0];

                    double mid = (c.Domain.T0 + c.Domain.T1) / 2.0;
                    var tangent = c.TangentAt(single);
                    tangent.Unitize();

                    var dir = c.TangentAt(mid);
                    double d = dir.X * tangent.X + dir.Y * tangent.Y + dir.Z * tangent.Z;

                    // The diamond points from the crossing toward the curve's middle. On a
                    // straight line d is positive, so a crossing before mid uses the forward
                    // tangent and one after mid uses the reversed tangent; a negative d flips both
                    // choices.
                    Vector3d along;
                    if (single < mid) along = d > 0 ? tangent : -tangent;
                    else along = d > 0 ? -tangent : tangent;

                    // When along is parallel to pn the cross product is near zero, so world Y is
                    // used as the fallback axis for the width.
                    var perp = Vector3d.CrossProduct(along, pn);
                    if (perp.Length < 1e-6)
                        perp = Vector3d.CrossProduct(along, new Vector3d(0, 1, 0));
                    perp.Unitize();

                    // The full curve is kept unclipped next to its single diamond.
                    outCol.Add(MakeDiamond(ptA, along, perp));
                    outCol.Add(c);
                    continue;
                }

                // --- Case 2B2: Two or more intersections ---
                var (p0, s0) = isecParams[0];
                var (_, sn) = isecParams[isecParams.Count - 1];

                var tangent0 = c.TangentAt(p0);
                tangent0.Unitize();

                var dispVec = sn - s0;
                // Flipping tangent0 makes dir1 point from the first crossing toward the last, so
                // both diamonds and dashes aim inward.
                if (tangent0 * dispVec < 0) tangent0 = -tangent0;

                var dir1 = new Vector3d(tangent0);
                var dir2 = -dir1;

                var perp0 = Vector3d.CrossProduct(dir1, pn);
                if (perp0.Length < 1e-6)
                    perp0 = Vector3d.CrossProduct(dir1, new Vector3d(0, 1, 0));
                perp0.Unitize();

                double dist = s0.DistanceTo(sn);

                outCol.Add(MakeDiamond(s0, dir1, perp0));
                outCol.Add(MakeDiamond(sn, dir2, perp0));

                // Crossings at most two dash lengths (6 in) apart are joined by one line. For
                // example, 5 in apart gives a single line, with DashInnerPts holding sn then s0.
                // At 10 in apart, two 3 in dashes run inward from each end, leaving a 4 in gap,
                // and their inner ends are recorded.
                if (dist <= 2 * BendDashLength)
                {
                    outCol.Add(new LineCurve(s0, sn));
                    nasEdgeBend.DashInnerPts.Add(sn);
                    nasEdgeBend.DashInnerPts.Add(s0);
                }
                else
                {
                    var endA = s0 + dir1 * BendDashLength;
                    var endB = sn + dir2 * BendDashLength;

                    outCol.Add(new LineCurve(s0, endA));
                    outCol.Add(new LineCurve(sn, endB));
                    nasEdgeBend.DashInnerPts.Add(endA);
                    nasEdgeBend.DashInnerPts.Add(endB);
                }
            }
        }

        return outCol;
    }
  }
}
