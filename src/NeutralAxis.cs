/*
 * Builds a neutral-axis brep from the planar faces of refSide, each offset by half the thickness
 * toward the material. Each face gets a plane and a normal oriented so that subtracting it moves
 * inward. The direction is found by a partner face in originalBrep, by the nearer side of
 * otherSide, or by an inside test on originalBrep, tried in that order. Small faces are skipped.
 * The rest get boundaries from NasBoundary.Build plus translated holes, become planar breps, and
 * are joined at growing tolerances. The result is null when no planar face or no piece could be
 * made.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

public static class NeutralAxis {
    public static Brep? Construct(Brep refSide, double thickness,
                                  Brep? originalBrep = null,
                                  Brep? otherSide = null,
                                  IReadOnlyDictionary<int, int>? partners = null,
                                  bool quiet = false) {
        double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
        double offset = thickness / 2;

        var facePlanes = new Dictionary<int, Plane>();
        var faceNormals = new Dictionary<int, Vector3d>();

        for (int i = 0; i < refSide.Faces.Count; i++) {
            var face = refSide.Faces[i];

            // The planarity tolerance is the larger of ten times tol and 0.01 * Units.Inch.
            double tight = Math.Max(tol * 10, 0.01 * Units.Inch);
            if (!face.TryGetPlane(out var plane, tight)) {
                L($"warning: face {i} is not planar, skipping");
                continue;
            }

            var props = AreaMassProperties.Compute(face.DuplicateFace(false));
            if (props == null) {
                L($"warning: face {i} AreaMassProperties failed, skipping");
                continue;
            }

            var centroid = props.Centroid;

            // Closest point on the surface gives us the normal at that point.
            if (!face.ClosestPoint(centroid, out double u, out double v)) {
                L($"warning: face {i} ClosestPoint failed, skipping");
                continue;
            }

            // Evaluate the face normal directly.
            var normal = face.NormalAt(u, v);

            // After this flip the normal follows the face orientation instead of the raw surface
            // direction.
            if (face.OrientationIsReversed) normal = -normal;

            bool partnerResolved = false;
            // The face is matched to the originalBrep face whose centroid is nearest, within 1 *
            // Units.Inch. If partners maps that face, the normal is turned away from the partner's
            // centroid, so subtracting it moves toward the partner.
            if (partners != null && originalBrep != null) {
                int? ofi = null;
                var fProps = AreaMassProperties.Compute(face.DuplicateFace(false));
                if (fProps != null) {
                    int nearest = -1;
                    double bestDist = double.PositiveInfinity;
                    for (int oi = 0; oi < originalBrep.Faces.Count; oi++) {
                        var origNormal = Normals.GetFaceOutwardNormal(originalBrep, oi);
                        if (origNormal == null) continue;
                        var d = fProps.Centroid.DistanceTo(origNormal.Value.Centroid);
                        if (d < bestDist) { bestDist = d; nearest = oi; }
                    }
                    if (nearest >= 0
                        && bestDist < 1.0 * Units.Inch) {
                        ofi = nearest;
                    }
                }

                if (ofi.HasValue
                    && partners.TryGetValue(ofi.Value, out int oti)) {
                    var otherNorm = Normals.GetFaceOutwardNormal(originalBrep, oti);
                    if (otherNorm != null) {
                        var onv = otherNorm.Value;
                        if ((onv.Centroid - centroid) * normal > 0)
                            normal = -normal;
                        partnerResolved = true;
                    }
                }
            }

            if (!partnerResolved) {
                if (otherSide != null) {
                    // ptA and ptB sit half a thickness to each side. If ptB lies nearer to
                    // otherSide, the normal is flipped so the subtracted direction faces
                    // otherSide.
                    var ptA = centroid - normal * offset;
                    var ptB = centroid + normal * offset;
                    if (ptB.DistanceTo(otherSide.ClosestPoint(ptB)) <
                        ptA.DistanceTo(otherSide.ClosestPoint(ptA)))
                        normal = -normal;
                } else if (originalBrep != null) {
                    // The probe half a thickness along the subtracted direction must be inside
                    // originalBrep; otherwise that direction points out of the solid and is
                    // reversed.
                    var probe = centroid - normal * offset;
                    if (!originalBrep.IsPointInside(probe, tol, false))
                        normal = -normal;
                }
            }

            var shifted = plane.Origin - normal * offset;
            // The plane keeps the face's axes and only moves its origin; for example, thickness
            // 0.5 moves it 0.25 along the negated normal.
            facePlanes[i] = new Plane(shifted, plane.XAxis, plane.YAxis);
            faceNormals[i] = normal;
        }

        if (facePlanes.Count < 1) {
            L("error: no planar faces found in ref_side");
            return null;
        }

        L("=== neutral axis construction ===");
        L($"  ref_side has {refSide.Faces.Count} faces, " +
             $"{facePlanes.Count} have offset planes");

        // idxToOrig is used only to label log lines with the matching originalBrep face.
        var idxToOrig = new Dictionary<int, int>();
        if (originalBrep != null) {
            for (int i = 0; i < refSide.Faces.Count; i++) {
                var fProps = AreaMassProperties.Compute(
                    refSide.Faces[i].DuplicateFace(false));
                if (fProps == null) continue;
                var centroid = fProps.Centroid;
                int nearest = -1;
                double bestDist = double.PositiveInfinity;
                for (int oi = 0; oi < originalBrep.Faces.Count; oi++) {
                    var origNormal = Normals.GetFaceOutwardNormal(originalBrep, oi);
                    if (origNormal == null) continue;
                    var d = centroid.DistanceTo(origNormal.Value.Centroid);
                    if (d < bestDist) { bestDist = d; nearest = oi; }
                }
                if (nearest >= 0 && bestDist < 1.0 * Units.Inch) {
                    idxToOrig[i] = nearest;
                }
            }
        }

        // Tiny side/end faces produce degenerate neutral-axis boundaries.
        double minNasArea = thickness * thickness * 2.0;
        // Faces with area below 2·thickness² are skipped. For example, thickness 0.5 gives a 0.5
        // minimum. NasBoundary.Build substitutes a nearby face for these when trimming neighbours.
        var skippedFaces = new HashSet<int>();
        foreach (var fi in facePlanes.Keys) {
            var fp = AreaMassProperties.Compute(refSide.Faces[fi].DuplicateFace(false));
            if (fp != null && fp.Area < minNasArea) skippedFaces.Add(fi);
        }

        var nasPieces = new List<Brep>();
        int built = 0, failed = 0;

        foreach (var fi in facePlanes.Keys) {
            var normal = faceNormals[fi];
            var face = refSide.Faces[fi];
            var faceLabel = idxToOrig.TryGetValue(fi, out int origLabel)
                ? $"face {fi} (orig {origLabel})"
                : $"face {fi}";

            if (face.OuterLoop == null) {
                L($"  {faceLabel}: no outer loop → SKIPPED");
                failed++;
                continue;
            }

            if (skippedFaces.Contains(fi)) {
                var faceArea = AreaMassProperties.Compute(face.DuplicateFace(false))?.Area ?? 0;
                L($"  {faceLabel}: area {faceArea:F4} < {minNasArea:F4} min → SKIPPED (transition face)");
                failed++;
                continue;
            }

            var boundary = NasBoundary.Build(face, fi, facePlanes, faceNormals,
                                                offset, refSide, skippedFaces, tol, originalBrep);

            if (boundary == null) {
                L($"  {faceLabel}: boundary construction failed → SKIPPED");
                failed++;
                continue;
            }

            // Inner loops are shifted by the same vector as the plane and are not trimmed, unlike
            // the outer boundary.
            var translate = new Vector3d(
                -normal.X * offset, -normal.Y * offset, -normal.Z * offset);

            var allCurves = new List<Curve> { boundary };

            int holeCount = 0;
            for (int loopIdx = 0; loopIdx < face.Loops.Count; loopIdx++) {
                var loop = face.Loops[loopIdx];
                if (loop.LoopType == BrepLoopType.Outer) continue;
                var loopCurve = loop.To3dCurve();
                if (loopCurve == null) continue;
                loopCurve = loopCurve.DuplicateCurve();
                loopCurve.Translate(translate.X, translate.Y, translate.Z);
                allCurves.Add(loopCurve);
                holeCount++;
            }

            var piece = FaceClassification.MakePlanar(allCurves, tol);

            // If holes prevent a planar brep, the face is rebuilt from the boundary alone and
            // reported without holes.
            if (piece == null && holeCount > 0) {
                piece = FaceClassification.MakePlanar(new[] { boundary }, tol);
                if (piece != null) holeCount = 0;
            }

            if (piece != null) {
                nasPieces.Add(piece);
                string holeInfo = holeCount > 0 ? $" +{holeCount} holes" : "";
                L($"  {faceLabel}: {face.OuterLoop.Trims.Count} trims{holeInfo} → OK");
                built++;
            } else {
                L($"  {faceLabel}: {face.OuterLoop.Trims.Count} trims → " +
                     $"CreatePlanarBreps FAILED");
                failed++;
            }
        }

        L($"  result: {built} of {built + failed} faces OK");

        if (nasPieces.Count == 0) {
            L("error: could not create any neutral axis faces");
            return null;
        }

        if (nasPieces.Count == 1) return nasPieces[0];

        Brep? joined = null;
        // The first tolerance that yields one single brep wins; any other result moves on to the
        // next scale.
        foreach (int scale in new[] { 1, 10, 100 }) {
            double jt = tol * scale;
            var result = Brep.JoinBreps(nasPieces, jt);
            if (result != null && result.Length == 1) {
                joined = result[0];
                if (scale > 1) L($"  joined at {scale}x tolerance ({jt:F4}\")");
                break;
            }
        }

        // When no single brep forms, the 100× join result, or the raw pieces if that join is
        // empty, is merged into the first piece one at a time. A piece that will not join is
        // logged with the smallest distance between edge start points.
        if (joined == null) {
            var joinAttempt = Brep.JoinBreps(nasPieces, tol * 100);
            var fallback = joinAttempt != null && joinAttempt.Length != 0
                ? joinAttempt
                : nasPieces.ToArray();
            joined = fallback[0];
            for (int k = 1; k < fallback.Length; k++) {
                if (!joined.Join(fallback[k], tol * 100, true)) {
                    double nearestGap = double.PositiveInfinity;
                    for (int ei = 0; ei < joined.Edges.Count; ei++) {
                        for (int oej = 0; oej < fallback[k].Edges.Count; oej++) {
                            var ptA = joined.Edges[ei].PointAtStart;
                            var ptB = fallback[k].Edges[oej].PointAtStart;
                            var gap = ptA.DistanceTo(ptB);
                            if (gap < nearestGap) nearestGap = gap;
                        }
                    }
                    L($"warning: could not join NAS piece {k} " +
                         $"(nearest edge gap={nearestGap:F4}\")");
                }
            }
            if (joined.Faces.Count < nasPieces.Count) {
                L($"warning: NAS join lost faces ({joined.Faces.Count} of {nasPieces.Count} joined)");
            }
        }

        return joined;

        // Local logger; passing quiet as true suppresses all messages.
        void L(string msg) { if (!quiet) Logging.Dbg(msg); }
    }
}
