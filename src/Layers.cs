using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace IxreVia.Pillbug;

/// <summary>
/// Holds the full layer paths of the Outside cut, Inside cut and Mark sublayers that
/// EnsureSublayers created or found.
/// </summary>
public sealed record PillbugSublayers(string Outside, string Inside, string Mark);

public static class Layers
{
    public const string StaticPartsRoot = "08 - Static parts";

    /// <summary>Maps a source layer path to the mirrored output hierarchy: under the
    /// "08 - Static parts" root, the root and the category below it are dropped and the
    /// rest of the path is kept. Any other path keeps only its last leaf.</summary>
    public static string MirroredHierarchy(string sourceLayer)
    {
        if (string.IsNullOrEmpty(sourceLayer))
        {
            return "";
        }
        var parts = sourceLayer.Split(new[] { "::" }, StringSplitOptions.None);
        // At least three segments are needed: "08 - Static parts::Fabricated" has only two, so it
        // falls through to the leaf rule and gives "Fabricated".
        if (parts.Length >= 3 && parts[0].Trim() == StaticPartsRoot)
        {
            // e.g. "08 - Static parts::Fabricated::Tripping foot::chassis" ->
            // "Tripping foot::chassis".
            return string.Join("::", parts.Skip(2).Select(p => p.Trim()));
        }
        // Any other path keeps only its trimmed leaf, e.g. "A::B:: C " -> "C".
        return parts[parts.Length - 1].Trim();
    }

    /// <summary>Creates the layer hierarchy at an explicit per-category color and returns
    /// the sublayer full paths. One band per unfolded part, mirroring the 08 source.
    /// Outside cut = blue; Inside cut = magenta; Mark = green.</summary>
    public static PillbugSublayers EnsureSublayers(string partLayer = "")
    {
        var band = MirroredHierarchy(partLayer);
        // An empty band, from an empty or null partLayer, puts the three sublayers directly under
        // "11 - 2D geo".
        var intermediate = string.IsNullOrEmpty(band) ? "11 - 2D geo" : "11 - 2D geo::" + band;
        var doc = RhinoDoc.ActiveDoc;
        EnsureLayerExists(doc, "11 - 2D geo", null);
        if (!string.IsNullOrEmpty(band))
        {
            EnsureLayerExists(doc, intermediate, null);
        }
        var outside = intermediate + "::Outside cut";
        var inside = intermediate + "::Inside cut";
        var mark = intermediate + "::Mark";
        // Colors are applied only when a leaf is created; a sublayer that already exists keeps its
        // current color.
        EnsureLayerExists(doc, outside, System.Drawing.Color.Blue);
        EnsureLayerExists(doc, inside, System.Drawing.Color.FromArgb(0xFF, 0x00, 0xFF));
        EnsureLayerExists(doc, mark, System.Drawing.Color.FromArgb(0x00, 0x7F, 0x00));
        return new PillbugSublayers(outside, inside, mark);
    }

    /// <summary>Returns the layer's index, creating the full path (with optional leaf
    /// color) if absent. Walks the path segment-by-segment so every existing ancestor
    /// is reused and each new node finds its parent id correctly.</summary>
    public static int EnsureLayerExists(RhinoDoc doc, string fullPath, System.Drawing.Color? color = null)
    {
        // The second argument is the value returned when nothing is found, so any negative result
        // means the path is absent.
        int found = doc.Layers.FindByFullPath(fullPath, -1);
        if (found >= 0)
        {
            return found;
        }
        var segs = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
        Guid parentId = Guid.Empty;
        var cumulative = "";
        int foundIdx = -1;
        foreach (var (seg, i) in segs.Select((v, i) => (v, i)))
        {
            // Rebuilding the prefix per segment lets each lookup reuse an existing ancestor, so
            // only the missing tail is added.
            cumulative = i == 0 ? seg : cumulative + "::" + seg;
            int subFound = doc.Layers.FindByFullPath(cumulative, -1);
            if (subFound >= 0)
            {
                parentId = doc.Layers[subFound].Id;
                foundIdx = subFound;
                continue;
            }
            var layer = new Layer { Name = seg, ParentLayerId = parentId };
            // Only the leaf gets the color; created ancestors keep the default layer color.
            if (color.HasValue && i == segs.Length - 1)
            {
                layer.Color = color.Value;
            }
            int idx = doc.Layers.Add(layer);
            if (idx < 0)
            {
                throw new InvalidOperationException($"failed to create layer '{cumulative}'");
            }
            parentId = doc.Layers[idx].Id;
            foundIdx = idx;
        }
        // This is the index of the last segment, i.e. the requested layer.
        return foundIdx;
    }
}
