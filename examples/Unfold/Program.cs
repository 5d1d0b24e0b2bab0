// Example host for Pillbug on the Rhino stand-in: loads the plug-in, imports an OBJ part, runs the commands typed on
// standard input (their prompts read the lines that follow), then prints the document's layers and objects.
// Usage: mono Unfold.exe part.obj [in|mm|cm|m|ft] < answers.txt
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

static class Program {
    static int Main(string[] args) {
        // Invariant culture makes every F4 number below print with a dot decimal separator,
        // whatever the machine's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Exit codes: 2 for a missing OBJ argument, 1 when the plug-in or the import fails, 0
        // after a full run.
        if (args.Length < 1) { Console.Error.WriteLine("usage: Unfold.exe part.obj [in|mm|cm|m|ft] < answers.txt"); return 2; }
        RhinoDoc doc = RhinoDoc.Create(null);
        // Units default to inches when no second argument is given, and matching ignores case, so
        // "MM" gives Millimeters; any other word throws before anything is loaded.
        doc.ModelUnitSystem = (args.Length > 1 ? args[1] : "in").ToLowerInvariant() switch {
            "in" or "inch" or "inches" => UnitSystem.Inches, "mm" => UnitSystem.Millimeters, "cm" => UnitSystem.Centimeters,
            "m" => UnitSystem.Meters, "ft" or "feet" => UnitSystem.Feet,
            string u => throw new ArgumentException($"unknown units '{u}' (in, mm, cm, m, ft)")
        };
        // Pillbug.dll is looked up beside this executable's assembly, not in the working
        // directory.
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        if (PlugIn.LoadPlugIn(Path.Combine(dir, "Pillbug.dll")) == null) return 1;
        if (!doc.Import(args[0])) return 1;

        // Rhino's command line: a line naming a command runs it; blank lines between commands are skipped.
        string line;
        // Reading stops at end of input, and RunScript's result is not checked, so a failing
        // command does not stop the lines after it.
        while ((line = Console.In.ReadLine()) != null)
            if (line.Trim().Length > 0) RhinoApp.RunScript(line.Trim(), true);

        Console.WriteLine();
        Console.WriteLine("=== layers ===");
        foreach (Layer layer in doc.Layers)
            Console.WriteLine($"  {layer.FullPath}  colour {layer.Color.R},{layer.Color.G},{layer.Color.B}");
        Console.WriteLine("=== objects ===");
        foreach (RhinoObject obj in doc.Objects) {
            ObjectAttributes a = obj.Attributes;
            var strings = a.GetUserStrings();
            // Prints "-" when the object has no user strings, otherwise space-separated key=value
            // pairs.
            string user = strings.Count == 0 ? "-" : string.Join(" ", strings.AllKeys.Select(k => $"{k}={strings[k]}"));
            int[] groups = a.GetGroupList();
            // The layer lookup uses the object's LayerIndex directly, so each object must sit on a
            // layer in doc.Layers.
            Console.WriteLine($"  [{doc.Layers[a.LayerIndex].FullPath}] \"{a.Name}\" {(obj.IsHidden ? "hidden" : "shown")}"
                + $" group {(groups == null ? "-" : string.Join(",", groups))} user strings {user}");
            if (obj.Geometry is Curve c) {
                // Curves that convert to a polyline list every vertex; any other curve prints only
                // its two end points.
                string points = c.TryGetPolyline(out Polyline pl) ? $"{pl.Count} points: " + string.Join(" ", pl.Select(Xyz))
                    : $"not a polyline, from {Xyz(c.PointAtStart)} to {Xyz(c.PointAtEnd)}";
                Console.WriteLine($"    curve {(c.IsClosed ? "closed" : "open")}, length {c.GetLength():F4}, {points}");
            } else if (obj.Geometry is Brep b) {
                BoundingBox box = b.GetBoundingBox(true);
                // Breps report face count, whether they are closed, and the corners of their
                // accurate bounding box.
                Console.WriteLine($"    brep {b.Faces.Count} faces, {(b.IsSolid ? "solid" : "open")}, bounding box {Xyz(box.Min)} to {Xyz(box.Max)}");
            }
        }
        return 0;
    }

    /// <summary>
    /// Formats a point with four decimals, e.g. (1, 2.5, 0) gives "(1.0000,2.5000,0.0000)".
    /// </summary>
    static string Xyz(Point3d p) => $"({p.X:F4},{p.Y:F4},{p.Z:F4})";
}
