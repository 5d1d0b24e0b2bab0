/*
 * Splits a solid brep of roughly uniform thickness into its two broad sheet sides and the narrow
 * faces between them. ClassifyFaces casts short rays from each face centroid along its outward
 * normal and pairs faces whose hits lie near the given thickness. Paired faces become sheet faces
 * and the rest become edge faces. JoinSheetFaces takes that result, two-colors the sheet faces,
 * and joins each color into one brep via JoinSide. IdentifyReferenceSide can reorder the two sides
 * by distance to the picked face, and MakePlanar builds a planar brep from boundary curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

public static class FaceClassification
{
    public static FaceClassificationResult ClassifyFaces(Brep brep, double thickness)
    {
        double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
        // A hit counts as the opposite face when its distance from the centroid is within 20% of
        // thickness. For thickness 0.125 that accepts distances strictly between 0.1 and 0.15.
        double tThickTol = thickness * 0.2;

        // The centroid, outward normal and untrimmed copy of each face are computed once, since
        // the pairing loop reads every face's data for every other face. Faces whose normal cannot
        // be found keep null entries.
        var faceData = new (Point3d? Centroid, Vector3d? Normal)[brep.Faces.Count];
        var untrimmed = new Brep[brep.Faces.Count];
        for (int i = 0; i < brep.Faces.Count; i++) {
            var fn = Normals.GetFaceOutwardNormal(brep, i);
            faceData[i] = fn is null ? (null, null) : (fn.Value.Centroid, fn.Value.Normal);
            untrimmed[i] = Thickness.UntrimFace(brep.Faces[i]);
        }

        var sheetSet = new HashSet<int>();
        var partners = new Dictionary<int, int>();

        // A face already paired is not used as a ray source again, but it stays a candidate target
        // j for later sources.
        for (int i = 0; i < brep.Faces.Count; i++) {
            if (sheetSet.Contains(i))
                continue;
            var data = faceData[i];
            var (p0Maybe, nOutMaybe) = data;
            if (p0Maybe is null || nOutMaybe is null) {
                Logging.Dbg($"  face {i}: no centroid/normal, skipping");
                continue;
            }
            var p0 = p0Maybe.Value;
            var nOut = nOutMaybe.Value;

            bool found = false;
            double? fallbackT = null;
            int? fallbackJ = null;
            double? fallbackDot = null;

            // The outward direction is tried first and then the reverse. Once a partner is found,
            // the reverse direction is skipped.
            foreach (var dir in new[] { nOut, -nOut }) {
                if (found)
                    break;
                double scale = Units.Inch;
                // Only hits between 0.001 and 2 times Units.Inch from the centroid along dir can
                // be found.
                var p1 = p0 + dir * (0.001 * scale);
                var p2 = p0 + dir * (2.0 * scale);
                var rayCurve = new LineCurve(new Line(p1, p2));

                for (int j = 0; j < brep.Faces.Count; j++) {
                    if (i == j)
                        continue;
                    var otherUntrimmed = untrimmed[j];
                    if (otherUntrimmed is null)
                        continue;
                    if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(rayCurve, otherUntrimmed, tol, out _, out var intersections) ||
                        intersections is null || intersections.Length == 0)
                        continue;

                    foreach (var pInt in intersections) {
                        // Distance is measured from the centroid itself, not from p1, so it
                        // compares directly with thickness.
                        double t = p0.DistanceTo(pInt);
                        if (Math.Abs(t - thickness) < tThickTol) {
                            // A near-thickness hit on a face whose normal makes an angle between
                            // 60 and 120 degrees with this one (absolute dot below 0.5) is treated
                            // as a side wall, not a partner. It is only kept as a fallback and
                            // scanning continues. A face j with no normal gives a null dot, so it
                            // can still be accepted.
                            double? dot = faceData[j].Normal is Vector3d nJ ? nOut * nJ : null;
                            if (dot is not null && Math.Abs(dot.Value) < 0.5) {
                                if (fallbackT is null || Math.Abs(t - thickness) < Math.Abs(fallbackT.Value - thickness)) {
                                    fallbackT = t;
                                    fallbackJ = j;
                                    fallbackDot = dot.Value;
                                }
                                continue;
                            }
                            sheetSet.Add(i);
                            sheetSet.Add(j);
                            // partners keeps the first pairing of each face. A face matched again
                            // by a later source keeps its earlier partner, while sheetSet still
                            // gains both faces.
                            if (!partners.ContainsKey(i)) partners[i] = j;
                            if (!partners.ContainsKey(j)) partners[j] = i;
                            Logging.Dbg($"  face {i} <-> face {j}: partner at {t:F4}\"");
                            found = true;
                            break;
                        }
                        // Hits outside the thickness window only update the fallback, which is the
                        // hit closest to thickness and is used solely in the debug message below.
                        if (fallbackT is null || Math.Abs(t - thickness) < Math.Abs(fallbackT.Value - thickness)) {
                            fallbackT = t;
                            fallbackJ = j;
                            double? fdot = faceData[j].Normal is Vector3d nJ ? nOut * nJ : null;
                            fallbackDot = fdot;
                        }
                    }
                    if (found) break;
                }
            }

            if (!found && fallbackT is not null) {
                Logging.Dbg($"  face {i}: no partner (best: face {fallbackJ} dist={fallbackT:F4}\" dot={(fallbackDot is null ? "?" : fallbackDot.Value.ToString("F2"))})");
            } else if (!found) {
                Logging.Dbg($"  face {i}: no partner (no ray hits)");
            }
        }

        var sheetFaces = sheetSet.OrderBy(x => x).ToList();
        // Every face not in sheetSet is an edge face, including faces skipped for a missing
        // centroid or normal.
        var edgeFaces = Enumerable.Range(0, brep.Faces.Count).Where(i => !sheetSet.Contains(i)).ToList();

        return new FaceClassificationResult(sheetFaces, edgeFaces, partners);
    }

    /// <summary>
    /// Breadth-first two-coloring: each uncolored sheet face seeds color 0, its partner gets the
    /// opposite color, and sheet faces sharing an edge get the same color. Conflicts are only
    /// logged, so the first color assigned stays.
    /// </summary>
    public static SideSplit JoinSheetFaces(Brep brep, List<int> sheetFaces, Dictionary<int, int> partners, int pickedFaceIndex)
    {
        double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
        var color = new Dictionary<int, int>();
        foreach (var seed in sheetFaces) {
            if (color.ContainsKey(seed))
                continue;
            color[seed] = 0;
            var dq = new Queue<int>();
            dq.Enqueue(seed);
            while (dq.Count > 0) {
                var fi = dq.Dequeue();
                if (partners.TryGetValue(fi, out var p)) {
                    if (color.TryGetValue(p, out var pc)) {
                        if (pc == color[fi])
                            Logging.Dbg($"warning: conflict coloring face {fi} and {p} (both side {color[fi]})");
                    } else {
                        color[p] = 1 - color[fi];
                        dq.Enqueue(p);
                    }
                }
                foreach (var ei in brep.Faces[fi].AdjacentEdges()) {
                    foreach (var nf in brep.Edges[ei].AdjacentFaces()) {
                        // Edge faces are not followed, so same-color spreading never crosses the
                        // narrow faces between the two sides.
                        if (nf == fi || !sheetFaces.Contains(nf))
                            continue;
                        if (color.TryGetValue(nf, out var nc)) {
                            if (nc != color[fi])
                                Logging.Dbg($"warning: conflict coloring face {fi} and {nf} (sides {color[fi]} and {nc})");
                        } else {
                            color[nf] = color[fi];
                            dq.Enqueue(nf);
                        }
                    }
                }
            }
        }

        // The picked face's color defines side A. If the picked face was never colored, side A is
        // color 0.
        int refColor = color.TryGetValue(pickedFaceIndex, out var rc) ? rc : 0;

        var sideAFaces = sheetFaces.Where(fi => (color.TryGetValue(fi, out var c) ? c : 0) == refColor).ToList();
        var sideBFaces = sheetFaces.Where(fi => (color.TryGetValue(fi, out var c) ? c : 0) != refColor).ToList();

        Logging.Dbg($"  side A (ref): [{string.Join(", ", sideAFaces)}] ({sideAFaces.Count} faces)");
        Logging.Dbg($"  side B:       [{string.Join(", ", sideBFaces)}] ({sideBFaces.Count} faces)");

        // A failed split returns a SideSplit with both sides null, as does a failed join below.
        if (sideAFaces.Count == 0 || sideBFaces.Count == 0) {
            Logging.Dbg($"error: could not split sheet faces into 2 sides (A={sideAFaces.Count}, B={sideBFaces.Count})");
            return new SideSplit(null, null);
        }

        var sideAJoined = JoinSide(brep, sideAFaces, tol);
        var sideBJoined = JoinSide(brep, sideBFaces, tol);

        if (sideAJoined is null || sideBJoined is null) {
            Logging.Dbg("error: failed to join sheet faces into sides");
            return new SideSplit(null, null);
        }

        return new SideSplit(sideAJoined, sideBJoined);
    }

    /// <summary>
    /// Joins copies of the given faces into one brep in escalating steps. First comes a plain join
    /// at tol, then a rejoin of the resulting pieces at ten times tol. Last, the remaining pieces
    /// are merged into the first with Brep.Join at ten times tol, logging each piece that fails.
    /// Returns null only when no face could be duplicated.
    /// </summary>
    private static Brep JoinSide(Brep brep, List<int> indices, double tol)
    {
        var pieces = new List<Brep>();
        foreach (var fi in indices) {
            var face = brep.Faces[fi].DuplicateFace(false);
            if (face is not null)
                pieces.Add(face);
        }
        if (pieces.Count == 0)
            return null;
        if (pieces.Count == 1)
            return pieces[0];

        var joined = Brep.JoinBreps(pieces, tol);
        if (joined is not null && joined.Length == 1)
            return joined[0];

        if (joined is not null && joined.Length > 1) {
            var joined2 = Brep.JoinBreps(joined, tol * 10);
            if (joined2 is not null && joined2.Length == 1)
                return joined2[0];
            // If the second join produced nothing, the pieces from the first join are merged
            // instead.
            var pieces2 = joined2 is not null && joined2.Length > 0 ? joined2 : joined;
            var merged = pieces2[0];
            for (int pi = 1; pi < pieces2.Length; pi++) {
                if (!merged.Join(pieces2[pi], tol * 10, true))
                    Logging.Dbg($"  warning: JoinSide force-merge failed for piece {pi}/{pieces2.Length - 1} -- joined brep may be malformed");
            }
            return merged;
        }
        // When JoinBreps returns null or an empty array, only the first face copy is returned.
        return pieces[0];
    }

    /// <summary>
    /// Orders the sides so the first is the one nearer the picked face's centroid, with ties going
    /// to sideA. Example: distances 0.0 and 0.125 keep the order, while 0.125 and 0.0 swap it.
    /// Without a centroid for the picked face, the order is unchanged.
    /// </summary>
    public static SideSplit IdentifyReferenceSide(Brep sideA, Brep sideB, Brep brep, int pickedFaceIndex)
    {
        var nref = Normals.GetFaceOutwardNormal(brep, pickedFaceIndex);
        if (nref is null) {
            return new SideSplit(sideA, sideB);
        }

        var refCentroid = nref.Value.Centroid;
        double dA = sideA.ClosestPoint(refCentroid).DistanceTo(refCentroid);
        double dB = sideB.ClosestPoint(refCentroid).DistanceTo(refCentroid);

        if (dA <= dB) {
            return new SideSplit(sideA, sideB);
        } else {
            return new SideSplit(sideB, sideA);
        }
    }

    /// <summary>
    /// Retries with a hundred times the tolerance if the first attempt yields nothing. Returns only
    /// the first brep produced, or null when both attempts fail.
    /// </summary>
    public static Brep MakePlanar(IEnumerable<Curve> curves, double tol)
    {
        var list = curves.ToArray();
        var planar = Brep.CreatePlanarBreps(list, tol);
        if (planar is null || planar.Length == 0) {
            planar = Brep.CreatePlanarBreps(list, tol * 100);
        }
        if (planar is null || planar.Length == 0)
            return null;
        return planar[0];
    }
}
