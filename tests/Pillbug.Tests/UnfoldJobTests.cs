/*
 * Each test opens a fresh document from one of the OBJ parts, runs UnfoldTo2d through
 * Session.Unfold with its prompt answers typed on standard input, and then checks the printed text
 * or the curves found on the output layers. The output layers sit under "11 - 2D geo::<part
 * name>::". Placement answers other than "inplace" are followed through the objects after the
 * first two, which come from the bracket import itself (the part and one ink line).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxreVia.Pillbug;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Pillbug.Tests.Session;

namespace Pillbug.Tests;

/// <summary>One test a job of UnfoldTo2d, each through the command as a user runs it.</summary>
public class UnfoldJobTests
{
    const string Geo = "11 - 2D geo::Bracket::";
    /// <summary>
    /// The answers in prompt order: the object name and face index to pick, an empty line that
    /// accepts the measured thickness, debug log "off", and placement "inplace".
    /// </summary>
    const string Accept = "Bracket 4\n\noff\ninplace\n";
    const string AcceptZed = "Zed 8\n\noff\ninplace\n";

    /// <summary>
    /// A bend-end diamond is recognised only by being closed with a perimeter of 2.2361, within
    /// 1e-3.
    /// </summary>
    static bool IsDiamond(Curve c) => c.IsClosed && Math.Abs(c.GetLength() - 2.2361) < 1e-3;

    /// <summary>
    /// A dash is an open two-point polyline of the given length.
    /// </summary>
    static bool IsLine(Curve c, double length) =>
        !c.IsClosed && c.TryGetPolyline(out var pl) && pl.Count == 2 && Math.Abs(c.GetLength() - length) < 1e-3;

    [Fact]
    public void FlatPatternIsTheNeutralAxisLessTheBendDeductions()
    {
        var doc = Open(Part("bracket"));
        Unfold(Accept);
        var outside = Assert.Single(Curves(doc, Geo + "Outside cut"));
        var box = outside.GetBoundingBox(true);
        Assert.True(outside.IsClosed);
        // The outline of the 4 in wide bracket comes out 4.7749 across the bend and 4.0 along it.
        Assert.Equal(4.7749, box.Max.X - box.Min.X, 4);
        Assert.Equal(4.0, box.Max.Y - box.Min.Y, 4);

        doc = Open(Part("zed"));
        Unfold(AcceptZed);
        box = Assert.Single(Curves(doc, "11 - 2D geo::Zed::Outside cut")).GetBoundingBox(true);
        // The zed has two 90° bends, so its neutral-axis length of 6.875 loses two deductions.
        Assert.Equal(6.875 - 2 * BendDeduction.Compute(90, 0.125), box.Max.X - box.Min.X, 4);
        Assert.Equal(2.5, box.Max.Y - box.Min.Y, 4);

        doc = Open(Part("vee"));                              // a 60° bend: its face normals are 120° apart
        string printed = Unfold("Vee 6\n\noff\ninplace\n");
        box = Assert.Single(Curves(doc, "11 - 2D geo::Vee::Outside cut")).GetBoundingBox(true);
        // The two vee legs add up to 2.891747 + 1.891747, less a single 60° deduction.
        Assert.Equal(2.891747 + 1.891747 - BendDeduction.Compute(60, 0.125), box.Max.X - box.Min.X, 4);
        Assert.Contains("bend: 60.0 UP", printed);
        Assert.DoesNotContain("angle from BFS", printed);    // the NAS edge angle agrees with the unrolled one
    }

    [Fact]
    public void HolesInAFlangeAndAcrossABendAreInsideCuts()
    {
        var doc = Open(Part("holes"));
        Unfold("Holey 13\n\noff\ninplace\n");
        var holes = Curves(doc, "11 - 2D geo::Holey::Inside cut");
        Assert.Equal(2, holes.Count);
        Assert.All(holes, h => Assert.True(h.IsClosed));
        // Sizes are rounded to four places so that the tuples below can be compared exactly.
        var sizes = holes.Select(h => h.GetBoundingBox(true)).Select(b => (Math.Round(b.Max.X - b.Min.X, 4), Math.Round(b.Max.Y - b.Min.Y, 4)));
        Assert.Contains((0.5, 0.5), sizes);              // the square hole in the 3 in leg
        Assert.Contains((1.7749, 1.0), sizes);           // the slot across the bend, less the deduction
    }

    [Fact]
    public void BendLinesHaveDiamondsAndDashes()
    {
        // Doubling Y makes the bend 8 in long, so the dashes described below have room.
        var doc = Open(Scaled(Part("bracket"), 1, 2, 1));
        Unfold(Accept);
        var mark = Curves(doc, Geo + "Mark");
        Assert.Equal(2, mark.Count(IsDiamond));
        Assert.Equal(2, mark.Count(c => IsLine(c, 3.0)));   // an 8 in bend: a 3 in dash from each end

        doc = Open(Part("zed"));
        Unfold(AcceptZed);
        mark = Curves(doc, "11 - 2D geo::Zed::Mark");
        // The zed has two bends with a diamond at each end, which gives 4.
        Assert.Equal(4, mark.Count(IsDiamond));
        Assert.Equal(2, mark.Count(c => IsLine(c, 2.5)));   // 2.5 in bends: one line between the diamonds
    }

    [Fact]
    public void BendLabelsAreGroupedStencilTextAndSuspectWhereTheyDoNotFit()
    {
        var doc = Open(Part("zed"));
        string printed = Unfold(AcceptZed);
        Assert.Contains("bend: 90.0 DN", printed);
        Assert.Contains("bend: 90.0 UP", printed);
        var labelGroups = LabelGroups(doc, "11 - 2D geo::Zed::Mark");
        // Each label is its own group, one curve per glyph, so the group sizes must equal the
        // glyph counts of "90 DN" and "90 UP". Both lists are sorted, so the order of the bends
        // does not matter.
        Assert.Equal(new[] { StencilGlyphs.RenderText("90 DN", 1).Count, StencilGlyphs.RenderText("90 UP", 1).Count }.OrderBy(n => n),
                     labelGroups.OrderBy(n => n));

        doc = Open(Scaled(Part("bracket"), 1, 0.125, 1));  // 0.5 in wide: no room for the text
        printed = Unfold(Accept);
        Assert.Contains("'90 UP' could not fit on solid material", printed);
        // A label that does not fit still appears, with "?" appended to its text.
        Assert.Equal(StencilGlyphs.RenderText("90 UP?", 1).Count, Assert.Single(LabelGroups(doc, Geo + "Mark")));
    }

    // Sizes of the groups on the mark layer other than the group of all the output.
    static int[] LabelGroups(RhinoDoc doc, string mark) =>
        On(doc, mark).SelectMany(o => o.Attributes.GetGroupList() ?? new int[0])
            .GroupBy(g => g).Where(g => g.Count() < On(doc, mark).Count).Select(g => g.Count()).ToArray();

    [Fact]
    public void ThicknessIsAskedOnceThenReadFromThePart()
    {
        var doc = Open(Part("bracket"));
        var part = On(doc, "08 - Static parts::Fabricated::Bracket").Single();
        // Input ends after the pick, so the thickness prompt reads Escape. Nothing is added beyond
        // the part and its ink line, and no thk value is written.
        string printed = Unfold("Bracket 4");                                   // Escape at the thickness prompt
        Assert.Contains("measured thickness: 0.1250", printed);
        Assert.Equal(2, doc.Objects.Count());
        Assert.Null(part.Attributes.GetUserString("thk"));

        printed = Unfold("Bracket 4\n2\n0.12\noff\ninplace\n");           // out of range, asked again, then typed
        // The thickness prompt text is printed twice: the 2 is rejected as above 1, and then 0.12
        // is accepted.
        Assert.Equal(2, printed.Split(new[] { "measured thickness" }, StringSplitOptions.None).Length - 1);
        Assert.Equal("0.1200in", part.Attributes.GetUserString("thk"));
        var box = Assert.Single(Curves(doc, Geo + "Outside cut")).GetBoundingBox(true);
        Assert.Contains("Number must be less than or equal to 1.", printed);
        // With 0.12 entered, the flat width is the 4.87 neutral length less a deduction computed
        // at 0.12.
        Assert.Equal(4.87 - BendDeduction.Compute(90, 0.12), box.Max.X - box.Min.X, 4);

        printed = Unfold("Bracket 4\noff\ninplace\n");                   // no thickness prompt on the next run
        Assert.DoesNotContain("measured thickness", printed);
        Assert.Contains("cached from obj 'thk' attribute", printed);
        // This run reads thk from the part and adds a second outline, so the layer now holds two.
        Assert.Equal(2, Curves(doc, Geo + "Outside cut").Count);

        // In millimetres the inch-valued thk is converted to 3.1750, and the width scales to
        // 4.7749 × 25.4, checked to two places.
        doc = Open(Scaled(Part("bracket"), 25.4, 25.4, 25.4), UnitSystem.Millimeters);
        part = On(doc, "08 - Static parts::Fabricated::Bracket").Single();
        var attrs = part.Attributes.Duplicate();
        attrs.SetUserString("thk", "0.125in");
        doc.Objects.ModifyAttributes(part, attrs, true);
        printed = Unfold("Bracket 4\noff\ninplace\n");
        Assert.Contains("'0.125in' → 3.1750 in doc units", printed);
        box = Assert.Single(Curves(doc, Geo + "Outside cut")).GetBoundingBox(true);
        Assert.Equal(4.7749 * 25.4, box.Max.X - box.Min.X, 2);
    }

    [Fact]
    public void BendCountIsWrittenAndTheThreeDCopyCarriesTheMetadata()
    {
        var doc = Open(Part("zed"));
        Unfold(AcceptZed);
        var part = On(doc, "08 - Static parts::Fabricated::Zed").Single();
        // The bend count is stored as a user string on the part and on its solid copy under "10 -
        // Fab 3D::Plate".
        Assert.Equal("2", part.Attributes.GetUserString("bends"));
        var copy = On(doc, "10 - Fab 3D::Plate::Zed").Single();
        Assert.Equal("Zed", copy.Attributes.Name);
        Assert.Equal("0.1250in", copy.Attributes.GetUserString("thk"));
        Assert.Equal("2", copy.Attributes.GetUserString("bends"));
        Assert.True(((Brep)copy.Geometry).IsSolid);
    }

    [Fact]
    public void InkOnTheUnrolledSideComesOutOnMark()
    {
        // a second ink line on the outer face of the 3 in leg, the side that is not unrolled
        var doc = Open(Part("bracket") + "\ng 09 - Ink lines::Outer\no Outer ink\nv 0 1 1\nv 0 3 2\nl 16 17\n");
        // Three objects: the part, its own ink line and the added one.
        Assert.Equal(3, doc.Objects.Count());
        string printed = Unfold(Accept);
        Assert.Contains("ink curves: 1", printed);
        // Exactly one three-point polyline appears on Mark, lying at the neutral-axis height of
        // 0.0625.
        var ink = Assert.Single(Curves(doc, Geo + "Mark"), c => c.TryGetPolyline(out var pl) && pl.Count == 3);
        Assert.Equal(2.8284, ink.GetLength(), 4);
        Assert.Equal(0.0625, ink.PointAtStart.Z, 4);
    }

    [Fact]
    public void PlacementInPlaceAtOriginOrAtATypedPoint()
    {
        var doc = Open(Part("bracket"));
        Unfold(Accept);
        Assert.True(Assert.Single(Curves(doc, Geo + "Outside cut")).TryGetPolyline(out var outline));
        Assert.All(outline, p => Assert.Equal(0.0625, p.Z, 6));          // the neutral-axis plane of the picked leg

        doc = Open(Part("bracket"));
        Unfold("Bracket 4\n\noff\norigin\n");
        // Objects are enumerated in the order they were added, so skipping two leaves only the
        // unfold output.
        var output = doc.Objects.Skip(2).ToList();
        Assert.Equal(0.0, Box(output.Where(o => o.Geometry is Curve).Select(o => o.Geometry)).Max.Z, 6);
        var atOrigin = Box(output.Select(o => o.Geometry));

        doc = Open(Part("bracket"));
        string printed = Unfold("Bracket 4\n\noff\nselect\n10,20,0\n");
        Assert.Contains("Place flat pattern", printed);
        var box = Box(doc.Objects.Skip(2).Select(o => o.Geometry));
        // A typed point centres the output's bounding box on it in X and Y.
        Assert.Equal(10.0, (box.Min.X + box.Max.X) / 2, 6);
        Assert.Equal(20.0, (box.Min.Y + box.Max.Y) / 2, 6);
        Assert.All(doc.Objects, o => Assert.False(o.IsHidden));

        doc = Open(Part("bracket"));
        printed = Unfold("Bracket 4\n\noff\nselect\n");                 // Escape at the point prompt
        Assert.Contains("placement cancelled, output at origin", printed);
        box = Box(doc.Objects.Skip(2).Select(o => o.Geometry));
        // Escape at the point prompt gives the same box as the origin run.
        Assert.Equal(atOrigin.Min.X, box.Min.X, 6);
        Assert.Equal(atOrigin.Max.Y, box.Max.Y, 6);
    }

    [Fact]
    public void DebugLogGoesToAFileTheClipboardOrNowhere()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        Open(Part("bracket"));
        Unfold($"Bracket 4\n\nfile\ninplace\n{file}\n");
        Assert.StartsWith("=== unfold-to-2d ===", File.ReadAllText(file));

        string clip = null;
        // The WinForms clipboard needs a single-threaded apartment, so this run happens on its own
        // STA thread. The test joins that thread before reading clip.
        var sta = new Thread(() => {
            Clipboard.Clear();
            Open(Part("bracket"));
            Unfold("Bracket 4\n\nclipboard\ninplace\n");
            clip = Clipboard.GetText();
        });
        sta.SetApartmentState(ApartmentState.STA);
        sta.Start();
        sta.Join();
        Assert.Contains("=== unfold-to-2d ===", clip);

        Open(Part("bracket"));
        string printed = Unfold(Accept);
        Assert.DoesNotContain("debug log", printed);
        // After this run, Sticky.DebugMode holds "off".
        Assert.Equal("off", Sticky.DebugMode);
    }

    [Fact]
    public void OutputLayersMirrorThePartsLayer()
    {
        var doc = Open(Part("bracket"));
        Unfold(Accept);
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), Layer(doc, Geo + "Outside cut").Color.ToArgb());
        Assert.Equal(System.Drawing.Color.FromArgb(0xFF, 0x00, 0xFF).ToArgb(), Layer(doc, Geo + "Inside cut").Color.ToArgb());
        Assert.Equal(System.Drawing.Color.FromArgb(0x00, 0x7F, 0x00).ToArgb(), Layer(doc, Geo + "Mark").Color.ToArgb());

        // Moving the part to another layer changes the output folders: they take the last segment
        // of the part's layer path.
        doc = Open(Part("bracket").Replace("g 08 - Static parts::Fabricated::Bracket", "g Shop::Left bracket"));
        Unfold(Accept);
        Assert.Single(Curves(doc, "11 - 2D geo::Left bracket::Outside cut"));
        Assert.Single(On(doc, "10 - Fab 3D::Plate::Left bracket"));
    }

    /// <summary>
    /// Looks the layer up by full path, compared ignoring case.
    /// </summary>
    static Layer Layer(RhinoDoc doc, string path) => doc.Layers[doc.Layers.FindByFullPath(path, -1)];

    [Fact]
    public void BendAnalysisGivesAnglesNeutralAxisFacesAndDirections()
    {
        var doc = Open(Part("zed"));
        var brep = (Brep)On(doc, "08 - Static parts::Fabricated::Zed").Single().Geometry;
        var fc = FaceClassification.ClassifyFaces(brep, 0.125);
        var split = FaceClassification.JoinSheetFaces(brep, fc.SheetFaces, fc.Partners, 8);
        // The order matches the command's: classify the faces, split them with face 8 picked, then
        // build the neutral-axis faces from the reference side.
        var nas = NeutralAxis.Construct(split.RefSide, 0.125, brep, split.OtherSide, fc.Partners);

        var bends = Bends.Identify(split.RefSide);
        Bends.ProjectToNeutralAxis(bends, nas);
        // Up and down are judged against +Z.
        Bends.DetermineDirections(bends, new Vector3d(0, 0, 1));

        Assert.Equal(2, bends.Count);
        Assert.All(bends, b => Assert.Equal(90.0, b.Angle));
        Assert.All(bends, b => Assert.Equal(2.5, b.NaAxis.Length, 4));
        // The three neutral-axis faces are chained: face 1 shares one bend with face 0 and one
        // with face 2.
        Assert.Equal(new[] { (0, 1), (1, 2) }, bends.Select(b => (Math.Min(b.NaFaceA, b.NaFaceB), Math.Max(b.NaFaceA, b.NaFaceB))).OrderBy(p => p));
        Assert.Equal(new[] { "DN", "UP" }, bends.Select(b => b.Direction).OrderBy(d => d));
    }

    [Fact]
    public void OpenPartsAndABlankPickAreRefused()
    {
        // Removing that face leaves the bracket open, so the command stops before adding any
        // output.
        var doc = Open(Part("bracket").Replace("f 2 8 9 3\n", ""));
        string printed = Unfold(Accept);
        Assert.Contains("error: part must be a closed polysurface (solid)", printed);
        Assert.Equal(2, doc.Objects.Count());

        doc = Open(Part("bracket"));
        Unfold("\n");
        Assert.Equal(2, doc.Objects.Count());
        // A blank pick adds nothing, not even the top output layer.
        Assert.Equal(-1, doc.Layers.FindByFullPath("11 - 2D geo", -1));
    }
}
