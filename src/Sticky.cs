namespace IxreVia.Pillbug;

/// <summary>Remembered output choices for the unfolder commands, kept for the session.</summary>
public static class Sticky
{
    /// <summary>Where the debug log goes: off | clipboard | file.</summary>
    public static string DebugMode { get; set; } = "off";

    /// <summary>Where geometry lands: inplace (over the source part) | origin | select.</summary>
    public static string Location { get; set; } = "inplace";
}
