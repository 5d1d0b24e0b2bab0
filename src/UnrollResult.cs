/*
 * Holds the results of flattening a Brep: the flat Brep, its curve sets, the flat normal, bends,
 * and transforms and shifts keyed by integer.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxreVia.Pillbug {
    /// <summary>
    /// Record equality compares these lists and dictionaries by reference, so two results with
    /// equal contents but separate collections are unequal.
    /// </summary>
    public sealed record UnrollResult(
        Brep FlatBrep,
        List<Curve> OutsideCurves,
        List<Curve> InsideCurves,
        List<Curve> FlatBendCurves,
        List<Curve> FlatInkCurves,
        Vector3d FlatNormal,
        List<NasEdgeBend> NasEdgeBends,
        Dictionary<int, Transform> Transforms,
        Dictionary<int, Vector3d> FaceShifts);
}
