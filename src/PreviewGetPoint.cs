/*
 * Point getter that, while the cursor moves, draws preview curves and brep wireframes shifted so
 * the given bounding-box center sits at the cursor. Each redraw works on duplicates, so the
 * caller's geometry is left where it is.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Drawing;

namespace IxreVia.Pillbug;

public sealed class PreviewGetPoint : GetPoint
{
    private readonly IReadOnlyList<Curve> _previewCurves;
    private readonly IReadOnlyList<Brep>  _previewBreps;
    /// <summary>
    /// Reference point that is mapped onto the cursor; every preview object moves by the same
    /// offset.
    /// </summary>
    private readonly Point3d              _bboxCenter;
    private readonly Color                _curveColor;
    private readonly Color                _brepColor;

    public PreviewGetPoint(
        IReadOnlyList<Curve> previewCurves,
        IReadOnlyList<Brep>  previewBreps,
        Point3d              bboxCenter)
    {
        _previewCurves = previewCurves;
        _previewBreps  = previewBreps;
        _bboxCenter    = bboxCenter;
        _curveColor = Color.FromArgb(0, 127, 0);
        _brepColor = Color.FromArgb(150, 150, 150);
    }

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
        // For example, a center of (10,10,0) and a cursor at (15,12,0) shift everything by
        // (5,2,0).
        var displacement = e.CurrentPoint - _bboxCenter;
        var xform = Transform.Translation(displacement);
        var display = e.Display;

        foreach (var crv in _previewCurves)
        {
            var dup = crv.DuplicateCurve();
            dup.Transform(xform);
            display.DrawCurve(dup, _curveColor, 1);
        }

        foreach (var brep in _previewBreps)
        {
            var dup = brep.DuplicateBrep();
            dup.Transform(xform);
            display.DrawBrepWires(dup, _brepColor, 1);
        }

        base.OnDynamicDraw(e);
    }
}
