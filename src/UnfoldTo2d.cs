/*
 * Run drives one unfold from start to finish. It picks a part and a planar face, gets the
 * thickness and classifies the faces. It builds a neutral axis sheet from whichever side yields
 * more faces and unrolls it from the face nearest the picked face. It then turns the rotation data
 * into bend angles and UP/DN directions, and places the bend labels inside offset cut boundaries.
 * Next it writes the 2D curves to sublayers, groups them and adds a 3D copy on the fab layer.
 * ApplySelectPlacement runs only for the "select" location. The picked normal n is shared by
 * direction resolution, label orientation and the plane flip during placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

/// <summary>
/// Unfold a sheet metal part to a 2D flat pattern.
///
/// Validate planar faces → classify sheet/edge faces → join sheet sides → build the neutral axis sheet from the side
/// with more faces → unroll it from the NAS face closest to the picked face → output 2D layers and bend labels
/// grouped together + a copy of the 3D part for the StmtLabeler, then place the result.
/// </summary>
public static class UnfoldTo2d
{
    /// <summary>
    /// Each failed check below logs an "error:" line and returns before any curve or brep is added
    /// to the document, although the thickness attribute may already have been written by then.
    /// </summary>
    public static void Run()
    {
        Logging.Reset();
        RhinoDoc doc = RhinoDoc.ActiveDoc;

        PickedPart? picked = Picker.PickPartAndFace();
        if (picked == null)
            return;

        Brep brep = picked.Brep;
        int faceIndex = picked.FaceIndex;
        Guid objId = picked.ObjectId;

        Rhino.DocObjects.RhinoObject? partObj = doc.Objects.FindId(objId);
        string partName = partObj?.Attributes.Name ?? "(unnamed)";
        string partLayerPath = partObj != null ? doc.Layers[partObj.Attributes.LayerIndex].FullPath : "";

        // Header
        Logging.Dbg("=== unfold-to-2d ===");
        Logging.Dbg($"  pillbug {PillbugVersion.Value}");
        Logging.Dbg($"  doc env: unit={doc.ModelUnitSystem}, abs_tol={doc.ModelAbsoluteTolerance:G}, rel_tol={doc.ModelRelativeTolerance:G}, angle_tol={doc.ModelAngleToleranceDegrees:F2}°");
        Logging.Dbg($"  part: {partName} [layer: {partLayerPath}]");
        Logging.Dbg($"  {brep.Faces.Count} faces total, picked face: index {faceIndex}");

        // The face count is checked before any per-face work, so parts with 0 to 3 faces are
        // rejected without testing planarity.
        if (brep.Faces.Count < 4)
        {
            Logging.Dbg($"error: part has only {brep.Faces.Count} faces -- need at least 4 for sheet metal unfolding");
            return;
        }

        double workingTol = Units.WorkingTol(doc);
        // The tolerance is ten times the working tolerance, floored at 0.01 inch in model units.
        // For example, in millimetres with an absolute tolerance of 0.001, workingTol is
        // max(0.001, 0.254) = 0.254 and planarTol is max(2.54, 0.254) = 2.54.
        double planarTol = Math.Max(workingTol * 10, 0.01 * Units.Inch);
        int planarCount = 0;
        bool pickedPlanar = false;
        // A single pass counts the planar faces and also records whether the picked face is one of
        // them.
        for (int fi = 0; fi < brep.Faces.Count; fi++)
        {
            if (brep.Faces[fi].TryGetPlane(out _, planarTol))
            {
                planarCount++;
                if (fi == faceIndex)
                    pickedPlanar = true;
            }
        }
        if (!pickedPlanar)
        {
            Logging.Dbg("error: picked face is not planar -- pick a flat sheet face, not a curved or edge face");
            return;
        }
        // Passing the picked-face check already guarantees at least one planar face, so this check
        // adds the need for a second one.
        if (planarCount < 2)
        {
            Logging.Dbg($"error: only {planarCount} of {brep.Faces.Count} faces are planar -- this script requires planar sheet metal faces");
            return;
        }
        Logging.Dbg($"  validation: {planarCount}/{brep.Faces.Count} faces planar, picked face OK");

        var normalResult = Normals.GetFaceOutwardNormal(brep, faceIndex);
        if (normalResult == null)
        {
            Logging.Dbg("error: could not compute face normal");
            return;
        }

        Normals.FaceNormal fn = normalResult.Value;
        Point3d faceCentroid = fn.Centroid;
        Vector3d n = fn.Normal;
        Logging.Dbg($"  picked_normal: ({n.X:F4},{n.Y:F4},{n.Z:F4})");

        // A cached 'thk' value skips both detection and the prompt. Otherwise the detected value
        // is only the prompt's default, and the answer is written back so that later runs on the
        // same object skip the prompt.
        double? thickness = ThkAttribute.TryRead(partObj);
        if (thickness != null)
        {
            Logging.Dbg($"thickness: {thickness} (cached from obj 'thk' attribute, detect+prompt skipped)");
        }
        else
        {
            double? thicknessDefault = Thickness.DetectThickness(brep, faceIndex);
            thickness = Thickness.PromptThickness(thicknessDefault);
            if (thickness == null)
                return; // user cancelled

            Logging.Dbg($"thickness: {thickness}");
            ThkAttribute.WriteIfMissing(partObj!, (double)thickness);
        }

        Prompts.PromptDebugMode();
        string location = Prompts.PromptLocation();
        Logging.Dbg($"  location: {location}");

        Logging.Dbg("=== face classification ===");
        FaceClassificationResult fc = FaceClassification.ClassifyFaces(brep, (double)thickness);
        Logging.Dbg($"  {fc.SheetFaces.Count} sheet faces, {fc.EdgeFaces.Count} edge faces");

        // Partner pairs are keyed smaller-index first, so a pair stored as both 3→7 and 7→3 is
        // logged once as "3↔7".
        HashSet<(int, int)> seen = new();
        List<string> pairs = new();
        foreach (int fa in fc.Partners.Keys.OrderBy(p => p))
        {
            int fb = fc.Partners[fa];
            (int, int) key = fa < fb ? (fa, fb) : (fb, fa);
            if (seen.Add(key))
                pairs.Add($"{key.Item1}↔{key.Item2}");
        }
        Logging.Dbg("  partners: " + string.Join(", ", pairs));

        // If the picked face has a partner, recompute its normal from the surface and orient it away from the
        // partner face's centroid.
        if (fc.Partners.TryGetValue(faceIndex, out int partnerIdx))
        {
            var partnerNormal = Normals.GetFaceOutwardNormal(brep, partnerIdx);
            if (partnerNormal != null)
            {
                // Outward = pointing away from the partner face's centroid
                // faceCentroid is AreaMassProperties.Centroid which may not be on surface
                Vector3d toPicked = faceCentroid - partnerNormal.Value.Centroid;
                BrepFace pickedFace = brep.Faces[faceIndex];
                if (pickedFace.ClosestPoint(faceCentroid, out double su, out double sv))
                {
                    Vector3d sn = pickedFace.NormalAt(su, sv);
                    if (sn * toPicked < 0)
                        sn = -sn;
                    n = sn;
                    Logging.Dbg($"  picked_normal (partner-corrected): ({n.X:F4},{n.Y:F4},{n.Z:F4})");
                }
            }
        }

        if (fc.SheetFaces.Count < 2)
        {
            Logging.Dbg("error: need at least 2 sheet faces");
            return;
        }

        SideSplit split = FaceClassification.JoinSheetFaces(brep, fc.SheetFaces, fc.Partners, faceIndex);
        if (split.RefSide == null || split.OtherSide == null)
        {
            Logging.Dbg("error: failed to join sheet faces into sides");
            return;
        }
        Logging.Dbg($"  side A: {split.RefSide.Faces.Count} faces, side B: {split.OtherSide.Faces.Count} faces");

        // Try building NAS from both sides -- the side that survives has a better offset+fillet,
        // so the NAS from that side produces better bend lines.
        Brep? nasFromSideA = NeutralAxis.Construct(split.RefSide, (double)thickness, brep, split.OtherSide, fc.Partners, quiet: true);
        Brep? nasFromSideB = NeutralAxis.Construct(split.OtherSide, (double)thickness, brep, split.RefSide, fc.Partners, quiet: true);
        int facesA = nasFromSideA?.Faces.Count ?? 0;
        int facesB = nasFromSideB?.Faces.Count ?? 0;

        // Use whichever side produced more NAS faces (better mitering), or fall back to refSide
        Brep joinSheet = facesA >= facesB ? split.RefSide : split.OtherSide;
        Brep otherSheet = facesA >= facesB ? split.OtherSide : split.RefSide;
        // The chosen side is built a third time with logging on, and the other side is passed as
        // the opposite sheet.
        Brep? nas = NeutralAxis.Construct(joinSheet, (double)thickness, brep, otherSheet, fc.Partners, quiet: false);
        if (nas == null)
        {
            Logging.Dbg("error: NAS construction failed");
            return;
        }
        // Because the kept side has the larger count, Math.Min gives the face count of the
        // discarded side.
        Logging.Dbg($"  neutral axis: {nas.Faces.Count} faces (other side had {Math.Min(facesA, facesB)})");

        // Ink curves are taken from the chosen side only, not from the other sheet.
        List<InkCurve> inkCurves = InkCurves.Find(joinSheet);
        Logging.Dbg($"  ink curves: {inkCurves.Count}");

        // Pick the NAS face closest to the source face centroid as the unroll source.
        // Stitch3d's deterministic Unroll picks largest-distance-from-origin first; picking closest-to-source keeps
        // the remaining split segments anchored to the source face instead of flying off in random directions.
        int sourceIdx = 0;
        double sourceDist = double.PositiveInfinity;
        for (int i = 0; i < nas.Faces.Count; i++)
        {
            AreaMassProperties? amp = AreaMassProperties.Compute(nas.Faces[i].DuplicateFace(false));
            if (amp != null)
            {
                double distance = faceCentroid.DistanceTo(amp.Centroid);
                if (distance < sourceDist)
                {
                    sourceDist = distance;
                    sourceIdx = i;
                }
            }
        }
        Logging.Dbg("=== unroll ===");
        UnrollResult? unrolled = Unroll.ByRotation(nas, inkCurves, (double)thickness, sourceIdx);
        if (unrolled == null)
        {
            Logging.Dbg("error: unroll failed");
            return;
        }

        List<Curve> outsideCurves = unrolled.OutsideCurves;
        List<Curve> insideCurves = unrolled.InsideCurves;
        List<Curve> flatBend = unrolled.FlatBendCurves;
        List<Curve> flatInkCurves = unrolled.FlatInkCurves;
        List<NasEdgeBend> nasBends = unrolled.NasEdgeBends;
        Brep? flatBrep = unrolled.FlatBrep;

        Logging.Dbg($"  {flatBend.Count} bend lines, {flatInkCurves.Count} ink, cuts: {outsideCurves.Count} outside, {insideCurves.Count} inside");

        // Normalize angles to [0, 180]: 180 - |angle|
        foreach (var eb in nasBends)
        {
            if (eb.ChosenAngle == null)
                continue;
            double degAbs = eb.ChosenAngle.Value * 180.0 / Math.PI;
            while (degAbs > 180) degAbs -= 360;
            while (degAbs <= -180) degAbs += 360;
            double normalized = Math.Round(180 - Math.Abs(degAbs), 1);
            if (Math.Abs(normalized - eb.Angle) > 0.5)
                Logging.Dbg($"    angle from BFS: {eb.Fa}↔{eb.Fb} {eb.Angle:F1}° → {normalized:F1}°");
            eb.Angle = normalized;
        }

        // Resolve fold direction from cross products at each bend line
        double flatNormalAgreement = unrolled.FlatNormal * n;
        foreach (var eb in nasBends)
        {
            // A bend with no FoldZ defaults to UP.
            if (eb.FoldZ == null)
            {
                eb.Direction = "UP";
                continue;
            }
            // The direction is UP only when the product is positive. For example, FoldZ = 0.5 with
            // agreement -1 gives -0.5, so DN; a product of exactly zero also gives DN.
            double signedDot = eb.FoldZ.Value * flatNormalAgreement;
            eb.Direction = signedDot > 0 ? "UP" : "DN";
            Logging.Dbg($"    bend {eb.Fa}↔{eb.Fb}: fold_z={eb.FoldZ.Value:F4} fpd={flatNormalAgreement:F4} signed={signedDot:F4} → {eb.Direction}");
        }

        Logging.Dbg("=== bends ===");
        foreach (var eb in nasBends)
            Logging.Dbg($"  bend: {eb.Angle:F1} {eb.Direction} (NAS faces {eb.Fa}↔{eb.Fb})");

        // The bend count is stored on the part object, and the fab copy later copies it from
        // there.
        BendsAttribute.Write(partObj!, nasBends.Count);

        // Output layers + add curves.
        PillbugSublayers subs = Layers.EnsureSublayers(partLayerPath);
        int markIdx = doc.Layers.FindByFullPath(subs.Mark, -1);
        var markAttrs = new Rhino.DocObjects.ObjectAttributes { LayerIndex = markIdx };

        Curve? outsidePath = null;
        Curve? labelBoundary = null;
        // The outside cut pieces are joined, and the longest joined curve is taken as the outer
        // profile.
        if (outsideCurves.Count > 0)
        {
            Curve[] joined = Curve.JoinCurves(outsideCurves, workingTol);
            if (joined is { Length: > 0 })
            {
                outsidePath = joined.OrderByDescending(c => c.GetLength()).First();
                // If the area cannot be computed, it is treated as infinite, so any closed offset
                // with a computable area is accepted below.
                double ampArea = AreaMassProperties.Compute(outsidePath)?.Area ?? double.PositiveInfinity;

                labelBoundary = outsidePath;
                int[] offsetDirs = [-1, +1];
                // Both offset directions are tried. The first single, closed result with a smaller
                // area is the inward offset, which keeps labels one BendLabelGap inside the
                // profile. If neither qualifies, the profile itself is the boundary.
                for (int oi = 0; oi < offsetDirs.Length; oi++)
                {
                    int direction = offsetDirs[oi];
                    Curve[] offsetResult = outsidePath.Offset(Plane.WorldXY, direction * Labels.BendLabelGap, workingTol, CurveOffsetCornerStyle.Sharp);
                    if (offsetResult == null || offsetResult.Length != 1 || !offsetResult[0].IsClosed)
                        continue;
                    AreaMassProperties? oampArea = AreaMassProperties.Compute(offsetResult[0]);
                    if (oampArea != null && oampArea.Area < ampArea)
                    {
                        labelBoundary = offsetResult[0];
                        break;
                    }
                }
            }
        }


        // For each closed hole loop, the offset that increases the area is kept, which moves the
        // loop one gap out into the material around the hole. Open joined curves are left out of
        // insideLoops.
        List<Curve> insideLoops = new();
        if (insideCurves.Count > 0)
        {
            Curve[]? joinedInside = Curve.JoinCurves(insideCurves, workingTol);
            if (joinedInside != null)
            {
                foreach (Curve c in joinedInside)
                {
                    if (c.IsClosed)
                    {
                        // A failed area computation falls back to 0, so any offset with a positive
                        // area is then accepted.
                        double ampArea = AreaMassProperties.Compute(c)?.Area ?? 0;
                        Curve inOffset = c;
                        int[] offsetDirs = [-1, +1];
                        for (int oi = 0; oi < offsetDirs.Length; oi++)
                        {
                            int direction = offsetDirs[oi];
                            Curve[] offsetResult = c.Offset(Plane.WorldXY, direction * Labels.BendLabelGap, workingTol, CurveOffsetCornerStyle.Sharp);
                            if (offsetResult == null || offsetResult.Length != 1 || !offsetResult[0].IsClosed)
                                continue;
                            AreaMassProperties? oampArea = AreaMassProperties.Compute(offsetResult[0]);
                            if (oampArea != null && oampArea.Area > ampArea)
                            {
                                inOffset = offsetResult[0];
                                break;
                            }
                        }
                        insideLoops.Add(inOffset);
                    }
                }
            }
        }

        // Compute plane from flat brep for label placement.
        Plane sheetPlane;
        // The plane is fitted to the first flat face with a looser tolerance: 100 times the
        // working tolerance, at least 0.1 inch.
        if (flatBrep != null && flatBrep.Faces.Count > 0 &&
            flatBrep.Faces[0].TryGetPlane(out Plane flatPlane, Math.Max(workingTol * 100, 0.1 * Units.Inch)))
        {
            sheetPlane = flatPlane;
        }
        else
        {
            // The fallback plane passes through the world origin with the picked normal.
            sheetPlane = new Plane(Point3d.Origin, n);
        }

        // Labels and bend line processing get a unit-length copy, so later code that reads n is
        // unaffected.
        Vector3d normalUnit = new Vector3d(n);
        normalUnit.Unitize();
        Logging.Dbg($"  label picked_normal: ({normalUnit.X:F4},{normalUnit.Y:F4},{normalUnit.Z:F4})");
        Logging.Dbg($"  outside boundary: {(labelBoundary != null ? "found" : "MISSING")}, {insideLoops.Count} holes");

        // The processed lines replace the raw flatBend curves in the output, and flatBend is used
        // after this only for its count.
        List<Curve> processedLines = BendLines.ProcessBendLines(nasBends, outsidePath, normalUnit, workingTol);
        Logging.Dbg($"  processed bend lines: {processedLines.Count} curves (from {flatBend.Count} raw)");

        List<Guid> allOutputGuids = new();
        List<BoundingBox> placedLabels = new();

        // Bends with no flat curves get no label. Each label uses the bend's longest flat curve,
        // and the same placedLabels list is passed to every call.
        foreach (var eb in nasBends)
        {
            if (eb.FlatCurves.Count == 0)
                continue;

            Curve longestFlat = eb.FlatCurves.OrderByDescending(c => c.GetLength()).First();
            // The angle is rounded to a whole number for the text, so 89.6 with DN becomes "90
            // DN".
            int angleInt = (int)Math.Round(eb.Angle);
            string direction = eb.Direction;
            string label = $"{angleInt} {direction}";

            List<Guid> labelGuids = Labels.PlaceBendLabel(label, longestFlat, normalUnit, labelBoundary, insideLoops, sheetPlane, markAttrs, placedLabels, eb.DashInnerPts).Item1;
            allOutputGuids.AddRange(labelGuids);
            Logging.Dbg($"    label '{label}': {labelGuids.Count} curves placed");
        }

        // Output: pass processed bend lines as flatBend, ink curves to Ink2d, and empty remainder (no checkpoint markers)
        Output.AddOutputResult outResult = Output.AddOutput(outsideCurves, insideCurves, processedLines, flatInkCurves, Array.Empty<Curve>(), subs);
        allOutputGuids.AddRange(outResult.Guids);
        Logging.Dbg($"  {outResult.Count} curves added to sublayers");

        // Grouping happens before the 3D copy is added, so the copy is not in the group but is
        // still moved with the output because it joins allOutputGuids afterwards.
        if (allOutputGuids.Count > 0)
        {
            int groupIdx = doc.Groups.Add();
            foreach (Guid oid in allOutputGuids)
                doc.Groups.AddToGroup(groupIdx, oid);
            Logging.Dbg($"  grouped {allOutputGuids.Count} 2D output curves");
        }

        // Add a copy of the picked 3D part on the fab layer; it is placed together with the 2D output so that
        // StmtLabeler gets a sheet part with a normal in the same orientation as the 2d export part.
        string mirrored = Layers.MirroredHierarchy(partLayerPath);
        // With no mirrored hierarchy the copy goes directly on the Plate layer; otherwise the
        // hierarchy is nested under Plate.
        string fab3dPlateLayer = string.IsNullOrEmpty(mirrored)
            ? "10 - Fab 3D::Plate"
            : $"10 - Fab 3D::Plate::{mirrored}";
        Layers.EnsureLayerExists(doc, fab3dPlateLayer);
        int fabIdx = doc.Layers.FindByFullPath(fab3dPlateLayer, -1);
        var copyAttrs = new Rhino.DocObjects.ObjectAttributes { LayerIndex = fabIdx };

        // Keep the part name so StmtLabeler's drawing tag matches.
        if (!string.IsNullOrEmpty(partName) && partName != "(unnamed)")
            copyAttrs.Name = partName;

        // Mirror the thk/bends metadata onto the fab output so downstream tools see the same values.
        Rhino.DocObjects.RhinoObject? srcObjForAttrs = doc.Objects.FindId(objId);
        // The object is looked up again so that its attributes include the bends count written
        // above. Blank values are not copied.
        if (srcObjForAttrs != null)
        {
            foreach (string key in new[] { ThkAttribute.Key, BendsAttribute.Key })
            {
                string? v = srcObjForAttrs.Attributes.GetUserString(key);
                if (!string.IsNullOrWhiteSpace(v))
                    copyAttrs.SetUserString(key, v);
            }
        }

        // A duplicate is added so that the document object is independent of the picked brep. If
        // the add returns Guid.Empty, the copy is not tracked or moved.
        Guid copyGuid = doc.Objects.AddBrep(brep.DuplicateBrep(), copyAttrs);
        if (copyGuid != Guid.Empty)
        {
            allOutputGuids.Add(copyGuid);
            Logging.Dbg($"  3D copy added to '{fab3dPlateLayer}' as '{copyAttrs.Name}'");
        }

        // Apply placement: either move all output from the sheet plane to world origin or
        // let the user preview-drag it to a picked point.
        if (location != "inplace" && allOutputGuids.Count > 0)
        {
            Plane srcPlane = new(sheetPlane);
            // Negating only the X axis flips the plane normal (X × Y), so the mapping to World XY
            // puts the side that faces the picked normal toward +Z.
            if (srcPlane.Normal * n < 0)
                srcPlane = new Plane(srcPlane.Origin, -srcPlane.XAxis, srcPlane.YAxis);

            if (location == "origin")
            {
                // Move all output from the sheet plane to World XY
                Transform flatCopyXform = Transform.PlaneToPlane(srcPlane, Plane.WorldXY);
                foreach (Guid gid in allOutputGuids)
                    doc.Objects.Transform(gid, flatCopyXform, true);

                Logging.Dbg("  moved to origin (World XY)");
            }
            else if (location == "select")
            {
                ApplySelectPlacement(doc, allOutputGuids, srcPlane);
            }
        }

        doc.Views.Redraw();
        Logging.Flush();
    }

    /// <summary>
    /// Move all output guids from the source plane to World XY, hide the originals while the user previews and
    /// picks a placement point, then restore visibility. On cancel, leaves them at origin.
    /// </summary>
    private static void ApplySelectPlacement(RhinoDoc doc, List<Guid> outputGuids, Plane srcPlane)
    {
        // The first step is the same plane-to-WorldXY move as the "origin" option, so an early
        // return or a cancel leaves the output at the origin.
        Transform origToFlat = Transform.PlaneToPlane(srcPlane, Plane.WorldXY);
        foreach (Guid gid in outputGuids)
            doc.Objects.Transform(gid, origToFlat, true);
        doc.Views.Redraw();

        // The box is built from the geometry after the move. If no object is found, the box stays
        // invalid and placement stops there.
        BoundingBox bbox = BoundingBox.Empty;
        foreach (Guid gid in outputGuids)
        {
            Rhino.DocObjects.RhinoObject? ro = doc.Objects.FindId(gid);
            if (ro != null)
                bbox.Union(ro.Geometry.GetBoundingBox(true));
        }
        if (!bbox.IsValid)
            return;

        // The anchor is the center of the box in XY at Z 0, and the picked point is placed at this
        // spot.
        Point3d bboxCenter = new((bbox.Min.X + bbox.Max.X) / 2, (bbox.Min.Y + bbox.Max.Y) / 2, 0);

        List<Curve> placeCurves = new();
        List<Brep> placeBreps = new();
        // Duplicates of the curves and breps feed the preview, and other geometry types are
        // skipped.
        foreach (Guid gid in outputGuids)
        {
            Rhino.DocObjects.RhinoObject? ro = doc.Objects.FindId(gid);
            if (ro == null)
                continue;
            switch (ro.Geometry)
            {
                case Curve c:
                    placeCurves.Add(c.DuplicateCurve());
                    break;
                case Brep b:
                    placeBreps.Add(b.DuplicateBrep());
                    break;
            }
        }

        // The originals are hidden while the duplicates follow the cursor, so the pattern is not
        // drawn twice.
        foreach (Guid gid in outputGuids)
            doc.Objects.Hide(gid, true);
        doc.Views.Redraw();

        PreviewGetPoint getter = new(placeCurves, placeBreps, bboxCenter);
        getter.SetCommandPrompt("Place flat pattern (bbox center)");
        Rhino.Input.GetResult res = getter.Get();

        // The objects are shown again whatever the get result was, including on cancel.
        foreach (Guid gid in outputGuids)
            doc.Objects.Show(gid, true);

        if (res == Rhino.Input.GetResult.Point)
        {
            Point3d pt = getter.Point();
            // Translating by (picked point - box center) moves the box center onto the picked
            // point. For example, a center at (5,3,0) and a pick at (20,10,0) gives a move of
            // (15,7,0).
            Transform move = Transform.Translation(pt - bboxCenter);
            foreach (Guid gid in outputGuids)
                doc.Objects.Transform(gid, move, true);
            Logging.Dbg($"  placed at user point ({pt.X:F2},{pt.Y:F2},{pt.Z:F2})");
        }
        else
        {
            Logging.Dbg("  placement cancelled, output at origin");
        }
    }
}
