/*
 * Asks the user to select a solid polysurface, ideally by clicking one face, and returns the brep,
 * that face's index and the object id. Cancelling, an empty selection, a non-brep, an open brep,
 * or a multi-face pick with no face all end in null, with a debug message for the last three.
 */
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxreVia.Pillbug;

public sealed record PickedPart(Brep Brep, int FaceIndex, System.Guid ObjectId);

public static class Picker
{
    public static PickedPart? PickPartAndFace()
    {
        var go = new GetObject();
        go.SetCommandPrompt("select part - pick the UP face (ctrl+shift+click)");
        go.GeometryFilter = ObjectType.Surface;
        // Sub-object selection together with the surface filter lets a single face of a
        // polysurface be picked.
        go.SubObjectSelect = true;
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = false;
        go.GroupSelect = false;

        go.Get();
        if (go.CommandResult() != Result.Success)
            return null;
        if (go.ObjectCount == 0)
            return null;

        var objRef = go.Object(0);

        var brep = objRef.Brep();
        if (brep is null)
        {
            Logging.Dbg("error: not a brep/polysurface");
            return null;
        }

        if (!brep.IsSolid)
        {
            Logging.Dbg("error: part must be a closed polysurface (solid)");
            return null;
        }

        var face = objRef.Face();
        if (face is null)
        {
            // A whole-object pick is accepted only when the brep has exactly one face, so the
            // choice is unambiguous.
            if (brep.Faces.Count == 1)
                face = brep.Faces[0];
            else
            {
                Logging.Dbg("error: click a face (ctrl+shift+click for sub-face)");
                return null;
            }
        }

        return new PickedPart(brep, face.FaceIndex, objRef.ObjectId);
    }
}
