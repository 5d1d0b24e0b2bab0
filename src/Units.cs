using System;
using Rhino;

namespace IxreVia.Pillbug;

/// <summary>
/// Unit conversion helpers. All implicit lengths in Pillbug constants are inches;
/// multiply by Units.Inch to convert constants into model units at runtime.
/// </summary>
public static class Units
{
    /// <summary>
    /// Model units per inch, read from the active document: 25.4 in millimetres, 1 in inches.
    /// WorkingTol takes its document explicitly instead.
    /// </summary>
    public static double Inch => RhinoMath.UnitScale(UnitSystem.Inches, RhinoDoc.ActiveDoc.ModelUnitSystem);
    /// <summary>
    /// Working tolerance: the doc's absolute tolerance, floored at 0.01 inch.
    /// </summary>
    public static double WorkingTol(RhinoDoc doc) => Math.Max(doc.ModelAbsoluteTolerance, 0.01 * RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem));
}
