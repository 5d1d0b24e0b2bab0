using System.Numerics;

using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry.Intersect;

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
