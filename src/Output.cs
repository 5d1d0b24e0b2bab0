/*
 * Adds finished curves to the active Rhino document on three layers found by full path, then
 * reports how many were added along with their object ids. Outside and inside curves each get
 * their own layer, while bend, ink and text curves all share the mark layer. Ids are collected in
 * the order the five sequences are walked.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

public static class Output
{
    public sealed record AddOutputResult(int Count, List<Guid> Guids);

    public static AddOutputResult AddOutput(
        IEnumerable<Curve> outsideCurves,
        IEnumerable<Curve> insideCurves,
        IEnumerable<Curve> bendCurves,
        IEnumerable<Curve> inkCurves,
        IEnumerable<Curve> textCurves,
        PillbugSublayers sublayers)
    {
        var doc = RhinoDoc.ActiveDoc;

        // FindByFullPath returns the -1 passed here when no layer has that path.
        int outsideIdx = doc.Layers.FindByFullPath(sublayers.Outside, -1);
        int insideIdx = doc.Layers.FindByFullPath(sublayers.Inside, -1);
        int markIdx = doc.Layers.FindByFullPath(sublayers.Mark, -1);

        var outsideAttr = new ObjectAttributes { LayerIndex = outsideIdx };
        var insideAttr = new ObjectAttributes { LayerIndex = insideIdx };
        var markAttr = new ObjectAttributes { LayerIndex = markIdx };

        var guids = new List<Guid>();
        int count = 0;

        foreach (var crv in outsideCurves) count += TryAdd(crv, outsideAttr);
        foreach (var crv in insideCurves) count += TryAdd(crv, insideAttr);
        foreach (var crv in bendCurves) count += TryAdd(crv, markAttr);
        foreach (var crv in inkCurves) count += TryAdd(crv, markAttr);
        foreach (var crv in textCurves) count += TryAdd(crv, markAttr);

        return new AddOutputResult(count, guids);

        // Local function sharing doc and guids. An empty id is treated as a failed add, so the
        // returned count always matches the number of ids.
        int TryAdd(Curve crv, ObjectAttributes attr)
        {
            var id = doc.Objects.AddCurve(crv, attr);
            if (id != Guid.Empty)
            {
                guids.Add(id);
                return 1;
            }
            return 0;
        }
    }
}
