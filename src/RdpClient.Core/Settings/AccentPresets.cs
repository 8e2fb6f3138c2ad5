namespace RdpClient.Core.Settings;

/// <summary>
/// The accent colours the app offers besides "System", which follows the Windows accent. Stored
/// settings keep the name, so an unknown or misspelt one falls back to "System" instead of an
/// accent the program can't draw.
/// </summary>
public static class AccentPresets
{
    public const string System = "System";

    /// <summary>Preset names in the order the settings list shows them, with their colours.</summary>
    public static readonly IReadOnlyList<(string Name, string Color)> All =
    [
        ("Blue", "#0078D4"),
        ("Teal", "#038387"),
        ("Green", "#107C10"),
        ("Purple", "#8764B8"),
        ("Red", "#D13438"),
        ("Orange", "#CA5010"),
    ];

    /// <summary>A known name in its own spelling, whatever its case; anything else gives "System".</summary>
    public static string Clean(string? accent)
    {
        var name = accent?.Trim() ?? "";
        return All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Name ?? System;
    }
}
