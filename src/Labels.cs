using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

/// <summary>Fixed-size (1-inch) bend labels — geometry pipeline: vector-curve text,
/// placement checks against the outline, and the place-with-fallback decision.</summary>
public static class Labels
{
    /// <summary>Label text height (1 in) — a FIXED size, independent of bend length.</summary>
    public static double BendLabelHeight => 1.0 * Units.Inch;
    /// <summary>Clear air between a label and the bend line.</summary>
    public static double BendLabelGap => 0.125 * Units.Inch;
    /// <summary>Floor for label shrink-to-fit.</summary>
    public static double BendLabelMinHeight => 0.3 * Units.Inch;

    /// <summary>A placed label must sit on solid material: its bbox corners plus center all
    /// inside the outside outline and outside every inner outline.</summary>
    public static bool LabelFits(IReadOnlyList<Curve> labelCurves, Curve? outsideCrv, IReadOnlyList<Curve> insideCrvs, Plane plane, double tol)
    {
        // Returning false sends PlaceBendLabel on to its next candidate.
        if (labelCurves.Count == 0 || outsideCrv == null)
        {
            return false;
        }

        var bb = BoundingBox.Empty;
        foreach (var c in labelCurves)
        {
            bb.Union(c.GetBoundingBox(true));
        }

        if (!bb.IsValid)
        {
            return false;
        }
        var mn = bb.Min;
        var mx = bb.Max;
        // Only these five points are tested. The glyph strokes themselves are never intersected
        // with the outlines.
        var probes = new Point3d[]
        {
            new Point3d(mn.X, mn.Y, mn.Z),
            new Point3d(mx.X, mn.Y, mn.Z),
            new Point3d(mx.X, mx.Y, mn.Z),
            new Point3d(mn.X, mx.Y, mn.Z),
            new Point3d((mn.X + mx.X) / 2.0, (mn.Y + mx.Y) / 2.0, (mn.Z + mx.Z) / 2.0)
        };
        foreach (var pt in probes)
        {
            // A probe on the outline (not strictly inside) rejects the label.
            if (outsideCrv.Contains(pt, plane, tol) != PointContainment.Inside)
            {
                return false;
            }
            foreach (var ic in insideCrvs)
            {
                if (ic.Contains(pt, plane, tol) == PointContainment.Inside)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Builds one label: text centered in XY, then framed onto the target plane.
    /// Returns the curves.</summary>
    public static List<Curve> MakeLabelAtPlane(string text, double textHeight, Plane targetPlane)
    {
        var flatPlane = Plane.WorldXY;
        var curves = StencilGlyphs.RenderText(text, textHeight);
        if (curves.Count == 0)
        {
            return curves;
        }
        var tbb = BoundingBox.Empty;
        foreach (var c in curves)
        {
            tbb.Union(c.GetBoundingBox(true));
        }
        if (!tbb.IsValid)
        {
            return new List<Curve>();
        }
        // Only X and Y are centred, so the text's centre lands on the target plane's origin.
        var centerT = Transform.Translation(-((Vector3d)new Point3d(
            (tbb.Min.X + tbb.Max.X) / 2.0, (tbb.Min.Y + tbb.Max.Y) / 2.0, 0.0)));
        // centerT is applied first, then the plane mapping.
        var mapT = Transform.PlaneToPlane(flatPlane, targetPlane) * centerT;
        foreach (var c in curves)
        {
            c.Transform(mapT);
        }
        return curves;
    }

    /// <summary>Text plane for a bend label given the bend's start point, cross-bend direction,
    /// and panel normal. Its x-axis is bendDir and its y-axis pn × bendDir (world Z × bendDir
    /// when that is degenerate). When the plane's normal opposes pn, the x-axis is reversed.</summary>
    public static Plane BuildBendTextPlane(Point3d origin, Vector3d bendDir, Vector3d pn)
    {
        // With x = bendDir and y = pn × bendDir the normal already has a positive dot with pn. The
        // flip below can only trigger on the world-Z fallback.
        var yAxis = Vector3d.CrossProduct(pn, bendDir);
        if (yAxis.Length < 1e-6)
        {
            yAxis = Vector3d.CrossProduct(new Vector3d(0.0, 0.0, 1.0), bendDir);
        }
        yAxis.Unitize();
        var tp = new Plane(origin, bendDir, yAxis);
        if (tp.Normal * pn < 0.0)
        {
            tp = new Plane(origin, -bendDir, yAxis);
        }
        return tp;
    }

    public static BoundingBox GetLabelBbox(IEnumerable<Curve> curves)
    {
        var bb = BoundingBox.Empty;
        foreach (var c in curves)
        {
            bb.Union(c.GetBoundingBox(true));
        }
        return bb;
    }
    public static double MeasureTextWidth(string text, double textHeight)
    {
        return StencilGlyphs.MeasureTextWidth(text, textHeight);
    }

    /// <summary>Builds and fit-checks one candidate position:
    /// (curves, bbox) if it fits on material and overlaps nothing already placed, else
    /// (null, null) so the caller can fall back to a shorter/smaller variant.</summary>
    public static (List<Curve>? Curves, BoundingBox? Bbox) TryPlaceLabel(string text, double textHeight, Point3d origin, Vector3d bendDir, Vector3d pn, Curve outsideCrv, IReadOnlyList<Curve> insideCrvs, Plane flatPlane, IReadOnlyList<BoundingBox> placedBboxes, double tol)
    {
        var tp = BuildBendTextPlane(origin, bendDir, pn);
        var curves = MakeLabelAtPlane(text, textHeight, tp);
        if (curves.Count == 0)
        {
            return (null, null);
        }
        var bb = GetLabelBbox(curves);
        if (!bb.IsValid)
        {
            return (null, null);
        }
        if (!LabelFits(curves, outsideCrv, insideCrvs, flatPlane, tol))
        {
            return (null, null);
        }

        foreach (var pb in placedBboxes)
        {
            // The overlap test uses X and Y only. Boxes that merely touch do not count as
            // overlapping.
            if (bb.Min.X < pb.Max.X && bb.Max.X > pb.Min.X && bb.Min.Y < pb.Max.Y && bb.Max.Y > pb.Min.Y)
            {
                return (null, null);
            }
        }

        return (curves, bb);
    }

    /// <summary>Places the bend label, first fit wins:
    /// run-on (dashInnerPts given: midpoint of those endpoints, then shifted past each
    /// endpoint toward the bend center) -> both sides at full 1 in, both sides shrunk ->
    /// '?' suspect label at the bend center.</summary>
    public static (List<Guid> Guids, BoundingBox? Bbox) PlaceBendLabel(string text, Curve mainCrv, Vector3d pn, Curve outsideCrv, IReadOnlyList<Curve> insideCrvs, Plane flatPlane, ObjectAttributes markAttr, List<BoundingBox> placedBboxes, IReadOnlyList<Point3d>? dashInnerPts)
    {
        double tol = Units.WorkingTol(RhinoDoc.ActiveDoc);
        var bendStart = mainCrv.PointAtStart;
        // bendDir comes from the chord; centroid is the parametric midpoint.
        var bendDir = mainCrv.PointAtEnd - bendStart;
        bendDir.Unitize();
        var centroid = mainCrv.PointAt((mainCrv.Domain.T0 + mainCrv.Domain.T1) / 2.0);

        // Run-on candidates come first when dash inner endpoints are given.
        if (dashInnerPts != null && dashInnerPts.Count >= 2)
        {
            // The width is measured at full height and is used only to shift the run-on
            // candidates.
            double halfW = MeasureTextWidth(text, BendLabelHeight) / 2.0;
            var p0 = dashInnerPts[0];
            var p1 = dashInnerPts[1];
            var mid = new Point3d((p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0, (p0.Z + p1.Z) / 2.0);
            var (rCurves, rBb) = TryPlaceLabel(text, BendLabelHeight, mid, bendDir, pn, outsideCrv, insideCrvs, flatPlane, placedBboxes, tol);
            if (rCurves != null && rBb != null)
            {
                var guidsRun = AddLabelCurves(rCurves, markAttr);
                placedBboxes.Add(rBb.Value);
                return (guidsRun, rBb);
            }

            foreach (var pt in dashInnerPts)
            {
                // Shift from each inner point toward the bend centre by the gap plus half the
                // width, leaving BendLabelGap to the near edge. Example: a 4 in wide label is
                // centred 2.125 in from the point.
                var shift = (centroid - pt) * bendDir > 0.0 ? bendDir : -bendDir;
                var cand = pt + shift * (BendLabelGap + halfW);
                var (cCurves, cBb) = TryPlaceLabel(text, BendLabelHeight, cand, bendDir, pn, outsideCrv, insideCrvs, flatPlane, placedBboxes, tol);
                if (cCurves != null && cBb != null)
                {
                    var guidsShort = AddLabelCurves(cCurves, markAttr);
                    placedBboxes.Add(cBb.Value);
                    return (guidsShort, cBb);
                }
            }
        }

        // The cross-bend direction in the panel plane. If pn is parallel to bendDir it stays near
        // zero and every candidate sits on the centroid.
        var rawNrm = Vector3d.CrossProduct(pn, bendDir);
        if (rawNrm.Length > 1e-6)
        {
            rawNrm.Unitize();
        }
        // Eight tries: 1, 0.75, 0.5 and 0.3 in, each on one side and then the other. The centre is
        // offset by half the height plus the gap, e.g. 0.625 in at 1 in.
        var sizes = new[] { BendLabelHeight, 0.75 * Units.Inch, 0.5 * Units.Inch, BendLabelMinHeight };
        int[] signs = { 1, -1 };
        foreach (var sz in sizes)
        {
            foreach (var sgn in signs)
            {
                var cand = centroid + rawNrm * sgn * (0.5 * sz + BendLabelGap);
                var (cCurves, cBb) = TryPlaceLabel(text, sz, cand, bendDir, pn, outsideCrv, insideCrvs, flatPlane, placedBboxes, tol);
                if (cCurves != null && cBb != null)
                {
                    var guids = AddLabelCurves(cCurves, markAttr);
                    placedBboxes.Add(cBb.Value);
                    return (guids, cBb);
                }
            }
        }

        // The suspect label skips the fit and overlap checks, but its box is still recorded.
        Logging.Dbg($"    warning: '{text}' could not fit on solid material, marking suspect");
        var suspectText = text + "?";
        var tp = BuildBendTextPlane(centroid, bendDir, pn);
        var curves = MakeLabelAtPlane(suspectText, BendLabelHeight, tp);
        if (curves.Count > 0)
        {
            var guids = AddLabelCurves(curves, markAttr);
            var bb = GetLabelBbox(curves);
            placedBboxes.Add(bb);
            return (guids, bb);
        }
        // Empty ids with a null box only when even the suspect text renders nothing.
        return (new List<Guid>(), null);
    }

    /// <summary>Add each curve to the mark layer with shared attributes, grouped so
    /// the label always selects/deletes as one unit.</summary>
    public static List<Guid> AddLabelCurves(IEnumerable<Curve> curves, ObjectAttributes markAttr)
    {
        // Curves that fail to add are left out. A new group is created per label, and only when
        // something was added.
        var doc = RhinoDoc.ActiveDoc;
        var added = new List<Guid>();
        foreach (var c in curves)
        {
            var gid = doc.Objects.AddCurve(c, markAttr);
            if (gid != Guid.Empty)
            {
                added.Add(gid);
            }
        }
        if (added.Count > 0)
        {
            int gi = doc.Groups.Add();
            foreach (var g in added)
            {
                doc.Groups.AddToGroup(gi, g);
            }
        }
        return added;
    }
}
