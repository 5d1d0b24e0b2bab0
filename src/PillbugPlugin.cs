/*
 * Rhino plug-in class whose constructor stores itself in Instance.
 */
namespace IxreVia.Pillbug;

public sealed class PillbugPlugin : Rhino.PlugIns.PlugIn
{
    public PillbugPlugin()
    {
        Instance = this;
    }

    public static PillbugPlugin? Instance { get; private set; }
}
