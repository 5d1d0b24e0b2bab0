using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxreVia.Pillbug;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pillbug.Tests;

/// <summary>Runs Pillbug as the program joins it: a document, the part imported from OBJ text, the plug-in loaded,
/// and UnfoldTo2d run through RhinoApp.RunScript with the typed answers on standard input.</summary>
static class Session
{
    public static string Part(string name) =>
        File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name + ".obj"));

    public static RhinoDoc Open(string obj, UnitSystem units = UnitSystem.Inches)
    {
        var doc = RhinoDoc.Create(null);
        doc.ModelUnitSystem = units;
        Assert.NotNull(PlugIn.LoadPlugIn(typeof(UnfoldTo2dCommand).Assembly.Location));
        // A fresh name per call, so parts opened in one test never read each other's file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".obj");
        File.WriteAllText(path, obj);
        Assert.True(doc.Import(path));
        return doc;
    }

    /// <summary>Runs UnfoldTo2d on the active document; returns what it printed.</summary>
    public static string Unfold(string answers)
    {
        // Console.SetIn and SetOut swap the reader and writer for the whole process, which is why
        // the assembly turns off parallel tests.
        var stdout = Console.Out;
        var printed = new StringWriter();
        // Answers that run out before the prompts do reach end of input, which the stub command
        // line reads as Escape. The tests rely on this to cancel at a chosen prompt.
        Console.SetIn(new StringReader(answers));
        Console.SetOut(printed);
        try { RhinoApp.RunScript("UnfoldTo2d", false); }
        finally { Console.SetOut(stdout); }
        return printed.ToString();
    }

    /// <summary>
    /// The layer full path must match exactly, including case.
    /// </summary>
    public static List<RhinoObject> On(RhinoDoc doc, string layerPath) =>
        doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex].FullPath == layerPath).ToList();

    public static List<Curve> Curves(RhinoDoc doc, string layerPath) =>
        On(doc, layerPath).Select(o => o.Geometry).OfType<Curve>().ToList();

    public static BoundingBox Box(IEnumerable<GeometryBase> geometry)
    {
        var box = BoundingBox.Empty;
        foreach (var g in geometry)
            box.Union(g.GetBoundingBox(true));
        return box;
    }

    /// <summary>The part's OBJ text with its vertices scaled per axis.</summary>
    public static string Scaled(string obj, double sx, double sy, double sz) =>
        string.Join("\n", obj.Split('\n').Select(line => {
            // Only vertex lines are scaled. They must hold exactly three coordinates separated by
            // single spaces, or the parse fails.
            if (!line.StartsWith("v ")) return line;
            var c = line.Substring(2).Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return FormattableString.Invariant($"v {c[0] * sx} {c[1] * sy} {c[2] * sz}");
        }));
}
