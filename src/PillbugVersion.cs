/*
 * Resolves a version string once, preferring the informational version attribute, then the
 * assembly version, then "0.0.0".
 */
using System.Reflection;

namespace IxreVia.Pillbug;

internal static class PillbugVersion
{
    public static readonly string Value =
        typeof(PillbugVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
        ?? typeof(PillbugVersion).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";
}
