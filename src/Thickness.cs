using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace IxreVia.Pillbug
{
    /// <summary>
    /// thickness measurement logic: shooting rays along a face's normal to find the opposite face and
    /// distance, trying multiple strategies, or prompting the user when nothing produces a sensible reading
    /// </summary>
    public static class Thickness
    {
        // the sensible band we accept a ray hit to be, in inches (converted to document units internally)
        // 0.01" floor rejects glancing kisses and sub-millimeter strays; 1" ceiling rejects nearest-leg
        // tunneling on sharp angles and far hits on hollow parts.
        public const double SensibleMinInches = 0.01;
        public const double SensibleMaxInches = 1.0;

        /// <summary>
        /// returns a face of this brep as a planar brep built from its outer loop only, without inner
        /// loops. required for multi-loop faces (extruded circles with holes, etc.) because intersection
        /// treats inner loops as carved-out regions and rays pass through. single-loop faces are returned
        /// as a plain duplicate -- intersection works fine on those either way
        /// </summary>
        public static Brep UntrimFace(BrepFace face)
        {
            Brep source = face.DuplicateFace(false);
            if (source == null) return null;
            // Single-loop faces skip the planar rebuild and keep their trimmed duplicate.
            if (face.Loops.Count <= 1) return source;

            // grow a planar brep from the outer loop; retry with a generous tolerance so
            // floating-point edge drift doesn't abort the creation
            Curve outer3d = face.OuterLoop.To3dCurve();
            if (outer3d == null) return source;

            double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
            // CreatePlanarBreps only works for a planar outer loop. A curved multi-loop face fails
            // both attempts and falls through to the trimmed duplicate.
            Brep[] planars = Brep.CreatePlanarBreps(new[] { outer3d }, tol);
            if (planars == null || planars.Length == 0)
            {
                // Example: a working tolerance of 0.001 retries at 0.1.
                planars = Brep.CreatePlanarBreps(new[] { outer3d }, tol * 100.0);
            }
            if (planars != null && planars.Length > 0) return planars[0];

            // last resort: the plain duplicated face, inner loops and all
            return source;
        }

        /// <summary>
        /// shoots a ray from origin along normal (and its reverse) and collects every intersection point
        /// with another face of the brep. returns distances from origin. both directions are needed because
        /// a face's normal only points one way, but the wall it forms could be to either side of it
        /// </summary>
        public static List<double> ShootThicknessRay(Brep brep, int faceIndex, Point3d origin, Vector3d normal, double tol)
        {
            var hits = new List<double>();
            // document units, used to filter out the ray's own origin and the far miss
            double inchDoc = Units.Inch;

            foreach (var dir in new[] { normal, -normal })
            {
                // start the ray just off the originating face so it doesn't report a hit at distance 0
                Point3d start = origin + dir * (0.001 * inchDoc);
                Point3d end = origin + dir * (2.0 * inchDoc);   // generous range -- filtered by the sensible band after
                var curve = new LineCurve(new Line(start, end));

                // intersect the ray with every other face (untrimmed, so hole-pierced faces still
                // register their hole-facing walls)
                for (int j = 0; j < brep.Faces.Count; j++)
                {
                    if (j == faceIndex) continue;
                    // UntrimFace runs again for every other face in each direction, so one call
                    // does two untrims and two intersections per other face.
                    var untrimmed = UntrimFace(brep.Faces[j]);
                    if (untrimmed == null) continue;
                    Point3d[] pts;
                    Curve[] overlaps;
                    // Overlap curves are ignored; only point hits are counted.
                    if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(curve, untrimmed, tol, out overlaps, out pts)) continue;
                    if (pts == null) continue;
                    foreach (var p in pts)
                    {
                        // Distance is measured from origin, not start, so the 0.001-inch offset is
                        // included in the reported thickness.
                        double d = origin.DistanceTo(p);
                        // reject strays below the sensible floor, leave real wall-to-wall hits alone
                        // so the band filter can decide
                        if (d > SensibleMinInches * inchDoc) hits.Add(d);
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// given a batch of raw ray hits, pick the smallest one inside the sensible band -- distances
        /// above SensibleMax mean something wild was picked up, distances below SensibleMin are for
        /// glancing-kiss bugs. null if nothing is in band (caller should fall through to the next strategy)
        /// </summary>
        private static double? BestThicknessFromHits(IEnumerable<double> hits)
        {
            double inchDoc = Units.Inch;
            // Both bounds are strict, so a hit at exactly 0.01 or 1 inch is rejected.
            var filtered = hits.Where(d => d > SensibleMinInches * inchDoc && d < SensibleMaxInches * inchDoc).ToList();
            // Smallest in-band hit wins, whichever ray direction produced it.
            return filtered.Count == 0 ? null : filtered.Min();
        }

        /// <summary>
        /// measures the wall thickness of a face by shooting a ray along its normal in both directions
        /// across multiple samples. returns the shortest sensible distance it finds, in document units,
        /// or null if none of the strategies produced a hit inside the sensible band
        /// </summary>
        public static double? DetectThickness(Brep brep, int faceIndex)
        {
            double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
            BrepFace face = brep.Faces[faceIndex];

            // phase 1: face centroid, because most face normals are meaningful there and the
            // nearest-along-normal hit through a face's own centroid is almost always the opposite wall.
            // also skip phase 2's grid-sample fallback -- if the centroid'd ray already landed in band,
            // the answer is right and we skip extra intersection calls.
            Brep planar = face.DuplicateFace(false);
            if (planar != null)
            {
                Rhino.Geometry.AreaMassProperties amp = Rhino.Geometry.AreaMassProperties.Compute(planar);
                if (amp != null)
                {
                    Point3d centroid = amp.Centroid;
                    if (face.ClosestPoint(centroid, out double cu, out double cv))
                    {
                        Vector3d normal = face.NormalAt(cu, cv);
                        // ShootThicknessRay fires both ways, so this flip does not change which
                        // hits are found.
                        if (face.OrientationIsReversed) normal = -normal;
                        var cHits = ShootThicknessRay(brep, faceIndex, centroid, normal, tol);
                        Logging.Dbg("  thickness phase 1: centroid hits=[" + string.Join(", ", cHits.Select(h => h.ToString("F4"))) + "]");
                        double? cPicked = BestThicknessFromHits(cHits);
                        if (cPicked != null) return cPicked;
                    }
                }
            }

            // phase 2: on-face samples -- chamfers etc. have weird centroids but their broader surface
            // usually has at least one sample where the ray lines up with the wall behind it. first
            // sample in-band wins (we don't have a cheap "best of all samples" here, that's fine).
            var su = face.Domain(0);
            var sv = face.Domain(1);
            int hitSamples = 0;
            // 5x5 grid at cell centres of the surface domain. Example: a u domain of 0..10 samples
            // u at 1, 3, 5, 7 and 9.
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    double u = su.T0 + (su.T1 - su.T0) * (i + 0.5) / 5.0;
                    double v = sv.T0 + (sv.T1 - sv.T0) * (j + 0.5) / 5.0;

                    // Both interior and boundary points are sampled. Points in holes or outside
                    // the trims are skipped.
                    if (face.IsPointOnFace(u, v) != PointFaceRelation.NotOnFace)
                    {
                        hitSamples++;
                        Point3d origin = face.PointAt(u, v);
                        Vector3d normal = face.NormalAt(u, v);
                        if (face.OrientationIsReversed) normal = -normal;

                        var sampleHits = ShootThicknessRay(brep, faceIndex, origin, normal, tol);
                        double? sampleBest = BestThicknessFromHits(sampleHits);
                        if (sampleBest != null)
                        {
                            Logging.Dbg($"  thickness phase 2: found at sample ({i},{j})");
                            // The first in-band sample returns, so the loop order (u outer, v
                            // inner) decides between samples.
                            return sampleBest;
                        }
                    }
                }
            }
            Logging.Dbg($"  thickness phase 2: {hitSamples} interior samples, no sensible hits");

            // phase 3: when rays through the face interior find nothing sensible, the face is probably
            // narrower than its intended wall dimension in the axis we care about (e.g. a chamfered
            // cap where the face is only ~5% of total stock). fall back to min edge length as a last-
            // ditch reasonable thickness -- prevents the dialog from popping up for bugs that have
            // real-world thickness but misshaped faces
            return DetectThicknessMinEdge(brep, faceIndex);
        }

        /// <summary>
        /// fallback for chamfer-like faces that ray-shooting can't resolve: returns the minimum edge
        /// length among the face's boundary edges as a best-guess thickness, inside the sensible band.
        /// less correct than a real ray hit for weird faces but never less useful than the dialog
        /// </summary>
        private static double? DetectThicknessMinEdge(Brep brep, int faceIndex)
        {
            BrepFace face = brep.Faces[faceIndex];
            var candidateLengths = new List<double>();
            int[] adjacent = face.AdjacentEdges();
            foreach (int ei in adjacent)
            {
                var edge = brep.Edges[ei];
                double len = edge.GetLength();
                candidateLengths.Add(len);
            }
            if (candidateLengths.Count == 0) return null;
            candidateLengths.Sort();
            // Only the shortest edge is tested. If it is out of band the result is null, even when
            // a longer edge would fall inside the band.
            double candidate = candidateLengths[0];
            double inchDoc = Units.Inch;
            if (candidate < SensibleMinInches * inchDoc || candidate > SensibleMaxInches * inchDoc) return null;
            return candidate;
        }

        /// <summary>
        /// asks the user to type a thickness. pre-fills with the detected value if one exists, as a
        /// starting point the user can accept or override. returns null when the prompt is cancelled
        /// </summary>
        public static double? PromptThickness(double? autoThickness)
        {
            double selectedValue;
            Result rc;

            // honor the same sensible band as detection -- a typed value outside it is rejected by the
            // prompt, since it is a signal the user mistyped or the geometry really isn't a bug
            double inchDoc = Units.Inch;
            double minDoc = SensibleMinInches * inchDoc;
            double maxDoc = SensibleMaxInches * inchDoc;

            if (autoThickness.HasValue)
            {
                selectedValue = autoThickness.Value;
                rc = RhinoGet.GetNumber(
                    $"measured thickness: {selectedValue:F4}. enter to accept or type a clean value to override",
                    true,
                    ref selectedValue,
                    minDoc,
                    maxDoc);
            }
            else
            {
                // With nothing detected, the prompt starts at 0.125 inch expressed in document
                // units.
                selectedValue = 0.125 * inchDoc;
                // The min and max bounds make the prompt itself refuse values outside the sensible
                // band.
                rc = RhinoGet.GetNumber(
                    "could not auto-measure thickness. enter thickness",
                    true,
                    ref selectedValue,
                    minDoc,
                    maxDoc);
            }

            // Cancel or any other non-success returns null. Enter with nothing typed keeps the
            // pre-filled value.
            if (rc != Result.Success) return null;
            return selectedValue;
        }
    }
}
