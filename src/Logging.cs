using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Rhino;

namespace IxreVia.Pillbug;

/// <summary>Debug log for the unfolder commands. The log buffer is reset at the
/// start of each run; callers add messages via Dbg() and Flush() at the end when DebugEnabled
/// is true.</summary>
public static class Logging
{
    /// <summary>Collected debug entries since the last Reset.</summary>
    public static IReadOnlyList<string> Log => _log;

    /// <summary>True when DebugMode is not "off".</summary>
    public static bool DebugEnabled => Sticky.DebugMode != "off";

    /// <summary>
    /// Call at the start of each run, or the previous run's lines are flushed again with the new
    /// ones.
    /// </summary>
    public static void Reset() => _log.Clear();

    /// <summary>Echoes msg to the console and appends it to the collected log buffer.</summary>
    public static void Dbg(string msg)
    {
        RhinoApp.WriteLine(msg);
        _log.Add(msg);
    }

    /// <summary>Writes the collected log based on the active DebugMode. No-op when DebugEnabled is false.</summary>
    public static void Flush()
    {
        // Also returns with an empty buffer, so no clipboard write or save dialog appears for a
        // run that logged nothing.
        if (!DebugEnabled || _log.Count == 0)
        {
            return;
        }
        var text = string.Join("\n", _log);
        // Any mode other than "clipboard" or "file" writes nothing. Flush never clears the buffer;
        // only Reset does.
        switch (Sticky.DebugMode)
        {
            case "clipboard":
                {
                    Clipboard.SetText(text);
                    RhinoApp.WriteLine($"debug log ({_log.Count} lines) copied to clipboard");
                    break;
                }
            case "file":
                {
                    // The timestamp gives each save a distinct default file name.
                    var stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var dlg = new Rhino.UI.SaveFileDialog
                    {
                        Title = "Save debug log",
                        DefaultExt = "txt",
                        FileName = $"unfold_debug_{stamp}.txt",
                        Filter = "Text files (*.txt)|*.txt"
                    };
                    // A cancelled dialog writes nothing and reports nothing.
                    if (dlg.ShowSaveDialog())
                    {
                        File.WriteAllText(dlg.FileName, text);
                        RhinoApp.WriteLine($"debug log saved to {dlg.FileName}");
                    }
                    break;
                }
        }
    }

    private static readonly List<string> _log = new();
}
