/*
 * Asks on the command line for one of a fixed set of lowercase modes, offering the current Sticky
 * value as the default and storing the answer back in Sticky, so each later prompt starts from the
 * last choice. Both prompts share AskOption, which builds a GetOption from the option list.
 */
using Rhino.Input;
using Rhino.Input.Custom;

namespace IxreVia.Pillbug;

/// <summary>Command-line option prompts. Each prompt shows the current Sticky value as the
/// default and stores the choice back in Sticky.</summary>
public static class Prompts
{
    private static readonly string[] DebugModes = { "off", "clipboard", "file" };
    private static readonly string[] LocationModes = { "inplace", "origin", "select" };

    public static void PromptDebugMode()
    {
        var current = Sticky.DebugMode;
        Sticky.DebugMode = AskOption("Debug output", DebugModes, current);
    }

    public static string PromptLocation()
    {
        var current = Sticky.Location;
        var chosen = AskOption("Output location", LocationModes, current);
        Sticky.Location = chosen;
        return chosen;
    }

    private static string AskOption(string prompt, string[] options, string defaultChoice)
    {
        var opt = new GetOption();
        opt.SetCommandPrompt(prompt);
        opt.SetDefaultString(defaultChoice);
        foreach (var o in options)
        {
            opt.AddOption(o);
        }
        // Accepting nothing lets Enter keep the default; that, cancel, or any result other than an
        // option all return defaultChoice unchanged.
        opt.AcceptNothing(true);
        var result = opt.Get();
        if (result == GetResult.Option)
        {
            // Lowercasing matches the strings Sticky is compared against, such as "off" in
            // Logging.
            return opt.Option().EnglishName.ToLowerInvariant();
        }
        return defaultChoice;
    }
}
