/*
 * Stores a bend count on a Rhino object as the "bends" user string, formatted with invariant
 * culture. It copies the attributes, sets the key, and replaces them through the active document.
 */
using Rhino;
using Rhino.DocObjects;
using System.Globalization;

namespace IxreVia.Pillbug {

  // Shared writer for the "bends" UserString on a sheet-metal Brep.
  public static class BendsAttribute {
    public const string Key = "bends";

    public static void Write(RhinoObject? obj, int bendCount) {
      if (obj is null) { return; }
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      string  value = bendCount.ToString(CultureInfo.InvariantCulture);
      ObjectAttributes attrs = obj.Attributes.Duplicate();
      attrs.SetUserString(Key, value);
      // The outcome is only logged; a failed write is not reported to the caller.
      if (doc.Objects.ModifyAttributes(obj, attrs, quiet: true)) {
        Logging.Dbg("  bends attribute written: '" + value + "'");
      } else {
        Logging.Dbg("  bends attribute write failed (ModifyAttributes returned false)");
      }
    }
  }
}
