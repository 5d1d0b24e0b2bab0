/*
 * Finds the bends of a sheet-metal part in three stages that build on each other. Identify scans
 * the reference-side Brep for two-face edges whose face normals differ, producing one BendInfo
 * with angle, centroids and midpoint per edge. ProjectToNeutralAxis matches each bend's centroids
 * to the nearest faces of the nas Brep and sets its axis line from their plane intersection.
 * DetermineDirections compares the centroid offsets with the picked sheet normal to label each
 * bend UP or DN.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;

namespace IxreVia.Pillbug
{

    public static class Bends
    {
        public static List<BendInfo> Identify(Brep refSide)
        {
            var bends = new List<BendInfo>();

            for (int i = 0; i < refSide.Edges.Count; i++)
            {
                BrepEdge edge = refSide.Edges[i];
                int[] adj = edge.AdjacentFaces();
                // Only edges shared by exactly two faces can be bends; naked and non-manifold
                // edges are skipped.
                if (adj.Length != 2) continue;

                int faceA = adj[0], faceB = adj[1];
                BrepFace fA = refSide.Faces[faceA];
                BrepFace fB = refSide.Faces[faceB];

                // Each face is represented by its area centroid, and its normal is sampled at the
                // surface point closest to that centroid. A curved face therefore contributes one
                // normal taken at that point.
                AreaMassProperties ampA = AreaMassProperties.Compute(fA);
                AreaMassProperties ampB = AreaMassProperties.Compute(fB);
                if (ampA == null || ampB == null) continue;

                Point3d cA = ampA.Centroid;
                Point3d cB = ampB.Centroid;

                bool okA = fA.ClosestPoint(cA, out double uA, out double vA);
                bool okB = fB.ClosestPoint(cB, out double uB, out double vB);
                if (!okA || !okB) continue;

                Vector3d nA = fA.NormalAt(uA, vA);
                Vector3d nB = fB.NormalAt(uB, vB);

                // NormalAt follows the surface parameterization, so it is negated on reversed
                // faces to get the Brep face's outward direction.
                if (fA.OrientationIsReversed) nA = -nA;
                if (fB.OrientationIsReversed) nB = -nB;

                double dot = nA * nB;
                // Clamping keeps Acos defined when rounding pushes the dot product slightly past
                // ±1.
                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                // Normals within about 8.1° of each other (acos 0.99) mean nearly coplanar faces,
                // which are not treated as bends.
                if (dot > 0.99) continue;

                double angleDeg = Math.Acos(dot) * (180.0 / Math.PI);
                // The stored value is the included angle: normals 90° apart give 90.0, and normals
                // 30° apart give 150.0.
                double roundedAngle = Math.Round(180.0 - angleDeg, 1);

                Curve curve3d = edge.DuplicateCurve();
                double midT = (curve3d.Domain.T0 + curve3d.Domain.T1) / 2.0;
                Point3d midPt = curve3d.PointAt(midT);
                Vector3d tangent = curve3d.TangentAt(midT);

                bends.Add(new BendInfo
                {
                    Curve3d = curve3d,
                    Angle = roundedAngle,
                    NormalA = nA,
                    NormalB = nB,
                    CentroidA = cA,
                    CentroidB = cB,
                    MidPt = midPt,
                    Tangent = tangent
                });
            }

            return bends;
        }

        /// <summary>
        /// Mutates each bend in place. The bends need MidPt and the centroids set by Identify, and
        /// nas supplies the faces and edges the axis is projected onto.
        /// </summary>
        public static void ProjectToNeutralAxis(IEnumerable<BendInfo> bendInfos, Brep nas)
        {
            // Index NAS faces up front instead of assuming sheet faces
            // live at 0..n-1. Chamfer faces interleave after each bend's
            // sheet face in the NAS Brep.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var faceCentroids = new Dictionary<int, Point3d>();
            var facePlanes = new Dictionary<int, Plane>();

            for (int faceIdx = 0; faceIdx < nas.Faces.Count; faceIdx++)
            {
                BrepFace face = nas.Faces[faceIdx];

                // Faces whose area properties cannot be computed get no centroid, so no bend can
                // be matched to them.
                AreaMassProperties amp = AreaMassProperties.Compute(face.DuplicateFace(duplicateMeshIfAvailable: false));
                if (amp != null)
                {
                    faceCentroids[faceIdx] = amp.Centroid;
                }

                // The planarity tolerance is the larger of 100 × model tolerance and 0.1 in, so
                // slightly curved faces still yield a plane. Faces that fail get no plane, and
                // bends on them use the fallback below.
                double planeTol = Math.Max(doc.ModelAbsoluteTolerance * 100, 0.1 * Units.Inch);
                if (face.TryGetPlane(out Plane p, planeTol))
                {
                    facePlanes[faceIdx] = p;
                }
            }

            // Only interior edges shared by two faces are candidates for bounding a bend's axis.
            var nasEdges = new List<BrepEdge>();
            for (int i = 0; i < nas.Edges.Count; i++)
            {
                BrepEdge edge = nas.Edges[i];
                if (edge.AdjacentFaces().Length == 2)
                {
                    nasEdges.Add(edge);
                }
            }

            int bendIndex = 0;
            foreach (var bend in bendInfos)
            {
                Point3d midPt = bend.MidPt;
                Point3d cA = bend.CentroidA;
                Point3d cB = bend.CentroidB;

                (int face, double dist) bestA = (-1, double.PositiveInfinity);
                (int face, double dist) bestB = (-1, double.PositiveInfinity);

                // Each reference centroid picks the nas face whose centroid is closest in
                // straight-line distance.
                foreach (var kv in faceCentroids)
                {
                    int faceIdx = kv.Key;
                    Point3d c = kv.Value;

                    double dA = cA.DistanceTo(c);
                    double dB = cB.DistanceTo(c);

                    if (dA < bestA.dist)
                        bestA = (faceIdx, dA);

                    if (dB < bestB.dist)
                        bestB = (faceIdx, dB);
                }

                // If both sides land on the same face, side B is reassigned to the nearest other
                // face so the pair can form a line. With only one centroid available, faceBIdx
                // stays -1.
                if (bestA.face == bestB.face)
                {
                    bestB = (-1, double.PositiveInfinity);
                    foreach (var kv in faceCentroids)
                    {
                        if (kv.Key == bestA.face) continue;
                        double d = cB.DistanceTo(kv.Value);
                        if (d < bestB.dist)
                            bestB = (kv.Key, d);
                    }
                }

                int faceAIdx = bestA.face;
                int faceBIdx = bestB.face;
                bend.NaFaceA = faceAIdx;
                bend.NaFaceB = faceBIdx;

                Line? naLine = null;

                if (faceAIdx >= 0 && faceBIdx >= 0 &&
                    facePlanes.TryGetValue(faceAIdx, out Plane planeA) &&
                    facePlanes.TryGetValue(faceBIdx, out Plane planeB))
                {
                    // Parallel planes produce no intersection line, so the bend drops to the
                    // edge-chord fallback.
                    if (Intersection.PlanePlane(planeA, planeB, out Line intersectLine))
                    {
                        BrepEdge? bestEdge = null;
                        double bestDist = double.PositiveInfinity;

                        // The nas edge whose midpoint is nearest the bend midpoint supplies the
                        // axis extent.
                        foreach (var edge in nasEdges)
                        {
                            Point3d edgeMid = edge.PointAt((edge.Domain.T0 + edge.Domain.T1) / 2.0);
                            double d = midPt.DistanceTo(edgeMid);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                bestEdge = edge;
                            }
                        }

                        // A match within 1.0 model unit trims the unbounded plane intersection to
                        // the projections of that edge's endpoints. Otherwise the reference edge's
                        // own endpoints are projected instead.
                        if (bestEdge != null && bestDist < 1.0)
                        {
                            double t0 = intersectLine.ClosestParameter(bestEdge.PointAtStart);
                            double t1 = intersectLine.ClosestParameter(bestEdge.PointAtEnd);
                            naLine = new Line(intersectLine.PointAt(t0), intersectLine.PointAt(t1));
                        }
                        else
                        {
                            Curve orig = bend.Curve3d;
                            double tOrig0 = intersectLine.ClosestParameter(orig.PointAtStart);
                            double tOrig1 = intersectLine.ClosestParameter(orig.PointAtEnd);
                            naLine = new Line(intersectLine.PointAt(tOrig0), intersectLine.PointAt(tOrig1));
                        }
                    }
                }

                // Without two matched planes, the axis is the straight chord between the reference
                // edge's endpoints, with no offset onto the nas.
                if (naLine == null)
                {
                    Curve orig = bend.Curve3d;
                    naLine = new Line(orig.PointAtStart, orig.PointAtEnd);
                }

                bend.CurveNa = new LineCurve(naLine.Value);
                bend.NaAxis = naLine.Value;

                Logging.Dbg($"  bend {bendIndex}: {bend.Angle.ToString("F1")}° → NAS faces {faceAIdx}↔{faceBIdx}, axis len={naLine.Value.Length.ToString("F2")}\"");
                bendIndex++;
            }
        }

        public static void DetermineDirections(IEnumerable<BendInfo> bendInfos, Vector3d pickedNormal)
        {
            foreach (var bend in bendInfos)
            {
                // Use the two face centroids as interior anchors relative to the bend midpoint.
                // The bend vector should point from the curve toward the material interior.
                Vector3d towardCentroids = new Vector3d(
                    bend.CentroidA - bend.MidPt +
                    (bend.CentroidB - bend.MidPt)
                );

                towardCentroids.Unitize();

                // Compare with picked sheet normal to determine UP/DN
                double dot = towardCentroids * pickedNormal;
                // A dot of exactly zero, including a zero-length sum that Unitize cannot
                // normalize, is labeled DN.
                bend.Direction = (dot > 0.0) ? "UP" : "DN";
            }
        }
    }
}
