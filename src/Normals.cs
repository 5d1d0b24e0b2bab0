/*
 * Returns a face's centroid paired with its surface normal at the closest surface point, flipped
 * for reversed orientation; returns null if duplicating the face, computing area properties or the
 * closest-point search fails.
 */
using Rhino.Geometry;

namespace IxreVia.Pillbug;

public static class Normals {
    public readonly record struct FaceNormal(Point3d Centroid, Vector3d Normal);

    public static FaceNormal? GetFaceOutwardNormal(Brep brep, int faceIndex) {
        var face = brep.Faces[faceIndex];
        var faceBrep = face.DuplicateFace(false);
        if (faceBrep == null) return null;

        var props = AreaMassProperties.Compute(faceBrep);
        if (props == null) return null;

        var centroid = props.Centroid;
        if (!face.ClosestPoint(centroid, out var u, out var v)) return null;

        var normal = face.NormalAt(u, v);
        if (face.OrientationIsReversed) normal = -normal;

        return new FaceNormal(centroid, normal);
    }
}
