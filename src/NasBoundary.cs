/*
 * Builds one planar closed boundary curve for a face's neutral-axis piece. The starting point is
 * the face's outer trim, translated by the negated normal times offsetDist. With no originalBrep,
 * that translated trim is returned as it is. Otherwise the original brep is sectioned by the
 * face's offset plane, and the contour around the face centroid is picked. That region is trimmed
 * against lines where neighbouring offset planes meet this one, split by the contour pieces, and
 * turned into a polyline whose segments are snapped, flattened and thinned. Each stage falls back
 * to an earlier curve when a geometry call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxreVia.Pillbug;

/// <summary>
/// Builds offset boundary curves for neutral axis surface faces.
/// Translates outer trim loops by the signed centerline offset,
/// then trims against adjacent offset plane intersections.
/// </summary>
public static class NasBoundary {
    /// <returns>Planar closed curve, or null if boundary could not be determined.</returns>
    public static Curve Build(
        BrepFace face,
        int fi,
        IReadOnlyDictionary<int, Plane> facePlanes,
        IReadOnlyDictionary<int, Vector3d> faceNormals,
        double offsetDist,
        Brep refSide,
        HashSet<int> skippedFaces,
        double tol,
        Brep? originalBrep = null) {
        // fi must be a key of faceNormals and facePlanes, or the lookups throw; refSide faces are
        // indexed with the same keys further down.
        var normal = faceNormals[fi];
        // For example, normal (0,0,1) with offsetDist 0.25 gives (0,0,-0.25), the same shift
        // NeutralAxis applies to the plane origin.
        var translate = new Vector3d(
            -normal.X * offsetDist,
            -normal.Y * offsetDist,
            -normal.Z * offsetDist);
        var offsetPlane = facePlanes[fi];

        // Translate outer trim into neutral-axis space.
        var outerLoop3d = face.OuterLoop.To3dCurve();
        if (outerLoop3d == null) return null;
        var centerBoundary = outerLoop3d.DuplicateCurve();
        centerBoundary.Translate(translate.X, translate.Y, translate.Z);
        // An open translated trim becomes null, so every later return of centerBoundary can also
        // return null.
        if (!centerBoundary.IsClosed) centerBoundary = null;

        if (originalBrep == null) return centerBoundary;

        // --- Projected boundary attempt ---

        if (!Intersection.BrepPlane(originalBrep, offsetPlane, tol,
                                    out var crvOut, out var pts))
            return centerBoundary;
        // With no section curves the translated trim is the best available answer.
        if (crvOut == null || crvOut.Length == 0) return centerBoundary;

        // Project the face centroid onto the offset plane.
        var faceBrep = face.DuplicateFace(false);
        var faceAmp = AreaMassProperties.Compute(faceBrep);
        if (faceAmp == null) return centerBoundary;
        // This projected centroid, cap, is the reference point for all later choices: contour
        // containment, which side of each cut to keep, and which trimmed piece wins.
        var cap = offsetPlane.ClosestPoint(faceAmp.Centroid);

        // Keep only contour pieces near the neutral-axis face region.
        var faceBb = faceBrep.GetBoundingBox(true);
        // Inflate grows each side by the amount given, so offsetDist 0.25 widens the box by 1.25
        // in every direction; only a curve's domain midpoint is tested against it.
        faceBb.Inflate(offsetDist * 5);
        var nearby = crvOut.Where(c =>
            faceBb.Contains(c.PointAt((c.Domain.T0 + c.Domain.T1) / 2))
        ).ToArray();
        // If no midpoint falls in the box, all section curves are used rather than none.
        var usable = nearby.Length > 0 ? nearby : crvOut;

        // The unjoined pieces are kept separately for the face split near the end.
        var trimCrvs = usable.ToList();

        // Join nearby contour pieces before testing containment.
        var joined = Curve.JoinCurves(usable, tol * 10);
        // Pieces are joined at ten times tol, so small gaps between section segments still close
        // up.
        if (joined == null || joined.Length == 0) return centerBoundary;

        Curve? regionCrv = null;

        // When several closed contours contain cap, the one with the larger computed area is kept;
        // if either area computation fails, the current choice stays.
        foreach (var jc in joined) {
            if (jc.IsClosed && jc.Contains(cap, offsetPlane, tol)
                == PointContainment.Inside) {
                if (regionCrv == null) {
                    regionCrv = jc;
                } else {
                    var newAmp = AreaMassProperties.Compute(jc);
                    var oldAmp = AreaMassProperties.Compute(regionCrv);
                    if (newAmp != null && oldAmp != null && newAmp.Area > oldAmp.Area) {
                        regionCrv = jc;
                    }
                }
            }
        }

        // Fall back to the nearest closed contour if nothing contains the cap.
        if (regionCrv == null) {
            // No contour contains cap, so the closed contour whose nearest point lies closest to
            // cap is taken instead.
            double bestDist = double.PositiveInfinity;
            foreach (var jc in joined) {
                if (jc.IsClosed
                    && jc.ClosestPoint(cap, out double t)) {
                    var pt = jc.PointAt(t);
                    double d = cap.DistanceTo(pt);
                    if (d < bestDist) { bestDist = d; regionCrv = jc; }
                }
            }
        }

        var boundary = regionCrv ?? centerBoundary;
        // usedContourFallback is true only when no closed contour was chosen, so boundary is the
        // translated trim; later it widens the snap tolerance and skips the adjacency check.
        bool usedContourFallback = regionCrv == null;
        if (boundary == null) return null;

        // Maps a target face index to the line where that face's offset plane meets this face's
        // offset plane.
        var edgeLines = new Dictionary<int, Line>();
        foreach (var trim in face.OuterLoop.Trims) {
            var edge = trim.Edge;
            if (edge == null) continue;
            var adjFaces = edge.AdjacentFaces();
            // Only edges shared by exactly two faces are used; naked and non-manifold edges are
            // ignored.
            if (adjFaces.Length != 2) continue;

            // If both adjacent faces are fi, adjIdx equals fi and the edge is dropped further
            // down.
            int adjIdx = adjFaces[1] == fi ? adjFaces[0] : adjFaces[1];

            int targetIdx = adjIdx;
            // A skipped neighbour is replaced by the non-skipped face with an offset plane whose
            // centroid lies nearest the edge midpoint. If no candidate exists, targetIdx stays
            // skipped and is rejected below.
            if (skippedFaces != null && skippedFaces.Contains(adjIdx)) {
                var mid3d = edge.PointAt(
                    (edge.Domain.T0 + edge.Domain.T1) / 2);

                int? nearest = null;
                double bestDist = double.PositiveInfinity;
                foreach (var ci in facePlanes.Keys) {
                    if (ci == fi || skippedFaces.Contains(ci)) continue;
                    var candidateAmp = AreaMassProperties.Compute(
                        refSide.Faces[ci].DuplicateFace(false));
                    if (candidateAmp != null) {
                        var d = mid3d.DistanceTo(candidateAmp.Centroid);
                        if (d < bestDist) { bestDist = d; nearest = ci; }
                    }
                }
                if (nearest.HasValue) targetIdx = nearest.Value;
            }

            if (targetIdx == fi) continue;
            if (!facePlanes.ContainsKey(targetIdx)) continue;
            if (skippedFaces != null && skippedFaces.Contains(targetIdx)) continue;
            // Each target face contributes one line, even when it shares several edges with this
            // face.
            if (edgeLines.ContainsKey(targetIdx)) continue;

            // Parallel planes have no intersection line, so no entry is made.
            if (Intersection.PlanePlane(facePlanes[fi], facePlanes[targetIdx],
                                        out var line)) {
                edgeLines[targetIdx] = line;
            }
        }

        // With no neighbour lines there is nothing to cut, and the region is returned untrimmed.
        if (edgeLines.Count == 0) return boundary;

        // --- Trim the region face by the adjacent offset planes ---

        var startBrep = Brep.CreatePlanarBreps(new[] { boundary }, tol);
        // A retry at one hundred times tol lets slightly gappy or non-planar boundaries still form
        // a planar brep.
        if (startBrep == null || startBrep.Length == 0) {
            startBrep = Brep.CreatePlanarBreps(new[] { boundary }, tol * 100);
        }
        if (startBrep == null || startBrep.Length == 0) return boundary;

        var result = startBrep[0];

        // cutNormal is perpendicular to both the line and the offset normal, so the cutting plane
        // stands upright on the offset plane and passes through the line. The normal is then
        // turned toward cap. Example: a line along X, cap at (0,2,0) and offset normal Z give X×Z
        // = (0,-1,0). Its dot product with (0,2,0) is -2, so it flips to +Y.
        foreach (var kv in edgeLines) {
            var line = kv.Value;

            var lineDir = new Vector3d(line.Direction);
            lineDir.Unitize();
            var cutNormal = Vector3d.CrossProduct(lineDir, offsetPlane.Normal);
            cutNormal.Unitize();

            var linePoint = line.PointAt(line.ClosestParameter(cap));
            var vToFace = cap - linePoint;
            if (vToFace * cutNormal < 0) cutNormal = -cutNormal;

            var trimPlane = new Plane(linePoint, cutNormal);
            var pieces = result.Trim(trimPlane, tol);
            var oppPlane = new Plane(linePoint, -cutNormal);
            // Both orientations are trimmed, and the piece nearest cap wins; if neither trim
            // yields pieces, result is left unchanged.
            var oppPieces = result.Trim(oppPlane, tol);

            pieces ??= Array.Empty<Brep>();

            var allPieces = pieces.Concat(oppPieces ?? Array.Empty<Brep>()).ToList();
            if (allPieces.Count > 0) {
                Brep? best = null;
                double bestDist = double.PositiveInfinity;
                foreach (var piece in allPieces) {
                    var cp = piece.ClosestPoint(cap);
                    var d = cap.DistanceTo(cp);
                    if (d < bestDist) { bestDist = d; best = piece; }
                }
                if (best != null) result = best;
            }
        }

        // Split by the contour curves and keep the largest piece.
        if (trimCrvs.Count > 0 && result.Faces.Count > 0) {
            // Only the first face is split. Of more than one resulting face, the one with the
            // largest area is kept.
            var split = result.Faces[0].Split(trimCrvs, tol);
            if (split != null && split.Faces.Count > 1) {
                Brep? bestPiece = null;
                double bestArea = 0;
                for (int fi2 = 0; fi2 < split.Faces.Count; fi2++) {
                    var f = split.Faces[fi2].DuplicateFace(false);
                    var splitAmp = AreaMassProperties.Compute(f);
                    if (splitAmp != null && splitAmp.Area > bestArea) {
                        bestArea = splitAmp.Area;
                        bestPiece = f;
                    }
                }
                if (bestPiece != null) result = bestPiece;
            }
        }

        if (result.Faces.Count == 0)
            return boundary;

        // Extract boundary curve and clean it up.
        var rawCurve = result.Faces[0].OuterLoop.To3dCurve();
        if (rawCurve == null || !rawCurve.IsClosed)
            return boundary;

        // Polyline-ize and clean up the curve.
        List<Point3d> cleaned;
        // An exact polyline is used if the curve already is one. Otherwise it is sampled at an
        // angle tolerance of 0.01 and distance tol. If both attempts fail, the raw curve is
        // returned without snapping.
        if (rawCurve.TryGetPolyline(out var polyline)) {
            cleaned = new List<Point3d>(polyline);
        } else {
            var converted = rawCurve.ToPolyline(
                0, 0, 0.01, 0, 0, tol, tol, 10000, true);
            if (converted != null
                && converted.TryGetPolyline(out var converted2)) {
                cleaned = new List<Point3d>(converted2);
            } else {
                return rawCurve;
            }
        }

        if (cleaned.Count < 3)
            return rawCurve;

        // Snap vertices back to nearest offset line.
        for (int i = 0; i < cleaned.Count - 1; i++) {
            // Each segment whose midpoint lies within snapTol of a neighbour line is moved onto
            // that line, provided the segment is nearly parallel to it (absolute cosine at least
            // 0.999). Both endpoints are projected, and the first matching line wins. A moved end
            // point is also the start of the next segment.
            var dir = new Vector3d(
                cleaned[i + 1].X - cleaned[i].X,
                cleaned[i + 1].Y - cleaned[i].Y,
                cleaned[i + 1].Z - cleaned[i].Z);
            if (dir.Length < tol) continue;
            dir.Unitize();

            var mid = new Point3d(
                (cleaned[i].X + cleaned[i + 1].X) / 2.0,
                (cleaned[i].Y + cleaned[i + 1].Y) / 2.0,
                (cleaned[i].Z + cleaned[i + 1].Z) / 2.0);

            // For example, tol 0.001 and offsetDist 0.25 give 0.5 on the fallback path and 0.01
            // otherwise.
            double snapTol = usedContourFallback
                ? Math.Max(tol * 10, offsetDist * 2)
                : tol * 10;

            foreach (var kv in edgeLines) {
                var ln = kv.Value;
                var projR = ln.ClosestParameter(mid);
                if (mid.DistanceTo(ln.PointAt(projR)) > snapTol) continue;

                var lineDir = new Vector3d(ln.Direction);
                lineDir.Unitize();
                if (Math.Abs(dir * lineDir) < 0.999) continue;

                // Only snap where the segment lies within the adjacent face's offset boundary.
                if (!usedContourFallback) {
                    // The neighbour's trim is shifted by its own normal into its offset plane, and
                    // the segment midpoint is projected onto that plane. The snap is skipped when
                    // that point is not inside; a missing or open loop disables the check.
                    var adjLoop = refSide.Faces[kv.Key].OuterLoop.To3dCurve();
                    if (adjLoop != null) {
                        var adjNormal = faceNormals[kv.Key];
                        var adjTranslate = new Vector3d(
                            -adjNormal.X * offsetDist,
                            -adjNormal.Y * offsetDist,
                            -adjNormal.Z * offsetDist);
                        var adjBoundary = adjLoop.DuplicateCurve();
                        adjBoundary.Translate(adjTranslate.X, adjTranslate.Y, adjTranslate.Z);
                        var adjPlane = facePlanes[kv.Key];
                        var midOnAdj = adjPlane.ClosestPoint(mid);
                        if (adjBoundary.IsClosed
                            && adjBoundary.Contains(midOnAdj, adjPlane, tol)
                               != PointContainment.Inside)
                            continue;
                    }
                }

                var r0 = ln.ClosestParameter(cleaned[i]);
                var r1 = ln.ClosestParameter(cleaned[i + 1]);
                cleaned[i] = ln.PointAt(r0);
                cleaned[i + 1] = ln.PointAt(r1);
                break;
            }
        }

        // Project onto the offset plane and close the loop.
        for (int i = 0; i < cleaned.Count; i++) {
            // Projecting removes any drift off the offset plane from snapping. The last point is
            // then forced to equal the first, because the two closing points may have been snapped
            // separately.
            cleaned[i] = offsetPlane.ClosestPoint(cleaned[i]);
        }
        cleaned[cleaned.Count - 1] = new Point3d(cleaned[0].X,
            cleaned[0].Y, cleaned[0].Z);

        // Drop points closer than half the offset distance.
        var final = new List<Point3d> { cleaned[0] };
        // Each point is compared with the last kept point. For offsetDist 0.25, points within
        // 0.125 are dropped.
        for (int i = 1; i < cleaned.Count; i++) {
            if (cleaned[i].DistanceTo(final[final.Count - 1]) > offsetDist * 0.5)
                final.Add(cleaned[i]);
        }

        if (final.Count > 1) {
            // The closing copy of the first point is removed here and added back after the count
            // check.
            if (final[final.Count - 1].DistanceTo(final[0]) < offsetDist * 0.5)
                final.RemoveAt(final.Count - 1);
        }

        // Fewer than three distinct vertices cannot form a region, so the unsnapped curve is
        // returned.
        if (final.Count < 3)
            return rawCurve;

        // Close the loop (first == last point).
        final.Add(new Point3d(final[0].X, final[0].Y, final[0].Z));

        return new PolylineCurve(final);
    }
}
