/*
 * Unrolls a folded sheet-metal part, given as a neutral-axis Brep, into a flat pattern with bend
 * lines and routed ink curves. The algorithm fits a plane to each planar face and treats each edge
 * shared by two clearly non-parallel planar faces as a bend. It then walks the faces breadth-first
 * from a seed face, composing rotations about each bend axis so every reached face lands in the
 * seed plane, while summing a bend-deduction translation per face. The flattened faces are unioned
 * into one outline, holes that span bends are detected and split per face, and bend lines are
 * trimmed to the result. Later stages depend on state the BFS fills in: the per-face transforms,
 * the accumulated shifts, and fields written onto each NasEdgeBend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxreVia.Pillbug
{
    /// <summary>
    /// Core unroll algorithm.
    ///
    /// Takes a neutral-axis Brep of a folded part and produces an unrolled
    /// flat pattern with bend lines, angles, and neutral-axis positions.
    /// </summary>
    public static class Unroll
    {
        /// <summary>
        /// BFS rotation-based unroll of a folded sheet-metal part.
        /// </summary>
        public static UnrollResult ByRotation(
            Brep naBrep,
            IReadOnlyList<InkCurve> inkCurves,
            double thickness,
            int pickedNaFace = 0)
        {
            // Every tolerance below is this working tolerance or a fixed multiple of it (x10,
            // x100), except the plane-fit and shift thresholds, which are tied to inches.
            double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
            int faceCount = naBrep.Faces.Count;

            // --- 1. Fit a plane to each face ---
            var facePlanes = new Dictionary<int, Plane>();
            for (int fi = 0; fi < faceCount; fi++)
            {
                var face = naBrep.Faces[fi];
                // The plane-fit tolerance is at least 0.1 inch or 100 times tol, whichever is
                // larger, so slightly faceted faces still count as planar. A face that fails the
                // fit gets no plane and is excluded from bends, the BFS and all flat output.
                double planeTol = Math.Max(tol * 100, 0.1 * Units.Inch);
                Plane plane;
                if (face.TryGetPlane(out plane, planeTol))
                {
                    // The centroid becomes the plane origin. If area properties cannot be
                    // computed, the plane returned by TryGetPlane is kept unchanged.
                    var faceProps = AreaMassProperties.Compute(face.DuplicateFace(false));
                    if (faceProps != null)
                    {
                        var u = face.Domain(0).Mid;
                        var v = face.Domain(1).Mid;
                        // The normal is sampled at the middle of the parameter domain and reversed
                        // when the face is flipped relative to its surface, giving the face's
                        // outward direction in the Brep.
                        var outwardNormal = face.NormalAt(u, v);
                        if (face.OrientationIsReversed)
                            outwardNormal.Reverse();

                        // Negating the Y axis flips the plane normal (X cross Y) while keeping a
                        // valid frame, so every stored plane normal points outward.
                        plane = new Plane(faceProps.Centroid, plane.XAxis, plane.YAxis);
                        if (plane.Normal * outwardNormal < 0)
                            plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
                    }

                    facePlanes[fi] = plane;
                }
            }

            if (facePlanes.Count < faceCount)
                Logging.Dbg($"  warning: only {facePlanes.Count} of {faceCount} faces have planes");

            // --- 2. Extract bend edges from shared NAS edges ---
            var edgeMap = new Dictionary<(int, int), List<Curve>>();
            var edgeAngles = new Dictionary<(int, int), double>();

            for (int ei = 0; ei < naBrep.Edges.Count; ei++)
            {
                var nasEdge = naBrep.Edges[ei];
                var adjFaces = nasEdge.AdjacentFaces();
                // Only edges with exactly two adjacent faces can be bends; naked and non-manifold
                // edges are skipped.
                if (adjFaces.Length != 2) continue;

                int fa = adjFaces[0], fb = adjFaces[1];
                if (!facePlanes.ContainsKey(fa) || !facePlanes.ContainsKey(fb)) continue;

                var na = facePlanes[fa].Normal;
                var nb = facePlanes[fb].Normal;
                // The dot product is clamped to [-1, 1] so rounding cannot push Acos outside its
                // domain.
                double dot = Math.Max(-1.0, Math.Min(1.0, na * nb));
                // A dot product above 0.99 in magnitude means the normals are within about 8
                // degrees of parallel or antiparallel, so the edge is treated as a seam between
                // coplanar faces, not a bend.
                if (Math.Abs(dot) > 0.99) continue;

                // The pair is ordered so that (3,1) and (1,3) share one key.
                var key = fa < fb ? (fa, fb) : (fb, fa);
                var curve3d = nasEdge.DuplicateCurve();
                if (!edgeMap.TryGetValue(key, out var lst))
                {
                    lst = new List<Curve>();
                    edgeMap[key] = lst;
                }
                lst.Add(curve3d);

                if (!edgeAngles.ContainsKey(key))
                {
                    // The stored angle is 180 minus the angle between the outward normals, rounded
                    // to 0.1 degree. Perpendicular normals (dot 0) give 90, and normals 60 degrees
                    // apart (dot 0.5) give 120. Only the first edge found for a pair sets the
                    // angle.
                    double angleDeg = Math.Round(180.0 - Math.Acos(dot) * 180.0 / Math.PI, 1);
                    edgeAngles[key] = angleDeg;
                }
            }

            // --- 3. Build NasEdgeBend objects ---
            var nasByFace = new Dictionary<int, List<(int NeighborFace, NasEdgeBend Bend, Line AxisLine)>>();
            var allNasBends = new List<NasEdgeBend>();

            // Keys are sorted so bend creation, adjacency order and therefore BFS order are
            // deterministic.
            foreach (var key in edgeMap.Keys.OrderBy(k => k.Item1).ThenBy(k => k.Item2))
            {
                var idxA = key.Item1;
                var idxB = key.Item2;
                var candidates = edgeMap[key];
                // The longest of the pair's edges defines the straight bend axis, from its start
                // point to its end point.
                var longest = candidates.OrderByDescending(c => c.GetLength()).First();
                var axisLine = new Line(longest.PointAtStart, longest.PointAtEnd);
                double angle = edgeAngles[key];

                var nb = new NasEdgeBend
                {
                    EdgeCrv = longest,
                    AllEdges = candidates,
                    Axis = axisLine,
                    Angle = angle,
                    Fa = idxA,
                    Fb = idxB,
                };
                allNasBends.Add(nb);

                // The bend is registered under both faces so the BFS can cross it from either
                // side.
                if (!nasByFace.TryGetValue(idxA, out var la))
                {
                    la = new List<(int, NasEdgeBend, Line)>();
                    nasByFace[idxA] = la;
                }
                la.Add((idxB, nb, axisLine));

                if (!nasByFace.TryGetValue(idxB, out var lb))
                {
                    lb = new List<(int, NasEdgeBend, Line)>();
                    nasByFace[idxB] = lb;
                }
                lb.Add((idxA, nb, axisLine));
            }

            Logging.Dbg($"  {allNasBends.Count} unique face-pair bends from NAS edges");

            // --- 4. BFS rotation ---
            var neighborTransforms = new Dictionary<int, Transform>();
            var visited = new HashSet<int>();

            // The seed is the picked face if it has a plane; otherwise it is the first key of
            // facePlanes. With no planar faces at all, FirstOrDefault yields 0, the check below
            // fails, and null is returned.
            int seedIdx = facePlanes.ContainsKey(pickedNaFace)
                ? pickedNaFace
                : (facePlanes.Keys.FirstOrDefault());

            if (!facePlanes.ContainsKey(seedIdx))
            {
                Logging.Dbg("error: no seed face for BFS");
                return null;
            }

            var seedPlane = facePlanes[seedIdx];
            // The seed keeps the identity transform, so the flat pattern lies in the seed face's
            // own plane, and seedNormal is the reference for every later rotation and side test.
            neighborTransforms[seedIdx] = Transform.Identity;
            var seedNormal = seedPlane.Normal;
            visited.Add(seedIdx);

            // accumulatedShift holds, per face, the vector sum of bend deductions along the BFS
            // path from the seed.
            var accumulatedShift = new Dictionary<int, Vector3d>
            {
                [seedIdx] = Vector3d.Zero,
            };

            var bfsOrder = new List<string> { $"face {seedIdx}" };
            var bfsVisitOrder = new List<int> { seedIdx };

            // Each face is assigned a transform only on first discovery. Where faces form a cycle,
            // the first path found wins, and the bend closing the cycle is not traversed here.
            var q = new Queue<int>();
            q.Enqueue(seedIdx);

            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                var curXf = neighborTransforms[cur];

                // A face with no bends has nothing to expand.
                if (!nasByFace.TryGetValue(cur, out var bends)) continue;

                foreach (var (nfIdx, nasEb, nasLine) in bends)
                {
                    if (visited.Contains(nfIdx)) continue;
                    if (!facePlanes.ContainsKey(nfIdx)) continue;

                    // Transform bend axis corners into flat space
                    var p1f = new Point3d(nasLine.From);
                    var p2f = new Point3d(nasLine.To);
                    p1f.Transform(curXf);
                    p2f.Transform(curXf);
                    nasEb.FlatP1 = new Point3d(p1f);
                    nasEb.FlatP2 = new Point3d(p2f);

                    // Initial BFS rotation: match normals
                    var axisDir = new Vector3d(p2f - p1f);
                    axisDir.Unitize();
                    // The neighbor's normal is carried into the current face's flattened frame
                    // before measuring the rotation still needed.
                    var nv = XformNormal(facePlanes[nfIdx].Normal, curXf);
                    // Both normals are projected onto the plane perpendicular to the axis, so only
                    // the rotation about the axis is measured.
                    var nvP = nv - axisDir * (nv * axisDir);
                    var nsP = seedNormal - axisDir * (seedNormal * axisDir);
                    nvP.Unitize();
                    nsP.Unitize();

                    // Atan2 of the axis-aligned cross product and the cosine gives the signed
                    // angle that rotates nvP onto nsP about axisDir. For example, with the axis
                    // along +X, nvP along +Y and nsP along +Z, the cross product is +X, so the
                    // angle is +90 degrees.
                    double cosA = nvP * nsP;
                    double angle = Math.Atan2(
                        Vector3d.CrossProduct(nvP, nsP) * axisDir, cosA);

                    // Multiply(rotation, curXf) applies curXf first and then the new rotation, so
                    // transforms compound along the BFS path.
                    var nextXf = Transform.Multiply(
                        Transform.Rotation(angle, axisDir, p1f), curXf);
                    // Matching normals alone can leave the neighbor folded over on top of the
                    // current face; the centroid side test below catches that case.
                    double chosenAngle = angle;

                    // Orientation check: compare face centroids
                    var curProps = AreaMassProperties.Compute(naBrep.Faces[cur].DuplicateFace(false));
                    var nfProps = AreaMassProperties.Compute(naBrep.Faces[nfIdx].DuplicateFace(false));
                    var c1m = new Point3d(curProps.Centroid);
                    c1m.Transform(curXf);
                    var c2m = new Point3d(nfProps.Centroid);
                    c2m.Transform(nextXf);

                    // The sign of (axis x (centroid - p1)) . seedNormal tells which side of the
                    // bend line a centroid lies on in the seed plane. The same sign for both faces
                    // means they overlap, so the neighbor is rotated an extra 180 degrees onto the
                    // opposite side.
                    double curSide = Vector3d.CrossProduct(axisDir, new Vector3d(c1m - p1f)) * seedNormal;
                    double nfSide = Vector3d.CrossProduct(axisDir, new Vector3d(c2m - p1f)) * seedNormal;

                    if (curSide * nfSide > 0)
                    {
                        nextXf = Transform.Multiply(
                            Transform.Rotation(angle + Math.PI, axisDir, p1f), curXf);
                        chosenAngle = angle + Math.PI;
                    }

                    neighborTransforms[nfIdx] = nextXf;
                    // The chosen angle is normalized into (-180, 180]; for example, 90 + 180 = 270
                    // degrees becomes -90.
                    double chosenDeg = (chosenAngle * 180.0) / Math.PI;
                    while (chosenDeg > 180.0) chosenDeg -= 360.0;
                    while (chosenDeg <= -180.0) chosenDeg += 360.0;

                    // Compute bend deduction
                    double bdInternal = Math.Abs(chosenDeg);
                    // The deduction is looked up for 180 minus the absolute rotation, so a
                    // 90-degree rotation passes 90 and a 30-degree rotation passes 150. The value
                    // is stored on the bend and reused in stage 7c.
                    double ded = BendDeduction.Compute(180.0 - bdInternal, thickness);
                    nasEb.BendDed = ded;

                    // BFS gap-shift: use post-rotation face centroids
                    var pivot = new Point3d(nfProps.Centroid);
                    pivot.Transform(nextXf);
                    var gapVec = new Vector3d(c1m - pivot);
                    double gapAlongAxis = gapVec * axisDir;
                    var gapPerp = gapVec - axisDir * gapAlongAxis;

                    Vector3d bfsShiftVec;
                    // When the two centroids line up parallel to the axis, the perpendicular
                    // direction is undefined and no shift is applied.
                    if (gapPerp.Length > tol)
                    {
                        gapPerp.Unitize();
                        bfsShiftVec = gapPerp * ded;
                    }
                    else
                    {
                        bfsShiftVec = Vector3d.Zero;
                    }
                    // Shifts compound along the path: a face three bends from the seed carries the
                    // vector sum of three deductions.
                    accumulatedShift[nfIdx] = accumulatedShift[cur] + bfsShiftVec;

                    Logging.Dbg(
                        $"    shift {cur}->{nfIdx}: vec=({bfsShiftVec.X:F4},{bfsShiftVec.Y:F4},{bfsShiftVec.Z:F4}) " +
                        $"cumulative=({accumulatedShift[nfIdx].X:F4},{accumulatedShift[nfIdx].Y:F4},{accumulatedShift[nfIdx].Z:F4})");

                    // FoldZ: bend axis depth along seed normal
                    var foldCenter = new Point3d(nfProps.Centroid);
                    foldCenter.Transform(curXf);
                    double depth = new Vector3d(foldCenter - p1f) * seedNormal;
                    nasEb.FoldZ = depth;
                    nasEb.ChosenAngle = chosenAngle;
                    nasEb.BfsFrom = cur;
                    nasEb.BfsTo = nfIdx;

                    // Marking the face visited when it is enqueued, rather than when it is
                    // dequeued, ensures it cannot be reached and transformed a second time through
                    // another bend.
                    visited.Add(nfIdx);
                    q.Enqueue(nfIdx);
                    bfsVisitOrder.Add(nfIdx);
                    bfsOrder.Add($"face {nfIdx} ({chosenAngle * 180.0 / Math.PI:F1}°)");
                }
            }

            Logging.Dbg("  BFS: " + string.Join(" → ", bfsOrder));
            // Faces the BFS never reached (disconnected, or only connected through non-planar
            // faces) are left out of every later stage.
            if (neighborTransforms.Count < faceCount)
                Logging.Dbg($"  warning: BFS reached {neighborTransforms.Count} of {faceCount} faces");

            // --- 5. Re-transform bend edge endpoints to final flat positions ---
            foreach (var nb in allNasBends)
            {
                // Bends the BFS did not cross, such as those closing a cycle, get flat endpoints
                // from Fa's transform, or Fb's if Fa was not reached. If neither face was reached,
                // the bend keeps no flat points and is skipped from here on.
                if (!nb.FlatP1.HasValue)
                {
                    Transform xform;
                    if (neighborTransforms.TryGetValue(nb.Fa, out xform) ||
                        neighborTransforms.TryGetValue(nb.Fb, out xform))
                    {
                        var ep1 = new Point3d(nb.Axis.From);
                        var ep2 = new Point3d(nb.Axis.To);
                        ep1.Transform(xform);
                        ep2.Transform(xform);
                        nb.FlatP1 = ep1;
                        nb.FlatP2 = ep2;
                    }
                }
            }

            // --- 5a. Compute pre-shift axis endpoints + perpendicular direction ---
            foreach (var nb in allNasBends)
            {
                // PreShift points record the flat axis before stage 7c moves FlatP1 and FlatP2;
                // hole splitting in stage 6.5 relies on these unshifted positions. Perp is
                // seedNormal x axis, the in-plane direction across the bend line.
                if (!nb.FlatP1.HasValue || !nb.FlatP2.HasValue) continue;
                var axisDir = new Vector3d(nb.FlatP2.Value - nb.FlatP1.Value);
                axisDir.Unitize();
                var perp = Vector3d.CrossProduct(seedNormal, axisDir);
                perp.Unitize();
                nb.PreShiftP1 = new Point3d(nb.FlatP1.Value);
                nb.PreShiftP2 = new Point3d(nb.FlatP2.Value);
                nb.AxisDir = axisDir;
                nb.Perp = perp;
            }

            // --- 6. Apply BFS translation shifts to nf pattern ---

            var shiftedFaces = new List<Brep>();
            var shiftedBreps = new Dictionary<int, Brep>();

            var targetNormal = seedNormal;
            Logging.Dbg($"  target normal: ({targetNormal.X:F4},{targetNormal.Y:F4},{targetNormal.Z:F4})");
            for (int fi = 0; fi < faceCount; fi++)
            {
                // Each reached face is copied, flattened, then translated by its accumulated
                // shift. Shifts shorter than 0.0001 inch are treated as zero.
                if (!neighborTransforms.ContainsKey(fi)) continue;
                var flatBrep = naBrep.Faces[fi].DuplicateFace(false);
                flatBrep.Transform(neighborTransforms[fi]);
                if (accumulatedShift.TryGetValue(fi, out var shiftVec) && shiftVec.Length > 0.0001 * Units.Inch)
                    flatBrep.Transform(Transform.Translation(shiftVec));
                shiftedFaces.Add(flatBrep);
                shiftedBreps[fi] = flatBrep;
                var faceProps = AreaMassProperties.Compute(flatBrep);
                string tag = fi == seedIdx ? " (SEED)" : "";
                Logging.Dbg($"    face {fi}: area={faceProps?.Area ?? 0:F1}{tag}");
            }

            // --- 6.5. Detect cross-bend holes ---
            // Project each face to seed plane, join, check which inner loops belong
            // to a face vs which are cross-bend holes (present in the joined
            // projection but not as a hole of any single face)

            var crossBendHoles = new List<Curve>();
            {
                // Project all faces to seed plane
                var projectedFaces = new List<Brep>();
                var projectedFaceIndices = new List<int>();
                // Projecting onto the seed plane removes residual out-of-plane error so joining
                // and merging see coplanar faces. These projected faces are not shifted, which
                // matches the pre-shift bend axes used below.
                var toSeedPlane = Transform.PlanarProjection(facePlanes[seedIdx]);

                for (int fi = 0; fi < faceCount; fi++)
                {
                    if (!neighborTransforms.ContainsKey(fi)) continue;
                    var projBrep = naBrep.Faces[fi].DuplicateFace(false);
                    projBrep.Transform(neighborTransforms[fi]);
                    projBrep.Transform(toSeedPlane);
                    projectedFaces.Add(projBrep);
                    projectedFaceIndices.Add(fi);
                }

                // A single face cannot have a hole spanning a bend, so detection needs at least
                // two faces.
                if (projectedFaces.Count > 1)
                {
                    // Collect hole centroids from individual projected faces
                    // Used later to identify each face's own holes in the merged result
                    var faceHoleCentroids = new List<Rhino.Geometry.Point3d>();
                    foreach (var pb in projectedFaces)
                    {
                        if (pb.Faces.Count > 0)
                        {
                            var bf = pb.Faces[0];
                            for (int li = 0; li < bf.Loops.Count; li++)
                            {
                                var lp = bf.Loops[li];
                                if (lp.LoopType == BrepLoopType.Inner)
                                {
                                    var c = lp.To3dCurve();
                                    if (c != null)
                                    {
                                        var ap = AreaMassProperties.Compute(c);
                                        if (ap != null)
                                            faceHoleCentroids.Add(ap.Centroid);
                                    }
                                }
                            }
                        }
                    }

                    // Try merge all projected faces; if no gaps/shared edges, it stays
                    // as a set of individual faces - this is fine, we extract edges anyway
                    var merged = Brep.JoinBreps(projectedFaces, tol * 10);
                    if (merged != null && merged.Length >= 1)
                    {
                        var joinedBrep = merged[0];
                        // Try progressively larger tolerances to merge coplanar faces
                        bool mergedOk = false;
                        foreach (double mtol in new[] { tol, tol * 10, tol * 100 })
                        {
                            if (joinedBrep.MergeCoplanarFaces(mtol))
                            { mergedOk = true; break; }
                        }
                        if (mergedOk)
                        {
                            // Extract inner loops from merged faces
                            var allLoops = new List<Curve>();
                            for (int fi = 0; fi < joinedBrep.Faces.Count; fi++)
                            {
                                var face = joinedBrep.Faces[fi];
                                for (int li = 0; li < face.Loops.Count; li++)
                                {
                                    var loop = face.Loops[li];
                                    if (loop.LoopType == BrepLoopType.Inner)
                                    {
                                        var c = loop.To3dCurve();
                                        if (c != null) allLoops.Add(c);
                                    }
                                }
                            }

                            // Filter: keep only cross-bend hole loops.
                            // A loop is a cross-bend hole if its centroid does NOT
                            // match any of the individual projected face holes.
                            foreach (var loop in allLoops)
                            {
                                var props = AreaMassProperties.Compute(loop);
                                if (props == null) continue;
                                var loopCentroid = props.Centroid;

                                bool isFaceHole = false;
                                foreach (var fhc in faceHoleCentroids)
                                {
                                    // Coarser than the join tolerance: projection
                                    // arithmetic accumulates float error in the centroids.
                                    if (loopCentroid.DistanceTo(fhc) < tol * 100)
                                    { isFaceHole = true; break; }
                                }
                                if (!isFaceHole)
                                    crossBendHoles.Add(loop);
                            }
                        }
                        else
                        {
                            Logging.Dbg("  warning: MergeCoplanarFaces failed, skipping cross-bend hole detection");
                        }
                    }
                }

                // Per-face BFS shift for cross-bend holes.
                // For each hole, find which pre-shift bend axes it crosses, then
                // split the hole at those points and translate each segment by its
                // parent face's cumulative shift vector. This preserves actual 3D
                // gap geometry near a bend instead of pulling the hole wholesale
                // into the major face.
                var shiftedHoles = new List<Curve>();
                foreach (var hole in crossBendHoles)
                {
                    // Each bend's pre-shift axis is extended 500 units past both ends so a hole
                    // crossing the bend line beyond the edge segment still registers. Only point
                    // intersections are kept; overlaps add no parameters.
                    var hitParams = new List<double>();
                    foreach (var nb in allNasBends)
                    {
                        if (!nb.PreShiftP1.HasValue || !nb.PreShiftP2.HasValue) continue;
                        var axisDir = new Vector3d(nb.PreShiftP2.Value - nb.PreShiftP1.Value);
                        axisDir.Unitize();
                        var axisCurve = new LineCurve(
                            nb.PreShiftP1.Value - axisDir * 500.0,
                            nb.PreShiftP2.Value + axisDir * 500.0);
                        var ix = Intersection.CurveCurve(hole, axisCurve, tol, tol);
                        if (ix != null)
                        {
                            for (int i = 0; i < ix.Count; i++)
                            {
                                var evt = ix[i];
                                if (evt.IsPoint) hitParams.Add(evt.ParameterA);
                            }
                        }
                    }

                    // A hole that crosses no bend axis is kept as it is, without any shift.
                    if (hitParams.Count == 0)
                    {
                        shiftedHoles.Add(hole);
                        continue;
                    }

                    // Parameters are sorted and any within tol of the last kept one are dropped,
                    // so a crossing reported by two bends on the same line does not produce a
                    // zero-length piece. For example, 0.2, 0.2000001 and 0.7 reduce to 0.2 and
                    // 0.7.
                    hitParams.Sort();
                    var dedupParams = new List<double> { hitParams[0] };
                    for (int i = 1; i < hitParams.Count; i++)
                    {
                        if (Math.Abs(hitParams[i] - dedupParams[dedupParams.Count - 1]) > tol)
                            dedupParams.Add(hitParams[i]);
                    }

                    // If splitting returns fewer than two pieces, the hole is kept whole.
                    var segments = hole.Split(dedupParams);
                    if (segments == null || segments.Length < 2)
                    {
                        shiftedHoles.Add(hole);
                        continue;
                    }

                    var shiftedSegments = new List<Curve>();
                    foreach (var seg in segments)
                    {
                        // Each piece is assigned to the projected face nearest its parameter
                        // midpoint and moved by that face's accumulated shift. With the strict
                        // comparison, a tie goes to the earlier face.
                        var segMid = seg.PointAt((seg.Domain.T0 + seg.Domain.T1) / 2.0);
                        int? nearestFi = null;
                        double nearestDist = double.PositiveInfinity;
                        for (int i = 0; i < projectedFaces.Count; i++)
                        {
                            var cp = projectedFaces[i].ClosestPoint(segMid);
                            double d = segMid.DistanceTo(cp);
                            if (d < nearestDist)
                            {
                                nearestDist = d;
                                nearestFi = projectedFaceIndices[i];
                            }
                        }

                        var shiftedSeg = seg.DuplicateCurve();
                        if (nearestFi.HasValue &&
                            accumulatedShift.TryGetValue(nearestFi.Value, out var segShift) &&
                            segShift.Length > 0.0001 * Units.Inch)
                        {
                            shiftedSeg.Transform(Transform.Translation(segShift));
                        }
                        shiftedSegments.Add(shiftedSeg);
                    }

                    // The pieces now have gaps where neighboring faces were shifted differently,
                    // so they are rejoined at 100x tol. Open results are closed at the same
                    // tolerance or dropped. If nothing joins, the unsplit hole is kept.
                    var rejoined = Curve.JoinCurves(shiftedSegments, tol * 100);
                    if (rejoined != null && rejoined.Length > 0)
                    {
                        foreach (var rc in rejoined)
                        {
                            if (rc.IsClosed)
                            {
                                shiftedHoles.Add(rc);
                            }
                            else
                            {
                                var d = rc.DuplicateCurve();
                                if (d.MakeClosed(tol * 100))
                                    shiftedHoles.Add(d);
                            }
                        }
                    }
                    else
                    {
                        shiftedHoles.Add(hole);
                    }
                }

                if (crossBendHoles.Count > 0)
                    Logging.Dbg($"  cross-bend holes: {crossBendHoles.Count} detected, {shiftedHoles.Count} shifted");

                // From here on, crossBendHoles holds the shifted versions.
                crossBendHoles = shiftedHoles;
            }

            // --- 7. Merge outer boundaries, build merged flat pattern ---
            // Each shifted face contributes its outer loop and its own inner loops.
            // To build a clean single boundary, we merge each face's outer loop
            // pairwise via CreateBooleanUnion, then route the cross-bend holes and
            // face holes through CreatePlanarBreps as inner loops.

            var allOuterCurves = new Dictionary<int, Curve>();
            // The hole list starts with the cross-bend holes, and each flattened face's own inner
            // loops are appended to it.
            var holeCurves = new List<Curve>(crossBendHoles);

            foreach (var kvp in shiftedBreps)
            {
                int fi = kvp.Key;
                var flatBrep = kvp.Value;
                // Only the loops of the first face of each single-face Brep are read. A Brep with
                // no faces falls back to joining its edges and keeping the longest joined curve as
                // its outline.
                if (flatBrep.Faces.Count > 0)
                {
                    var bf = flatBrep.Faces[0];
                    for (int li = 0; li < bf.Loops.Count; li++)
                    {
                        var loop = bf.Loops[li];
                        var crv = loop.To3dCurve();
                        if (crv == null) continue;
                        if (loop.LoopType == BrepLoopType.Outer)
                            allOuterCurves[fi] = crv;
                        else if (loop.LoopType == BrepLoopType.Inner)
                            holeCurves.Add(crv);
                    }
                }
                else
                {
                    // No face - fall back to brep edges
                    var edgeCrvs = new List<Curve>();
                    for (int ei = 0; ei < flatBrep.Edges.Count; ei++)
                        edgeCrvs.Add(flatBrep.Edges[ei].DuplicateCurve());
                    var joined = Curve.JoinCurves(edgeCrvs, tol * 10);
                    if (joined != null && joined.Length > 0)
                        allOuterCurves[fi] = joined.OrderByDescending(c => c.GetLength()).First();
                }
            }

            Logging.Dbg($"  extracted {allOuterCurves.Count} outer boundaries, {holeCurves.Count} inner loops (holes)");

            // --- 7b. Merge outer boundaries via pairwise CreateBooleanUnion ---

            Curve mergedBoundary = null;
            if (allOuterCurves.Count > 0)
            {
                // The union starts from the seed's outline, or from the first available outline,
                // and adds faces in BFS visit order, so each new face usually touches the area
                // already merged.
                int unionSeed = allOuterCurves.ContainsKey(seedIdx) ? seedIdx : allOuterCurves.Keys.First();
                mergedBoundary = allOuterCurves[unionSeed];
                int merged = 1;
                foreach (var fi in bfsVisitOrder.Skip(1))
                {
                    if (!allOuterCurves.ContainsKey(fi)) continue;
                    bool ok = false;
                    // Each union is tried at three tolerances. The longest resulting curve becomes
                    // the new boundary, and any smaller separate pieces are discarded. A face that
                    // fails at all three is left out of the outline and logged.
                    foreach (double btol in new[] { tol, tol * 10, tol * 100 })
                    {
                        var bres = Curve.CreateBooleanUnion(
                            new[] { mergedBoundary, allOuterCurves[fi] }, btol);
                        if (bres != null && bres.Length > 0)
                        {
                            mergedBoundary = bres.OrderByDescending(c => c.GetLength()).First();
                            merged++;
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                        Logging.Dbg($"  warning: pairwise union failed for face {fi}");
                }
                Logging.Dbg($"  boundary union: {merged} of {allOuterCurves.Count} faces merged (BFS iterative)");
            }

            Brep flatGeom = null;
            if (mergedBoundary != null)
            {
                var loops = new List<Curve> { mergedBoundary };
                loops.AddRange(holeCurves);
                // The boundary and every hole curve are passed together. Of the resulting planar
                // Breps, the one with the largest area is kept as the flat pattern.
                var planarBreps = Brep.CreatePlanarBreps(loops, tol);
                if (planarBreps != null && planarBreps.Length > 0)
                {
                    flatGeom = planarBreps.OrderByDescending(b =>
                        AreaMassProperties.Compute(b)?.Area ?? 0).First();
                    var chk = AreaMassProperties.Compute(flatGeom);
                    int holeCount = 0;
                    for (int fi = 0; fi < flatGeom.Faces.Count; fi++)
                        for (int li = 0; li < flatGeom.Faces[fi].Loops.Count; li++)
                            if (flatGeom.Faces[fi].Loops[li].LoopType == BrepLoopType.Inner) holeCount++;
                    Logging.Dbg($"  merged flat pattern: area={chk?.Area ?? 0:F1}, {holeCount} holes");
                }
            }

            // --- 7c. Apply separate per-bend axis perpendicular shift ---
            foreach (var nb in allNasBends)
            {
                // Of the bend's two faces, the one with the shorter accumulated shift is chosen.
                // The bend line starts from that face's shift and then moves half a deduction
                // along Perp, toward the side where that face's flattened plane origin lies.
                int a = nb.Fa;
                int b = nb.Fb;
                Vector3d shiftA, shiftB;
                shiftA = accumulatedShift.TryGetValue(a, out shiftA) ? shiftA : Vector3d.Zero;
                shiftB = accumulatedShift.TryGetValue(b, out shiftB) ? shiftB : Vector3d.Zero;
                Vector3d totalShift;
                int childIdx;
                if (shiftA.Length <= shiftB.Length)
                {
                    totalShift = new Vector3d(shiftA);
                    childIdx = a;
                }
                else
                {
                    totalShift = new Vector3d(shiftB);
                    childIdx = b;
                }

                var perp = nb.Perp;
                if (nb.PreShiftP1.HasValue && facePlanes.ContainsKey(childIdx))
                {
                    var childOrig = new Point3d(facePlanes[childIdx].Origin);
                    childOrig.Transform(neighborTransforms[childIdx]);
                    double side = new Vector3d(childOrig - nb.PreShiftP1.Value) * perp > 0 ? 1.0 : -1.0;
                    // A deduction recorded during the BFS is reused. Bends never crossed by the
                    // BFS have zero there, so their deduction is computed from the stored face
                    // angle instead.
                    double ded = nb.BendDed > 0
                        ? nb.BendDed
                        : BendDeduction.Compute(nb.Angle, thickness);
                    // Example: with a deduction of 0.2 and a chosen face whose shift is zero, the
                    // bend line moves 0.1 along plus or minus Perp.
                    totalShift += perp * side * (ded * 0.5);
                }

                if (nb.FlatP1.HasValue)
                    nb.FlatP1 = nb.FlatP1.Value + totalShift;
                if (nb.FlatP2.HasValue)
                    nb.FlatP2 = nb.FlatP2.Value + totalShift;
            }

            Brep trimBrep;
            // Bend lines are trimmed against the merged flat pattern when it exists; otherwise
            // against the joined shifted faces, or the first shifted face if joining fails.
            if (flatGeom != null)
            {
                trimBrep = flatGeom;
            }
            else
            {
                var joinedFaces = Brep.JoinBreps(shiftedFaces, tol * 10);
                trimBrep = joinedFaces != null && joinedFaces.Length > 0 ? joinedFaces[0] : shiftedFaces[0];
            }

            // --- 8. Extract bend lines trimmed to the flat pattern ---

            var flatBendCurves = new List<Curve>();

            foreach (var nb in allNasBends)
            {
                if (!nb.FlatP1.HasValue || !nb.FlatP2.HasValue) continue;

                var p1 = nb.FlatP1.Value;
                var p2 = nb.FlatP2.Value;
                var dirAxis = new Vector3d(p2 - p1);
                dirAxis.Unitize();
                // The bend line is extended 1000 units each way and projected onto the seed plane,
                // so intersecting it with the trim Brep yields exactly the parts lying inside the
                // flat pattern.
                var extP1 = p1 - (dirAxis * 1000.0);
                var extP2 = p2 + (dirAxis * 1000.0);

                var bfCurve = new LineCurve(extP1, extP2);
                var toSeedPlane = Transform.PlanarProjection(facePlanes[seedIdx]);
                bfCurve.Transform(toSeedPlane);

                Curve[] trimOut;
                Point3d[] iPts;
                if (Intersection.CurveBrep(bfCurve, trimBrep, tol, out trimOut, out iPts) &&
                    trimOut != null && trimOut.Length > 0)
                {
                    // A bend line crossing a cutout yields several pieces, and each joined piece
                    // is simplified and stored separately. If the intersection fails, the
                    // untrimmed shifted segment is used instead.
                    var joined = Curve.JoinCurves(trimOut, tol);
                    foreach (var c in (joined != null && joined.Length > 0 ? joined : trimOut))
                    {
                        var simp = c.Simplify(
                            CurveSimplifyOptions.All, tol, tol * 10);
                        var lineCrv = simp ?? c;
                        nb.FlatCurves.Add(lineCrv);
                        flatBendCurves.Add(lineCrv);
                    }
                }
                else
                {
                    var fallback = new LineCurve(p1, p2);
                    nb.FlatCurves.Add(fallback);
                    flatBendCurves.Add(fallback);
                }
            }

            // --- 8b. Transform ink curves to the flat pattern ---

            var xformedInk = new List<Curve>();
            // Ink curves get the same treatment as faces: flattening transform, projection onto
            // the seed plane, then accumulated shift.
            var projXform = Transform.PlanarProjection(facePlanes[seedIdx]);
            foreach (var ic in inkCurves)
            {
                // Route each ink curve to the flat position of whichever face
                // its midpoint lies on, so the ink is not left behind at its
                // 3D position.
                var raw = ic.Curve;
                // The midpoint is measured against the original folded faces, because the ink
                // curves are still in 3D.
                var icMid = raw.PointAt(
                    (raw.Domain.T0 + raw.Domain.T1) / 2.0);

                int? route = null;
                double bestDist = double.PositiveInfinity;
                foreach (var kvp in neighborTransforms)
                {
                    var face = naBrep.Faces[kvp.Key];
                    double u, v;
                    if (!face.ClosestPoint(icMid, out u, out v))
                        continue;
                    var fp = face.PointAt(u, v);
                    double d = icMid.DistanceTo(fp);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        route = kvp.Key;
                    }
                }

                // An ink curve with no reached face to route to is dropped from the output.
                if (route.HasValue)
                {
                    var flat = raw.DuplicateCurve();
                    flat.Transform(neighborTransforms[route.Value]);
                    flat.Transform(projXform);
                    Vector3d shift;
                    if (accumulatedShift.TryGetValue(route.Value, out shift) &&
                        shift.Length > 0.0001 * Units.Inch)
                        flat.Transform(Transform.Translation(shift));
                    xformedInk.Add(flat);
                }
            }

            // Without a merged flat pattern, only the first shifted face is returned as the
            // unrolled geometry.
            Brep unrolled = flatGeom ?? (shiftedFaces.Count > 0 ? shiftedFaces[0] : null);
            if (unrolled == null)
            {
                Logging.Dbg("error: no flat geometry produced");
                return null;
            }

            // Collect ALL curves (outer + inner loops)
            var allBoundaryCurves = new List<Curve>();
            var allHoleCurves = new List<Curve>();
            // Boundary and hole curves are re-read from the final Brep, so they reflect what
            // CreatePlanarBreps actually kept rather than the input loop lists.
            for (int fi = 0; fi < unrolled.Faces.Count; fi++)
            {
                var face = unrolled.Faces[fi];
                for (int li = 0; li < face.Loops.Count; li++)
                {
                    var loop = face.Loops[li];
                    var curveLoop = loop.To3dCurve();
                    if (curveLoop == null) continue;
                    if (loop.LoopType == BrepLoopType.Outer)
                        allBoundaryCurves.Add(curveLoop);
                    else if (loop.LoopType == BrepLoopType.Inner)
                        allHoleCurves.Add(curveLoop);
                }
            }
            Logging.Dbg($"  output curves: {allBoundaryCurves.Count} outside, {allHoleCurves.Count} inside (holes)");

            // The returned bends carry the fields written above: flat and pre-shift points,
            // deductions, chosen angles, FoldZ, BFS endpoints and trimmed flat curves.
            return new UnrollResult(
                unrolled,
                allBoundaryCurves,
                allHoleCurves,
                flatBendCurves,
                xformedInk,
                seedNormal,
               allNasBends,
               neighborTransforms,
               accumulatedShift
           );
        }

        // --- helpers ---

        private static Vector3d XformNormal(Vector3d n, Transform xf)
        {
            // The tip of the vector and the origin are both transformed and then subtracted, so
            // any translation in the transform cancels. The BFS transforms are built only from the
            // identity and rotations, so this yields the rotated unit direction.
            var origin = new Point3d(0, 0, 0);
            var normal = new Point3d(n.X, n.Y, n.Z);
            normal.Transform(xf);
            origin.Transform(xf);
            var d = new Vector3d(normal - origin);
            d.Unitize();
            return d;
        }
    }
}
