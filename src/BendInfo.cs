/*
 * Holds one bend's geometry. The required init-only values are fixed when Identify finds the bend
 * on the reference side. The settable direction and neutral-axis fields are filled in later by
 * ProjectToNeutralAxis and DetermineDirections.
 */
using Rhino.Geometry;

namespace IxreVia.Pillbug {
  // ---------------------------------------------------------------
  // Per-bend data accumulated during Bends.Identify().
  // ---------------------------------------------------------------
  public sealed class BendInfo {
    public required Curve   Curve3d    { get; init; }
    public required double  Angle      { get; init; }  // 0–180, rounded to 0.1°
    public required Vector3d NormalA   { get; init; }
    public required Vector3d NormalB   { get; init; }
    public required Point3d  CentroidA { get; init; }
    public required Point3d  CentroidB { get; init; }
    public required Point3d  MidPt     { get; init; }
    public required Vector3d Tangent   { get; init; }

    /// <summary>
    /// Stays "UP" until DetermineDirections sets either "UP" or "DN".
    /// </summary>
    public string Direction { get; set; } = "UP";
    public Curve?     CurveNa { get; set; }
    public Line       NaAxis  { get; set; }

    // Face indices this bend's neutral-axis line spans.
    public int NaFaceA { get; set; } = -1;
    /// <summary>
    /// Both indices stay -1 when ProjectToNeutralAxis cannot match a face centroid for that side.
    /// </summary>
    public int NaFaceB { get; set; } = -1;
  }
}
