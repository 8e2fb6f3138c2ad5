/*
 * Holds app-wide preferences and the default connection settings that individual connection
 * entries may override with nullable values. Normalize repairs malformed or out-of-range values in
 * place, and Clone makes a copy whose lists are separate from the original. OptionsFor merges an
 * entry's overrides with these defaults into a ConnectionOptions record. InheritMatchingDefaults
 * clears overrides that add nothing. Normalize and OptionsFor share the static Clean helpers, so
 * both apply the same limits.
 */
using System.Text.Json.Serialization;
using RdpClient.Core.Models;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Settings;

public sealed class AppSettings
{
    public int Version { get; set; } = 1;
    public ThemePreference Theme { get; set; } = ThemePreference.System;
    public string Accent { get; set; } = AccentPresets.System;
    public TerminalColorScheme TerminalColors { get; set; } = TerminalColorScheme.Dark;
    public TerminalHighlight TerminalHighlight { get; set; } = TerminalHighlight.Standard;
    public string TerminalFontFamily { get; set; } = DefaultTerminalFont;
    public double TerminalFontSize { get; set; } = 14;
    public int SshKeepAliveSeconds { get; set; } = DefaultSshKeepAliveSeconds;
    public bool SshSessionLog { get; set; }
    public string SshSessionLogFolder { get; set; } = "";
    public bool RdpDynamicResolution { get; set; } = true;
    public bool RdpRedirectClipboard { get; set; } = true;
    public bool RdpRedirectDrives { get; set; }
    public bool RdpRedirectPrinters { get; set; }
    public bool RdpEnableNla { get; set; } = true;
    public int AutoLockMinutes { get; set; } = DefaultAutoLockMinutes;
    public bool LockVaultOnWindowsLock { get; set; } = true;
    public DateTime? VaultUpgradeReminderSnoozedUntil { get; set; }
    public bool SftpPanelOpen { get; set; }
    public bool SftpAlwaysOpen { get; set; }

    /// <summary>True if SFTP should open when a new SSH/SFTP tab starts.</summary>
    [JsonIgnore]
    public bool OpenSftpPanelInNewTabs => SftpAlwaysOpen || SftpPanelOpen;

    public bool SftpShowHidden { get; set; }
    public double SftpPanelWidth { get; set; } = DefaultSftpPanelWidth;
    public int RdpAutoReconnectAttempts { get; set; } = DefaultRdpAutoReconnectAttempts;
    public StartupBehavior Startup { get; set; } = StartupBehavior.None;
    public List<Guid> StartupConnections { get; set; } = [];
    public Guid? LastActiveTab { get; set; }
    public List<Guid> LastOpenTabs { get; set; } = [];
    public List<string> ExpandedFolders { get; set; } = [];
    public bool ConfirmCloseActiveSessions { get; set; } = true;

    public AppSettings Clone()
    {
        // MemberwiseClone copies the list references too, so the three lists are rebuilt below and
        // edits to the clone's lists leave the original untouched; a null list becomes empty.
        AppSettings clone = (AppSettings)MemberwiseClone();
        clone.ExpandedFolders = [.. ExpandedFolders ?? []];
        clone.StartupConnections = [.. StartupConnections ?? []];
        clone.LastOpenTabs = [.. LastOpenTabs ?? []];
        return clone;
    }

    /// <summary>Clamp out-of-range values without changing defaults.</summary>
    public void Normalize()
    {
        Accent = AccentPresets.Clean(Accent);
        if (!Enum.IsDefined(Theme)) Theme = ThemePreference.System;
        if (!Enum.IsDefined(TerminalColors)) TerminalColors = TerminalColorScheme.Dark;
        if (!Enum.IsDefined(TerminalHighlight)) TerminalHighlight = TerminalHighlight.Standard;
        // If stripping leaves nothing, CleanFont returns null and the default font is used.
        TerminalFontFamily = CleanFont(TerminalFontFamily) ?? DefaultTerminalFont;
        // For example, 40 becomes 32, 13.27 becomes 13.3 and NaN becomes 14.
        TerminalFontSize = CleanFontSize(TerminalFontSize) ?? 14;
        // For example, -5 becomes 0 and 5000 becomes 3600.
        SshKeepAliveSeconds = CleanKeepAlive(SshKeepAliveSeconds) ?? DefaultSshKeepAliveSeconds;
        // An invalid or relative folder becomes empty, and OptionsFor then substitutes the default
        // log directory.
        SshSessionLogFolder = CleanFolder(SshSessionLogFolder) ?? "";
        AutoLockMinutes = Math.Clamp(AutoLockMinutes, 0, MaxAutoLockMinutes);
        // Blank entries are dropped after group normalization, and case-insensitive duplicates
        // keep their first spelling. At most 1000 folders are kept.
        ExpandedFolders = [.. (ExpandedFolders ?? [])
            .Select(ConnectionEntry.NormalizeGroup)
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(1000)];
        // NaN or infinity resets to 320. For example, 100 becomes 220 and 250.6 becomes 251.
        SftpPanelWidth = double.IsFinite(SftpPanelWidth)
            ? Math.Round(Math.Clamp(SftpPanelWidth, MinSftpPanelWidth, MaxSftpPanelWidth))
            : DefaultSftpPanelWidth;
        RdpAutoReconnectAttempts = Math.Clamp(RdpAutoReconnectAttempts, 0, MaxRdpAutoReconnectAttempts);
        if (!Enum.IsDefined(Startup)) Startup = StartupBehavior.None;
        // Empty ids and duplicates are removed, and at most 200 entries are kept in their original
        // order.
        StartupConnections = [.. (StartupConnections ?? [])
            .Where(id => id != Guid.Empty)
            .Distinct()
            .Take(200)];
        LastOpenTabs = [.. (LastOpenTabs ?? [])
            .Where(id => id != Guid.Empty)
            .Take(200)];
        Version = 1;
    }

    /// <summary>
    /// Only Group and Protocol are set here. Every other field keeps whatever ConnectionEntry
    /// initializes it to, and no instance state is read.
    /// </summary>
    public ConnectionEntry NewConnection(
        string group = "",
        ConnectionProtocol protocol = ConnectionProtocol.Rdp) => new()
        {
            Group = ConnectionEntry.NormalizeGroup(group),
            Protocol = protocol,
        };

    /// <summary>
    /// Each override the entry sets wins; a null override falls back to the matching app-wide value
    /// here.
    /// </summary>
    public ConnectionOptions OptionsFor(ConnectionEntry entry)
    {
        bool dynamicResolution = entry.DynamicResolution ?? RdpDynamicResolution;
        bool redirectClipboard = entry.RedirectClipboard ?? RdpRedirectClipboard;
        bool redirectDrives = entry.RedirectDrives ?? RdpRedirectDrives;
        bool redirectPrinters = entry.RedirectPrinters ?? RdpRedirectPrinters;
        bool enableNla = entry.EnableNla ?? RdpEnableNla;
        // A font that cleans to nothing falls back to the app font rather than to an empty name.
        string font = CleanFont(entry.TerminalFontFamily) ?? TerminalFontFamily;
        double size = CleanFontSize(entry.TerminalFontSize) ?? TerminalFontSize;
        // An override that is not a defined enum value is ignored in the same way as a null one.
        TerminalColorScheme colors = entry.TerminalColors is { } scheme && Enum.IsDefined(scheme)
            ? scheme
            : TerminalColors;
        bool openSftp = entry.OpenFileManager ?? OpenSftpPanelInNewTabs;
        TerminalHighlight highlight = entry.TerminalHighlight is { } preset && Enum.IsDefined(preset)
            ? preset
            : TerminalHighlight;
        // An override is clamped rather than rejected, so 7200 becomes 3600.
        int keepAlive = CleanKeepAlive(entry.SshKeepAliveSeconds) ?? SshKeepAliveSeconds;
        // The session-log folder has no per-entry override. If the app setting is blank or
        // invalid, AppPaths.DefaultSessionLogDirectory is used.
        return new ConnectionOptions(
            dynamicResolution,
            redirectClipboard,
            redirectDrives,
            redirectPrinters,
            enableNla,
            TerminalFontFamily: font,
            TerminalFontSize: size,
            TerminalColors: colors,
            openSftp,
            highlight,
            keepAlive,
            entry.SessionLog ?? SshSessionLog,
            CleanFolder(SshSessionLogFolder) ?? AppPaths.DefaultSessionLogDirectory);
    }

    /// <summary>
    /// Returns true only if at least one of the twelve override fields changed; the tuple
    /// comparison checks each field, treating two nulls as equal.
    /// </summary>
    public bool InheritMatchingDefaults(ConnectionEntry entry)
    {
        var before = (
            entry.DynamicResolution, entry.RedirectClipboard, entry.RedirectDrives,
            entry.RedirectPrinters, entry.EnableNla, entry.TerminalFontFamily,
            entry.TerminalFontSize, entry.TerminalColors, entry.OpenFileManager,
            entry.TerminalHighlight, entry.SshKeepAliveSeconds, entry.SessionLog);
        if (entry.Protocol == ConnectionProtocol.Ssh)
        {
            // SSH entries lose every RDP override unconditionally, but their terminal and SSH
            // overrides are kept even when they match the defaults.
            entry.DynamicResolution = entry.RedirectClipboard = entry.RedirectDrives =
                entry.RedirectPrinters = entry.EnableNla = null;
        }
        else
        {
            // A lifted comparison: null never equals a bool, so an unset override stays null, and
            // true against a default of true is cleared.
            if (entry.DynamicResolution == RdpDynamicResolution) entry.DynamicResolution = null;
            if (entry.RedirectClipboard == RdpRedirectClipboard) entry.RedirectClipboard = null;
            if (entry.RedirectDrives == RdpRedirectDrives) entry.RedirectDrives = null;
            if (entry.RedirectPrinters == RdpRedirectPrinters) entry.RedirectPrinters = null;
            if (entry.EnableNla == RdpEnableNla) entry.EnableNla = null;
            // Non-SSH entries have their terminal and SSH fields cleared whether or not they
            // match.
            entry.TerminalFontFamily = null;
            entry.TerminalFontSize = null;
            entry.TerminalColors = null;
            entry.OpenFileManager = null;
            entry.TerminalHighlight = null;
            entry.SshKeepAliveSeconds = null;
            entry.SessionLog = null;
        }
        return before != (
            entry.DynamicResolution, entry.RedirectClipboard, entry.RedirectDrives,
            entry.RedirectPrinters, entry.EnableNla, entry.TerminalFontFamily,
            entry.TerminalFontSize, entry.TerminalColors, entry.OpenFileManager,
            entry.TerminalHighlight, entry.SshKeepAliveSeconds, entry.SessionLog);
    }

    /// <summary>Sanitize a font family name: strip quote/markup/CR/LF chars.</summary>
    public static string? CleanFont(string? font)
    {
        // For example, "\"Fira Code\";" becomes "Fira Code". Control characters, which include CR
        // and LF, are removed, and whitespace-only input yields null.
        string clean = new([.. (font ?? "").Where(c => c is not ('"' or '\'' or ';'
                or '<' or '>' or '\\') && !char.IsControl(c))]);
        return clean.Trim() is { Length: > 0 } trimmed ? trimmed : null;
    }

    /// <summary>
    /// Parse a keep-alive interval: "off", or a number with an optional
    /// sec / second(s) suffix. Returns false on anything unparseable.
    /// </summary>
    public static bool TryParseKeepAlive(string? text, out int seconds)
    {
        seconds = 0;
        string t = (text ?? "").Trim();
        // "off" yields 0 and succeeds; "0" is also accepted and means the same.
        if (t.Equals("off", StringComparison.OrdinalIgnoreCase)) return true;
        // Longer suffixes are checked first, so "30 seconds" strips "seconds" rather than the
        // final "s". Only one suffix is removed.
        foreach (string suffix in new[] { "seconds", "second", "sec", "s" })
        {
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^suffix.Length].TrimEnd();
                break;
            }
        }
        // NumberStyles.None rejects signs, inner spaces and separators, so "-5" fails. On failure
        // seconds may still hold the parsed value: "5000" returns false with 5000.
        return int.TryParse(t, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out seconds)
               && seconds is >= 0 and <= MaxSshKeepAliveSeconds;
    }

    /// <summary>
    /// Validate a session-log folder: a fully-qualified path with no
    /// control or otherwise-invalid path characters, or null if unusable.
    /// </summary>
    public static string? CleanFolder(string? folder)
    {
        string t = (folder ?? "").Trim();
        // For example, on Windows "C:\logs" passes, while "logs" and "C:logs" are not fully
        // qualified and yield null.
        return t.Length > 0 && t.Length <= 240
               && t.IndexOfAny(Path.GetInvalidPathChars()) < 0
               && Path.IsPathFullyQualified(t)
            ? t : null;
    }

    /// <summary>
    /// Zero or negative gives "Off"; 60 gives "60 s".
    /// </summary>
    public static string KeepAliveLabel(int seconds) =>
        seconds > 0 ? $"{seconds} s" : "Off";

    /// <summary>
    /// Null passes through as null so callers can fall back to another value; any other value is
    /// clamped to 0..3600.
    /// </summary>
    public static int? CleanKeepAlive(int? seconds) =>
        seconds is { } value ? Math.Clamp(value, 0, MaxSshKeepAliveSeconds) : null;

    /// <summary>Clamp the terminal font size to its usable range.</summary>
    public static double? CleanFontSize(double? size) =>
        size is { } value && double.IsFinite(value)
            ? Math.Round(Math.Clamp(value, MinTerminalFontSize, MaxTerminalFontSize), 1)
            : null;

    /// <summary>
    /// These bounds are applied by CleanFontSize, both in Normalize and in OptionsFor.
    /// </summary>
    public const double MinTerminalFontSize = 8;
    public const double MaxTerminalFontSize = 32;
    public const int MaxAutoLockMinutes = 1440;
    public const int MaxRdpAutoReconnectAttempts = 10;
    public const int DefaultRdpAutoReconnectAttempts = 3;
    public const string DefaultTerminalFont = "Cascadia Mono";
    public const int DefaultSshKeepAliveSeconds = 60;
    public const int MaxSshKeepAliveSeconds = 3600;
    public const int DefaultAutoLockMinutes = 15;
    /// <summary>
    /// Normalize clamps the stored width to the range 220..1200 and uses 320 when the width is not
    /// finite.
    /// </summary>
    public const double DefaultSftpPanelWidth = 320;
    public const double MinSftpPanelWidth = 220;
    public const double MaxSftpPanelWidth = 1200;
}
