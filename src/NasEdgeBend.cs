using System.Collections.Generic;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

/// <summary>
/// NAS edge paired with the rotation axis its two sides meet at.
/// </summary>
/// <param name="EdgeCrv">The longest NAS edge shared by faces Fa and Fb.</param>
/// <param name="AllEdges">Every NAS edge shared by faces Fa and Fb.</param>
/// <param name="Axis">World-space rotation line (start to end of EdgeCrv).</param>
/// <param name="Angle">Bend angle in degrees, 0-180 (180 less the angle between the face normals); UnfoldTo2d resets it from ChosenAngle.</param>
/// <param name="FlatP1">Flat-pattern endpoint of the fold axis after unroll.</param>
/// <param name="FlatP2">Other endpoint of the fold axis.</param>
/// <param name="FoldZ">Height of the rotated face's centroid, before its rotation, over the axis along the seed normal; its sign gives UP or DN.</param>
/// <param name="ChosenAngle">Rotation in radians that laid the rotated face flat in the BFS.</param>
/// <param name="DashInnerPts">
/// Inner ends of the bend line's two dashes (the ends of the line when it is drawn whole), set by
/// BendLines.ProcessBendLines; the bend label is placed between them. Empty/null for bends that were not processed.
/// </param>
public sealed class NasEdgeBend
{
    /// <summary>
    /// The required members are fixed at construction; Angle alone stays settable so UnfoldTo2d can
    /// overwrite it.
    /// </summary>
    public required Curve EdgeCrv { get; init; }
    public required List<Curve> AllEdges { get; init; }
    public required Line Axis { get; init; }
    public required double Angle { get; set; }
    /// <summary>
    /// Face indices of the two faces sharing EdgeCrv.
    /// </summary>
    public required int Fa { get; init; }
    public required int Fb { get; init; }
    public Point3d? FlatP1 { get; set; }
    public Point3d? FlatP2 { get; set; }
    public double? FoldZ { get; set; }
    public double? ChosenAngle { get; set; }
    public List<Point3d>? DashInnerPts { get; set; }

    // Set by Unroll.ByRotation
    public Point3d? PreShiftP1 { get; set; }
    public Point3d? PreShiftP2 { get; set; }
    public Vector3d AxisDir { get; set; }
    public Vector3d Perp { get; set; }
    public double BendDed { get; set; }
    /// <summary>
    /// -1 means the traversal has not assigned this bend.
    /// </summary>
    public int BfsFrom { get; set; } = -1;
    public int BfsTo { get; set; } = -1;
    /// <summary>
    /// Defaults to "UP" until set.
    /// </summary>
    public string Direction { get; set; } = "UP";
    public List<Curve> FlatCurves { get; set; } = new();
}
