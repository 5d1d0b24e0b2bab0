using System.Globalization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;

namespace IxreVia.Pillbug
{
    /// <summary>
    /// reader and writer for the per-object "thk" user-string attribute that pins a bug's wall thickness
    /// so later runs (possibly with different defaults, threshold changes, or geometry drift after an
    /// edit) see the same original intent. operators can collapse a bug by deleting "thk", which kicks it
    /// back into automatic detection on the next run; present-and-parseable values are authoritative.
    /// </summary>
    public static class ThkAttribute
    {
        /// <summary>the user-string key Pillbug writes/reads on every brep we emit</summary>
        public const string Key = "thk";

        /// <summary>
        /// "2.5in", "63.5mm", "0.125 inch", or any mix of sign + decimal + space + [a-zA-Z]+.
        /// lowercase and uppercase unit tags are both accepted. anchored at both ends so trailing
        /// junk doesn't get eaten as a bogus unit.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^\s*([+-]?[0-9]*\.?[0-9]+)\s*([a-zA-Z]+)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// reads the thickness attribute off a RhinoObject, returns the value converted to the active
        /// document's model unit scale, or null when absent/unparseable. doc-unit conversion happens
        /// here rather than in callers because this is the site that knows about RhinoMath.UnitScale.
        ///
        /// unparseable values log a debug line and are ignored (we do NOT want to hard-fail on a
        /// corrupt attribute -- the existing value is left in place, since writes only happen when the
        /// attribute is missing). operators who strip "thk" from ObjectAttributes will see the next run
        /// re-detect and write the attribute with the fresh value.
        /// </summary>
        public static double? TryRead(RhinoObject obj)
        {
            if (obj == null) return null;
            string raw = obj.Attributes.GetUserString(Key);
            // Blank and whitespace-only values count as missing here and in WriteIfMissing, so a
            // blank value gets overwritten on write.
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // An unparseable value is non-blank, so WriteIfMissing never replaces it. It is
            // re-detected on every run until the attribute is removed.
            if (!TryParse(raw, out double value, out UnitSystem stored))
            {
                Logging.Dbg($"  thk attribute present but unparseable: '{raw}' (ignoring, will re-detect; existing value preserved)");
                return null;
            }

            // the stored unit may differ from the document's (hand edits, geometry moved between
            // documents), so scale it into document units
            UnitSystem docUnits = RhinoDoc.ActiveDoc.ModelUnitSystem;
            // Example: "2.5in" read into a millimetre document scales by 25.4 to 63.5.
            double scale = RhinoMath.UnitScale(stored, docUnits);
            double scaled = value * scale;
            Logging.Dbg($"  thk attribute read: '{raw}' → {scaled:F4} in doc units");
            return scaled;
        }

        /// <summary>
        /// writes thickness to the object, but only when no attribute is already present. the
        /// "don't overwrite" guard means an existing value is never replaced and the operator
        /// can request re-detection by deleting the attribute.
        /// </summary>
        public static void WriteIfMissing(RhinoObject obj, double thicknessInDocUnits)
        {
            if (obj == null) return;
            if (!string.IsNullOrWhiteSpace(obj.Attributes.GetUserString(Key))) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Only the five units UnitSuffix knows are written. A document in any other unit,
            // yards for instance, gets no attribute.
            string suffix = UnitSuffix(doc.ModelUnitSystem);
            if (suffix == null)
            {
                Logging.Dbg($"  thk attribute write skipped: no canonical suffix for unit {doc.ModelUnitSystem}");
                return;
            }

            // Invariant culture keeps a period as the decimal point, matching TryParse. Example:
            // 3.175 in a millimetre document writes "3.1750mm", rounded to four decimals.
            string str = thicknessInDocUnits.ToString("0.0000", CultureInfo.InvariantCulture) + suffix;
            // The edit goes to a copy that is committed through the object table, leaving
            // obj.Attributes itself untouched.
            var attrs = obj.Attributes.Duplicate();
            attrs.SetUserString(Key, str);
            if (doc.Objects.ModifyAttributes(obj, attrs, true))
            {
                Logging.Dbg($"  thk attribute written: '{str}'");
            }
            else
            {
                Logging.Dbg("  thk attribute write failed (ModifyAttributes returned false)");
            }
        }

        /// <summary>
        /// splits "2.5in" or "10mm" into (2.5, UnitSystem.Inches) / (10, UnitSystem.Millimeters). unknown
        /// unit tags produce UnitSystem.None so the caller surfaces it back as unparseable, matching
        /// the loose "best-effort" read policy.
        /// </summary>
        private static bool TryParse(string raw, out double value, out UnitSystem unit)
        {
            value = 0;
            unit = UnitSystem.None;
            // A unit tag is required, so a bare "0.125" fails to match, as do "2.5" forms like
            // "2.in" and exponents such as "1e3mm".
            Match m = Pattern.Match(raw);
            if (!m.Success) return false;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            // Matching is case-insensitive, so "MM" means millimetres and "M" means metres.
            // Spellings not listed, such as "millimeters" or "yd", fail the read.
            unit = m.Groups[2].Value.ToLowerInvariant() switch
            {
                "in" or "inch" or "inches" => UnitSystem.Inches,
                "mm" => UnitSystem.Millimeters,
                "cm" => UnitSystem.Centimeters,
                "m" => UnitSystem.Meters,
                "ft" or "feet" => UnitSystem.Feet,
                _ => UnitSystem.None
            };
            // A negative value parses successfully; sign is not checked here.
            return unit != UnitSystem.None;
        }

        /// <summary>
        /// Every suffix written here is a tag TryParse accepts, so written values read back in the
        /// same unit.
        /// </summary>
        private static string UnitSuffix(UnitSystem u) => u switch
        {
            UnitSystem.Inches => "in",
            UnitSystem.Millimeters => "mm",
            UnitSystem.Centimeters => "cm",
            UnitSystem.Meters => "m",
            UnitSystem.Feet => "ft",
            _ => null
        };
    }
}
