using System.Text.Json.Serialization;
using RdpClient.Core.Settings;

namespace RdpClient.Core.Models;

/// <summary>
/// One saved connection. Nullable option properties mean "use the default"; derived properties are
/// marked JsonIgnore so they are not written to the file.
/// </summary>
public sealed class ConnectionEntry
{
    /// <summary>
    /// A fresh Id for every new instance; when read from JSON the stored Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    public ConnectionProtocol Protocol { get; set; }

    public int? Port { get; set; }

    public string Username { get; set; } = "";

    public string Domain { get; set; } = "";

    /// <summary>
    /// Where this connection sits in the list, or null to fall back to name.
    ///
    /// Kept separate from the name so drag and drop can reorder entries
    /// without renaming them, and so new entries can choose to go first
    /// (negative values) or last.
    /// </summary>
    public int? SortOrder { get; set; }

    public string Group { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>
    /// Per-connection override of the default RDP options. Empty values fall
    /// back to the defaults in Settings.json, so using the defaults needs no
    /// entry at all.
    /// </summary>
    public bool? RedirectClipboard { get; set; }
    public bool? RedirectDrives { get; set; }
    public bool? RedirectPrinters { get; set; }
    public bool? EnableNla { get; set; }
    public bool? DynamicResolution { get; set; }

    /// <summary>
    /// Public key authentication for SSH.
    ///
    /// Off by default: most systems rely on a password, and only then does the
    /// stored (encrypted) password apply.
    ///
    /// When on, the connection authenticates with <see cref="SshKeyId"/>, so
    /// turn it on only for machines that accept the key.
    /// </summary>
    public bool UsePrivateKey { get; set; }

    /// <summary>The vault key this SSH connection authenticates with, when <see cref="UsePrivateKey"/> is on.</summary>
    public Guid? SshKeyId { get; set; }

    /// <summary>
    /// Per-connection terminal settings for SSH. Empty values fall back to the
    /// terminal defaults in Settings.json, and a host with its own font or
    /// highlighter keeps it when the global one changes.
    /// </summary>
    public string? TerminalFontFamily { get; set; }
    public double? TerminalFontSize { get; set; }
    public TerminalColorScheme? TerminalColors { get; set; }

    /// <summary>
    /// Opens an SFTP tab alongside the terminal, so the server's files can be
    /// browsed and moved without a second connection.
    ///
    /// Off by default: a tunnelled or key-only host may well refuse the
    /// subsystem, and a tab that fails every time it is opened gets hated.
    /// </summary>
    public bool? OpenFileManager { get; set; }

    /// <summary>
    /// Which highlighter the terminal uses for this host.
    ///
    /// Overrides the global choice, including off: some hosts print enough
    /// that a highlighting pass per refresh is slow.
    /// </summary>
    public TerminalHighlight? TerminalHighlight { get; set; }

    /// <summary>
    /// How often to send an SSH keepalive, in seconds, so that a NAT or
    /// firewall does not drop a session that has gone quiet.
    ///
    /// 0 turns it off for this host. Left empty, the default from
    /// Settings.json is used.
    /// </summary>
    public int? SshKeepAliveSeconds { get; set; }

    /// <summary>Mirrors the session to a log file on disk from the first byte.</summary>
    public bool? SessionLog { get; set; }

    /// <summary>
    /// A shared credential in the vault, used instead of <see cref="Username"/>,
    /// <see cref="Domain"/> and the own password.
    /// </summary>
    /// <remarks>
    /// The username and domain are still stored here, so the connection list can
    /// show who it would log in as without the vault, and as the fallback if the
    /// credential has been removed.
    /// </remarks>
    public Guid? CredentialId { get; set; }

    /// <summary>
    /// True when this entry has no overrides of its own, i.e. nothing
    /// would be changed by <see cref="ResetOptions"/>.
    /// </summary>
    [JsonIgnore]
    public bool UsesDefaultOptions =>
        RedirectClipboard is null && RedirectDrives is null && RedirectPrinters is null && EnableNla is null
        && DynamicResolution is null && TerminalFontFamily is null && TerminalFontSize is null
        && TerminalColors is null && OpenFileManager is null && TerminalHighlight is null
        && SshKeepAliveSeconds is null && SessionLog is null;

    /// <summary>
    /// Clears all per-connection overrides so the connection uses the
    /// defaults from Settings.json again.
    /// </summary>
    public void ResetOptions()
    {
        // Must clear exactly the properties UsesDefaultOptions checks; a new override needs adding
        // to both. UsePrivateKey, SshKeyId and CredentialId are kept because they are not options.
        RedirectClipboard = null;
        RedirectDrives = null;
        RedirectPrinters = null;
        EnableNla = null;
        DynamicResolution = null;
        TerminalFontFamily = null;
        TerminalFontSize = null;
        TerminalColors = null;
        OpenFileManager = null;
        TerminalHighlight = null;
        SshKeepAliveSeconds = null;
        SessionLog = null;
    }

    [JsonIgnore]
    public int EffectivePort
    {
        get
        {
            // Null or anything outside 1 to 65535 falls back to the protocol default, e.g. Port 0
            // with Ssh gives 22.
            return Port is > 0 and < 65536 ? Port.Value : DefaultPort(Protocol);
        }
    }

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Blank or whitespace names show the host instead.
            return string.IsNullOrWhiteSpace(Name) ? Host : Name;
        }
    }

    public static int DefaultPort(ConnectionProtocol protocol)
    {
        // A protocol not listed gets 0.
        return protocol switch
        {
            ConnectionProtocol.Rdp => 3389,
            ConnectionProtocol.Ssh => 22,
            _ => 0
        };
    }

    public ConnectionEntry Clone(bool newId = false)
    {
        // Shallow copy: every property is copied as is, including Id, so without newId the copy
        // still refers to the same connection.
        ConnectionEntry copy = (ConnectionEntry)MemberwiseClone();

        if (newId)
        {
            copy.Id = Guid.NewGuid();
        }

        return copy;
    }

    public static string NormalizeGroup(string? group)
    {
        // Null or whitespace means the root.
        if (string.IsNullOrWhiteSpace(group))
        {
            return "";
        }

        // Both slash kinds split, parts are trimmed and empty ones dropped, e.g. " A\\ B //C "
        // gives "A/B/C".
        string[] parts = group.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return string.Join('/', parts);
    }
}
