using System.Reflection;

namespace RdpClient.Core;

/// <summary>The product name and version as log lines and export files show them.</summary>
public static class AppInfo
{
    public const string DisplayName = "RubyRemote";

    /// <summary>
    /// The informational version without the "+commit" build metadata the SDK appends, else the
    /// assembly version.
    /// </summary>
    public static string DisplayVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
