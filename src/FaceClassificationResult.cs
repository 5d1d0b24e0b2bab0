using System.Collections.Generic;

namespace IxreVia.Pillbug
{
    /// <summary>
    /// Result of classifying the faces of a heal-unioned Brep.
    /// </summary>
    /// <param name="SheetFaces">Face indices classified as flat sheet material.</param>
    /// <param name="EdgeFaces">Face indices classified as tapered hem/bend faces.</param>
    /// <param name="Partners">Map from each hem/bend edge-face index to its partner sheet face index.</param>
    public sealed record FaceClassificationResult(
        List<int> SheetFaces,
        List<int> EdgeFaces,
        Dictionary<int, int> Partners);
}
