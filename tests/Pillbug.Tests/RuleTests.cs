/*
 * Checks the rules beneath the unfold by calling them directly: bend deduction, parsing and
 * writing of the thk attribute, stencil text measurement, and the split of a part's faces into two
 * sheet sides. The attribute and face tests open a fresh bracket document through Session.Open.
 */
using System.Linq;
using IxreVia.Pillbug;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static Pillbug.Tests.Session;

namespace Pillbug.Tests;

/// <summary>The rules the unfold rests on.</summary>
public class RuleTests
{
    [Fact]
    public void BendDeductionIsNoneForAStraightFoldAndTheSetbackLessTheArcAt90()
    {
        Assert.Equal(0.0, BendDeduction.Compute(180, 0.125));
        // At 90° and 0.125 thickness the deduction is 0.1001, checked to four decimals.
        Assert.Equal(0.1001, BendDeduction.Compute(90, 0.125), 4);
    }

    [Fact]
    public void ThkAttributeParsesUnitsIgnoresJunkAndNeverOverwrites()
    {
        var doc = Open(Part("bracket"));
        var part = doc.Objects.First();
        // Writes the value through a duplicate, because ModifyAttributes replaces the part's
        // attributes with a copy. TryRead then reads the new set.
        double? Read(string value)
        {
            var attrs = part.Attributes.Duplicate();
            attrs.SetUserString(ThkAttribute.Key, value);
            doc.Objects.ModifyAttributes(part, attrs, true);
            return ThkAttribute.TryRead(part);
        }
        Assert.Equal(0.125, Read(" 0.125 Inch ").Value, 6);
        // With the document in inches, 63.5mm reads as 2.5 and 0.5ft as 6.
        Assert.Equal(2.5, Read("63.5mm").Value, 6);
        Assert.Equal(6.0, Read("0.5ft").Value, 6);
        Assert.Null(Read("3.2 furlongs"));
        // Trailing words, unknown units or a unit with no number give null.
        Assert.Null(Read("0.125in thick"));
        Assert.Null(Read("in"));

        ThkAttribute.WriteIfMissing(part, 0.25);
        // The existing "in" stays untouched even though it cannot be read.
        Assert.Equal("in", part.Attributes.GetUserString(ThkAttribute.Key));

        doc = Open(Part("bracket"), UnitSystem.Millimeters);
        part = doc.Objects.First();
        ThkAttribute.WriteIfMissing(part, 3.175);
        // In a millimetre document the value is written to four decimals with an "mm" suffix.
        Assert.Equal("3.1750mm", part.Attributes.GetUserString(ThkAttribute.Key));
        Assert.Equal(3.175, ThkAttribute.TryRead(part).Value, 6);
    }

    [Fact]
    public void StencilTextSkipsUnknownCharactersAndScalesWithHeight()
    {
        // The unknown characters "x" and "!" add neither curves nor width.
        Assert.Equal(StencilGlyphs.RenderText("90 UP", 1).Count, StencilGlyphs.RenderText("9x0 UP!", 1).Count);
        Assert.Equal(StencilGlyphs.MeasureTextWidth("90 UP", 1), StencilGlyphs.MeasureTextWidth("9x0 UP!", 1));
        Assert.Equal(2 * StencilGlyphs.MeasureTextWidth("90 DN", 0.5), StencilGlyphs.MeasureTextWidth("90 DN", 1), 9);
        var box = Labels.GetLabelBbox(StencilGlyphs.RenderText("90 DN", 2));
        Assert.Equal(2.0, box.Max.Y - box.Min.Y, 9);
    }

    [Fact]
    public void SheetFacesSplitIntoTwoConnectedSides()
    {
        // bracket.obj lists the profile faces in order outer bottom, end, inner top, inner upright, end, outer upright:
        // walking partners alone put the outer bottom and the inner upright on one side.
        var doc = Open(Part("bracket"));
        var brep = (Brep)doc.Objects.First().Geometry;
        var fc = FaceClassification.ClassifyFaces(brep, 0.125);
        // With 0.125 thickness, faces 2, 4, 5 and 7 are the sheet faces.
        Assert.Equal(new[] { 2, 4, 5, 7 }, fc.SheetFaces);

        var split = FaceClassification.JoinSheetFaces(brep, fc.SheetFaces, fc.Partners, 4);
        foreach (var side in new[] { split.RefSide, split.OtherSide }) {
            // Each side is two faces joined along a shared edge.
            Assert.Equal(2, side.Faces.Count);
            Assert.Contains(side.Edges, e => e.AdjacentFaces().Length == 2);
        }
        Assert.Equal(0.125, split.RefSide.GetBoundingBox(true).Min.Z, 6);   // the picked inner top and its upright
    }
}
