using System.Reflection;

namespace SageConnector.Common.Services;

/// <summary>
/// The version a connector program reports about itself, read from the <b>entry assembly</b>
/// so a shared library from another build never decides it.
/// </summary>
public static class ConnectorVersion
{
    /// <summary>The entry assembly's informational version, else its assembly version, else "0.0.0".</summary>
    public static string Current =>
        Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        ?? "0.0.0";
}
