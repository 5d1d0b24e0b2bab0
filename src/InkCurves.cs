/*
 * Collects curve objects from the ink lines layer and its child layers that lie on a given brep.
 * Each result carries the object's id and a copy of its curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace IxreVia.Pillbug;

/// <summary>
/// Curve is a duplicate made by DuplicateCurve, not the document object's own geometry.
/// </summary>
public readonly record struct InkCurve(Guid ObjectId, Curve Curve);

public static class InkCurves
{
    public static List<InkCurve> Find(Brep brep)
    {
        var doc = RhinoDoc.ActiveDoc;
        int idx = doc.Layers.FindByFullPath("09 - Ink lines", -1);
        // A missing layer path yields an empty list.
        if (idx < 0)
            return new List<InkCurve>();

        // A curve counts as on the brep when any of five samples, at 0, 25, 50, 75 and 100 percent
        // of its domain, lies within ten times the working tolerance of the brep. A curve touching
        // the brep at a single sample is therefore included.
        double onSurfTol = Units.WorkingTol(doc) * 10;
        var layerIndices = new List<int> { idx };
        var children = doc.Layers[idx].GetChildren();
        if (children is not null)
            layerIndices.AddRange(children.Select(c => c.Index));

        var objs = new List<RhinoObject>();
        foreach (var li in layerIndices) {
            var found = doc.Objects.FindByLayer(doc.Layers[li]);
            if (found is not null)
                objs.AddRange(found);
        }

        var result = new List<InkCurve>();
        foreach (var o in objs) {
            if (o.ObjectType != ObjectType.Curve)
                continue;
            if (o.Geometry is not Curve crv)
                continue;

            bool found = false;
            foreach (var t in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 }) {
                var interval = crv.Domain;
                var tParam = interval.T0 + t * (interval.T1 - interval.T0);
                var ptc = crv.PointAt(tParam);
                var pons = brep.ClosestPoint(ptc);
                if (ptc.DistanceTo(pons) < onSurfTol) {
                    found = true;
                    break;
                }
            }
            if (!found)
                continue;

            result.Add(new InkCurve(o.Id, crv.DuplicateCurve()));
        }

        return result;
    }
}
