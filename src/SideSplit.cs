using Rhino.Geometry;

namespace IxreVia.Pillbug
{
  /// <summary>
  /// Result of splitting a healed Brep into:
  ///  SheetA set (connected to the picked reference face)
  /// and  
  ///  SheetB set (all other faces)
  /// </summary>
  public sealed record SideSplit(
      // set A  RefSide       - picked reference face and all connected sheet faces
      Brep RefSide,
      // set B  OtherSide  - all remaining faces
      Brep OtherSide
  );
}
