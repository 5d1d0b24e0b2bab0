namespace IxreVia.Pillbug {
  public static class BendDeduction {
    public const double DefaultKFactor          = 0.4;
    public const double DefaultInsideRadiusFactor = 1.0;

    // Returns bend deduction in document units (inches in this model).
    // includedAngleDeg: angle between faces on the OUTSIDE of the part (0–180).
    // thickness: material thickness in doc units.
    // kFactor: overrides per-bend; if null, uses DefaultKFactor.
    // insideRadius: overrides per-bend; if null, uses DefaultInsideRadiusFactor × thickness.
    //
    // Formula:
    //   SetbackHalf = (IR + T/2) × tan((180 − θ) / 2)
    //   ArcLen      = (180 − θ) × π/180 × (IR + K × T)
    //   BendAllowance = ArcLen          (= 2 × SetbackHalf − BendDeduction)
    //   BendDeduction = 2 × SetbackHalf − ArcLen
    //
    // K = 0.4 is a generic starting-point K-factor.
    public static double Compute(
      double includedAngleDeg,
      double thickness,
      double? kFactor          = null,
      double? insideRadius     = null) {

      double K  = kFactor    ?? DefaultKFactor;
      // With the default factor of 1.0 the inside radius equals the thickness.
      double IR = insideRadius ?? DefaultInsideRadiusFactor * thickness;

      // The bend angle is the supplement of the included angle: 90° included gives π/2, and 180°
      // (flat) gives 0.
      double bendRad = (180.0 - includedAngleDeg) * System.Math.PI / 180.0;
      // Included angles of 180° or more make this zero or negative, so they also deduct nothing.
      if (bendRad < 1e-6) { return 0.0; } // zero bend — nothing to deduct

      double twoSetbacks = 2.0 * (IR + thickness / 2.0)
                         * System.Math.Tan(bendRad / 2.0);
      double arcLen      = bendRad * (IR + K * thickness);

      // Example: T = 0.1, IR = 0.1, K = 0.4, θ = 90°. twoSetbacks = 2 × 0.15 × tan 45° = 0.3 and
      // arcLen = 1.5708 × 0.14 ≈ 0.2199, so the deduction is ≈ 0.0801.
      return twoSetbacks - arcLen;
    }
  }
}
