using System.Collections.Generic;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

/// <summary>
/// NAS edge paired with the rotation axis its two sides meet at.
/// </summary>
/// <param name="EdgeCrv">NAS edge curve (closed loop or open polyline endpoint pair).</param>
/// <param name="AllEdges">Every NAS edge from CollectNasEdges (used to rebuild CommonEdges at projection time).</param>
/// <param name="Axis">World-space rotation line (loop centroid -> dominant tangent).</param>
/// <param name="Angle">Bend angle in degrees (in the NAS-builder convention; Unroll maps to flat-brep dihedral by flipping sign).</param>
/// <param name="FlatP1">Flat-brep endpoint of the fold axis near <paramref name="EdgeCrv"/> after unroll.</param>
/// <param name="FlatP2">Other endpoint of the fold axis.</param>
/// <param name="FoldZ">cross(P2-P1,other_v) . face_n -- magnitude = |sin(physical_dihedral)|.</param>
/// <param name="ChosenAngle">Dihedral angle in the flat brep (BFS Step 2 for branch members, dot-product for tree-built bends).</param>
/// <param name="DashInnerPts">
/// Inner antiparallel strand polyline of the dash pair (high-signal bend lines from Unroll Step 5). Mid-pt clip
/// then trims perpendicular edges at the inner strand when producing FlatCurves. Empty/null for non-dashed bends.
/// </param>
public sealed class NasEdgeBend
{
    public required Curve EdgeCrv { get; init; }
    public required List<Curve> AllEdges { get; init; }
    public required Line Axis { get; init; }
    public required double Angle { get; set; }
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
    public int BfsFrom { get; set; } = -1;
    public int BfsTo { get; set; } = -1;
    public string Direction { get; set; } = "UP";
    public List<Curve> FlatCurves { get; set; } = new();
}
