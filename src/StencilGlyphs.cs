/*
 * Holds a fixed table of stroke glyphs drawn on a grid whose cap height is 20 units, and turns
 * strings into flat polyline curves scaled to a requested height. RenderText places glyphs left to
 * right with a pen that advances by each glyph's width. MeasureTextWidth sums the same widths, so
 * a measured width matches the rendered layout. Characters with no glyph are skipped by both
 * without moving the pen, and only RenderText logs them.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

/// <summary>
/// Military / DoD stencil capital letter generator.
/// Output: Rhino Curves (PolylineCurves).
///
/// Stencil letter characteristics:
///   - Block capital letters (all caps)
///   - All strokes are straight lines (horizontal, vertical, diagonal)
///   - No curves — rectangular, angular letterforms
///   - Fixed proportions: cap height 20 units
///   - Letters sized to achieve target text height in document units
/// </summary>
public static class StencilGlyphs
{
    /// <summary>Native cap height of all glyphs in internal units.</summary>
    public const double GlyphCapHeight = 20.0;

    /// <summary>
    /// Built once when the class is first used. It has entries only for the digits, capital D, N,
    /// P, U, the question mark and space, and lookups are case sensitive, so lowercase letters find
    /// nothing.
    /// </summary>
    private static readonly Dictionary<char, Glyph> _glyphs = BuildGlyphs();

    /// <summary>
    /// AdvanceWidth is how far the pen moves after the glyph, in grid units. Each stroke is one
    /// polyline, closed when its first and last points match, as in the outline of 0.
    /// </summary>
    private sealed record Glyph(
        double AdvanceWidth,
        Point2d[][] Strokes);

    private static Dictionary<char, Glyph> BuildGlyphs()
    {
        const double H = GlyphCapHeight;

        // P and S are shorthand that keeps the tables compact; S simply returns its arguments as
        // an array.
        Point2d P(double x, double y) => new Point2d(x, y);
        Point2d[] S(params Point2d[] pts) => pts;

        var glyphs = new Dictionary<char, Glyph>();

        // The zero is a closed oval plus a diagonal from (12,17) to (2,3) through its middle.
        glyphs['0'] = new Glyph(14.0, new[]
        {
            S(P(7, 0), P(4, 1), P(2, 3), P(1, 7), P(1, 13), P(2, 17), P(4, 19), P(7, H),
              P(10, 19), P(12, 17), P(13, 13), P(13, 7), P(12, 3), P(10, 1), P(7, 0)),
            S(P(12, 17), P(2, 3)),
        });

        glyphs['1'] = new Glyph(8.0, new[]
        {
            S(P(2, 16), P(5, H), P(5, 0)),
            S(P(1, 0), P(8, 0)),
        });

        glyphs['2'] = new Glyph(13.0, new[]
        {
            S(P(2, 16), P(3, 18), P(5, H), P(8, H), P(10, 19), P(11, 18), P(12, 16),
              P(12, 14), P(11, 12), P(3, 3), P(2, 1), P(2, 0), P(12, 0)),
        });

        glyphs['3'] = new Glyph(13.0, new[]
        {
            S(P(2, 17), P(3, 19), P(5, H), P(8, H), P(10, 19), P(11, 17), P(11, 15),
              P(10, 13), P(8, 12), P(5, 12)),
            S(P(8, 12), P(10, 11), P(11, 9), P(11, 4), P(10, 1), P(8, 0), P(5, 0),
              P(3, 1), P(2, 3)),
        });

        glyphs['4'] = new Glyph(13.0, new[]
        {
            S(P(12, 0), P(12, H)),
            S(P(12, H), P(1, 7), P(12, 7)),
        });

        glyphs['5'] = new Glyph(13.0, new[]
        {
            S(P(11, H), P(3, H), P(2, 11), P(3, 12), P(5, 13), P(8, 13), P(10, 12),
              P(11, 10), P(11, 5), P(10, 2), P(8, 0), P(5, 0), P(3, 1), P(2, 3)),
        });

        glyphs['6'] = new Glyph(13.0, new[]
        {
            S(P(10, 18), P(8, H), P(5, H), P(3, 18), P(2, 15), P(2, 5), P(3, 2), P(5, 0),
              P(8, 0), P(10, 2), P(11, 5), P(11, 7), P(10, 9), P(8, 11), P(5, 11),
              P(3, 9), P(2, 7)),
        });

        glyphs['7'] = new Glyph(13.0, new[]
        {
            S(P(2, H), P(12, H), P(5, 0)),
        });

        glyphs['8'] = new Glyph(13.0, new[]
        {
            S(P(5, H), P(3, 19), P(2, 17), P(2, 15), P(3, 13), P(5, 12), P(8, 12),
              P(10, 13), P(11, 15), P(11, 17), P(10, 19), P(8, H), P(5, H)),
            S(P(5, 12), P(3, 11), P(2, 9), P(2, 3), P(3, 1), P(5, 0), P(8, 0),
              P(10, 1), P(11, 3), P(11, 9), P(10, 11), P(8, 12)),
        });

        glyphs['9'] = new Glyph(13.0, new[]
        {
            S(P(3, 2), P(5, 0), P(8, 0), P(10, 2), P(11, 5), P(11, 15), P(10, 18),
              P(8, H), P(5, H), P(3, 18), P(2, 15), P(2, 13), P(3, 11), P(5, 9),
              P(8, 9), P(10, 11), P(11, 13)),
        });

        glyphs['D'] = new Glyph(14.0, new[]
        {
            S(P(2, 0), P(2, H)),
            S(P(2, H), P(8, H), P(11, 19), P(12, 17), P(13, 14), P(13, 6), P(12, 3),
              P(11, 1), P(8, 0), P(2, 0)),
        });

        glyphs['N'] = new Glyph(14.0, new[]
        {
            S(P(2, 0), P(2, H)),
            S(P(2, H), P(12, 0)),
            S(P(12, 0), P(12, H)),
        });

        glyphs['P'] = new Glyph(13.0, new[]
        {
            S(P(2, 0), P(2, H)),
            S(P(2, H), P(8, H), P(10, 19), P(11, 18), P(12, 16), P(12, 13), P(11, 11),
              P(10, 10), P(8, 9), P(2, 9)),
        });

        glyphs['U'] = new Glyph(14.0, new[]
        {
            S(P(2, H), P(2, 5), P(3, 2), P(5, 0), P(8, 0), P(10, 2), P(11, 5), P(11, H)),
        });

        glyphs['?'] = new Glyph(12.0, new[]
        {
            S(P(3, 15), P(3, 17), P(4, 19), P(6, H), P(9, H), P(11, 19), P(12, 17),
              P(12, 15), P(11, 13), P(9, 11), P(7, 10), P(7, 7)),
            S(P(7, 2), P(7, 1)),
        });

        // Space draws nothing and only moves the pen by 8 grid units.
        glyphs[' '] = new Glyph(8.0, Array.Empty<Point2d[]>());

        return glyphs;
    }

    /// <summary>
    /// Renders text to Rhino Curve objects (PolylineCurves).
    /// The returned geometry is in a local coordinate space: X to the right,
    /// Y up, Z = 0.
    /// </summary>
    public static List<Curve> RenderText(string text, double textHeight)
    {
        // A height of 5 gives a scale of 0.25, so the 20-unit cap height becomes 5.
        double scale = textHeight / GlyphCapHeight;
        var curves = new List<Curve>();
        // Pen position is kept in grid units and scaled together with each point.
        double penX = 0.0;

        foreach (char ch in text)
        {
            if (!_glyphs.TryGetValue(ch, out var glyph))
            {
                Logging.Dbg($"    StencilGlyphs: no glyph for '{ch}', skipping");
                continue;
            }

            foreach (var stroke in glyph.Strokes)
            {
                // A polyline needs at least two points. Every stroke in the table has two or more,
                // so this only guards against shorter ones.
                if (stroke.Length < 2)
                    continue;

                var pts = new Point3d[stroke.Length];
                for (int i = 0; i < stroke.Length; i++)
                {
                    // For the text 01 at scale 0.25, the 1 starts at penX 14, so its top point
                    // (5,20) lands at (4.75,5,0).
                    pts[i] = new Point3d(
                        (stroke[i].X + penX) * scale,
                        stroke[i].Y * scale,
                        0.0);
                }
                curves.Add(new PolylineCurve(pts));
            }

            // Only found glyphs reach this line, so skipped characters leave no gap.
            penX += glyph.AdvanceWidth;
        }

        return curves;
    }

    /// <summary>
    /// Returns total width of the given string, scaled to the given text height.
    /// </summary>
    public static double MeasureTextWidth(string text, double textHeight)
    {
        // For 01 at height 5 the width is (14 + 8) × 0.25 = 5.5, which includes the spacing after
        // the last glyph.
        double scale = textHeight / GlyphCapHeight;
        double width = 0.0;
        foreach (char ch in text)
        {
            if (_glyphs.TryGetValue(ch, out var glyph))
                width += glyph.AdvanceWidth;
        }
        return width * scale;
    }
}
