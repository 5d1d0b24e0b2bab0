/*
 * Registers the UnfoldTo2d command, which runs UnfoldTo2d.Run and reports success once it returns.
 */
using Rhino;
using Rhino.Commands;

namespace IxreVia.Pillbug;

public sealed class UnfoldTo2dCommand : Command
{
    public override string EnglishName => "UnfoldTo2d";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        UnfoldTo2d.Run();
        return Result.Success;
    }
}
