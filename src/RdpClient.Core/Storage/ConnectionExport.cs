using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;

namespace RdpClient.Core.Storage;

/// <summary>A portable set of connections, in the app's .rubyremote format (a JSON file). Folders are stored by
/// path, not by id, so they port cleanly. Passwords and private keys are never part of it: a credential is only
/// named for reference, and a private key is left for the person to load on the other end.</summary>
public sealed class ConnectionExport
{
    public const string FormatName = "RubyRemote connections";
    public const int CurrentVersion = 1;
    public const string FileExtension = ".rubyremote";
    /// <summary>Upper bound on a file we'll read: a crafted file could be huge, and this is read whole into memory.
    /// A thousand folders and connections is a few hundred kilobytes.</summary>
    public const long MaxFileBytes = 10L * 1024 * 1024;

    public string Format { get; set; } = "";
    public int Version { get; set; }
    public DateTimeOffset ExportedAt { get; set; }
    public string AppVersion { get; set; } = "";
    public List<ExportedFolder> Folders { get; set; } = new();
    public List<ExportedConnection> Connections { get; set; } = new();

    /// <summary>Build an export of a folder and everything under it; paths are kept relative to the folder's parent.</summary>
    public static ConnectionExport FromFolder(ConnectionStore store, string folder, string appVersion,
                                              Func<Guid, string?>? credentialName = null)
    {
        var root = ConnectionEntry.NormalizeGroup(folder);
        // When the folder is at top level its parent is empty, and Relative returns paths
        // unchanged. Otherwise each path is sliced after the parent's length, which holds because
        // only groups inside the folder reach it. For example, parent "Work" turns "Work/Lab/A"
        // into "/Lab/A" before normalizing.
        var parent = ConnectionStore.ParentOf(root);
        var export = New(appVersion);
        foreach (var group in store.Groups().Where(g => ConnectionStore.IsSameOrInside(g, root)))
        {
            // The exported folder itself carries no order: its position was among siblings that
            // are not in the export. Only folders below it keep theirs.
            int? order = store.FolderOrder.TryGetValue(group, out var o) && !string.Equals(group, root, StringComparison.OrdinalIgnoreCase) ? o : null;
            export.Folders.Add(new ExportedFolder { Path = Relative(group, parent), Order = order });
        }
        foreach (var c in store.Items.Where(c => ConnectionStore.IsSameOrInside(c.Group, root)))
            export.Connections.Add(ExportedConnection.From(c, Relative(c.Group, parent), credentialName));
        return export;
    }

    /// <summary>Exports for handing off a few connections: flat (no folder path), no folders, no ordering.</summary>
    public static ConnectionExport FromConnections(IEnumerable<ConnectionEntry> entries, string appVersion,
                                                   Func<Guid, string?>? credentialName = null)
    {
        var export = New(appVersion);
        foreach (var e in entries)
        {
            var c = ExportedConnection.From(e, "", credentialName);
            // A flat hand-off has no folder to order within, so positions from the source are not
            // carried.
            c.SortOrder = null;
            export.Connections.Add(c);
        }
        return export;
    }

    private static ConnectionExport New(string appVersion) => new()
    {
        Format = FormatName, Version = CurrentVersion, ExportedAt = DateTimeOffset.Now, AppVersion = appVersion,
    };

    // Stored paths are rooted at the exported folder's parent: the paths inside are relative by construction.
    private static string Relative(string path, string prefix)
        => prefix.Length == 0 ? path : ConnectionEntry.NormalizeGroup(path[prefix.Length..]);

    /// <summary>
    /// WhenWritingNull keeps unset optional fields out of the file, so a reader can tell them apart
    /// from explicit values. Comments and trailing commas are accepted so hand-edited files still
    /// load. No enum converter is needed because enums are stored as strings here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public void Save(string path) => File.WriteAllText(path, ToJson());

    /// <summary>Read an export file, rejecting anything that isn't one of this app's.</summary>
    public static ConnectionExport Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new InvalidDataException("The file doesn't exist.");
        // Checked before ReadAllText, so an oversized file is never loaded into memory.
        if (info.Length > MaxFileBytes)
            throw new InvalidDataException($"The file is too large for a connections export ({info.Length / 1048576} MB; at most {MaxFileBytes / 1048576} MB).");
        return Parse(File.ReadAllText(path));
    }

    public static ConnectionExport Parse(string json)
    {
        // This counts UTF-16 characters, not bytes, so it is only a rough bound. It covers callers
        // of Parse that bypass Load.
        if (json.Length > MaxFileBytes)
            throw new InvalidDataException("The file is too large for a connections export.");
        ConnectionExport? e;
        try { e = JsonSerializer.Deserialize<ConnectionExport>(json, Json); }
        catch (JsonException) { throw new InvalidDataException("This isn't a RubyRemote connections file (it can't be read as one)."); }
        // The format name must match exactly, including case.
        if (e is null || !string.Equals(e.Format, FormatName, StringComparison.Ordinal))
            throw new InvalidDataException("This isn't a RubyRemote connections file.");
        // A missing "version" deserializes as 0 and is rejected here.
        if (e.Version < 1)
            throw new InvalidDataException("This connections file has no valid version.");
        if (e.Version > CurrentVersion)
            throw new InvalidDataException("This connections file was made by a newer version of RubyRemote. Update RubyRemote to import it.");
        // An explicit JSON null overrides the initializers, so the lists are rebuilt.
        e.Folders ??= new();
        e.Connections ??= new();
        // JSON null elements are unusable as folders or connections.
        e.Folders.RemoveAll(f => f is null);
        e.Connections.RemoveAll(c => c is null);
        return e;
    }

    /// <summary>Every folder path worth creating: the explicit folders, every connection's folder, and every
    /// ancestor of those, as normalized paths.</summary>
    public IReadOnlyList<string> FolderPaths()
    {
        // Case-insensitive, so "Work/A" and "work/a" count once. Because a prefix sorts before its
        // extensions, every parent comes before its children.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Folders.Select(f => f.Path)
                     .Concat(Connections.Select(c => c.Group)))
        {
            var clean = CleanFolder(p);
            if (clean.Length == 0) continue;
            var parts = clean.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // For example, "A/B/C" adds "A", "A/B" and "A/B/C".
            for (var i = 1; i <= parts.Length; i++)
                set.Add(string.Join('/', parts.Take(i)));
        }
        return [.. set];
    }

    /// <summary>Normalize a stored folder path, dropping it when a segment isn't a valid folder name so a bad entry
    /// can't create junk or escape the root (".." is not a folder).</summary>
    internal static string CleanFolder(string? path)
    {
        var norm = ConnectionEntry.NormalizeGroup(path);
        // One bad segment drops the whole path, so the entry gets an empty folder rather than a
        // partial one.
        var ok = norm.Split('/', StringSplitOptions.RemoveEmptyEntries).All(s => ConnectionStore.ValidateFolderName(s) is null);
        return ok ? norm : "";
    }
}

public sealed class ExportedFolder
{
    public string Path { get; set; } = "";
    public int? Order { get; set; }
}

public sealed class ExportedConnection
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? Domain { get; set; }
    public string Group { get; set; } = "";
    public string? Notes { get; set; }
    public int? SortOrder { get; set; }
    public bool? RedirectClipboard { get; set; }
    public bool? RedirectDrives { get; set; }
    public bool? RedirectPrinters { get; set; }
    public bool? EnableNla { get; set; }
    public bool? DynamicResolution { get; set; }
    public string? TerminalFontFamily { get; set; }
    public double? TerminalFontSize { get; set; }
    public string? TerminalColors { get; set; }
    public bool? OpenFileManager { get; set; }
    public string? TerminalHighlight { get; set; }
    public int? SshKeepAliveSeconds { get; set; }
    public bool? SessionLog { get; set; }
    /// <summary>What the connection asked for: a named credential, and whether a private key was expected.
    /// Informational only: no secrets travel with it.</summary>
    public Guid? CredentialId { get; set; }
    public string? CredentialName { get; set; }
    public bool? KeyRequired { get; set; }

    internal static ExportedConnection From(ConnectionEntry e, string group, Func<Guid, string?>? credentialName = null)
    {
        return new ExportedConnection
        {
            Id = e.Id, Name = e.Name, Protocol = e.Protocol.ToString(), Host = e.Host, Port = e.Port,
            Username = Blank(e.Username), Domain = Blank(e.Domain), Group = group, Notes = Blank(e.Notes),
            SortOrder = e.SortOrder, RedirectClipboard = e.RedirectClipboard, RedirectDrives = e.RedirectDrives,
            RedirectPrinters = e.RedirectPrinters, EnableNla = e.EnableNla, DynamicResolution = e.DynamicResolution,
            TerminalFontFamily = e.TerminalFontFamily, TerminalFontSize = e.TerminalFontSize,
            TerminalColors = e.TerminalColors?.ToString(), OpenFileManager = e.OpenFileManager,
            TerminalHighlight = e.TerminalHighlight?.ToString(), SshKeepAliveSeconds = e.SshKeepAliveSeconds,
            SessionLog = e.SessionLog, CredentialId = e.CredentialId,
            CredentialName = e.CredentialId is { } cid ? credentialName?.Invoke(cid) : null,
            KeyRequired = e.UsePrivateKey ? true : null,
        };
    }

    /// <summary>The connection this entry stands for, or null when it doesn't name a usable one: the protocol
    /// must be one this build knows, the host present. No private key is carried over.</summary>
    internal ConnectionEntry? ToEntry()
    {
        // Enum.TryParse also accepts numeric strings such as "7", and IsDefined rejects numbers
        // that name no member.
        if (!Enum.TryParse<ConnectionProtocol>(Protocol, ignoreCase: true, out var protocol) ||
            !Enum.IsDefined(protocol))
            return null;
        var host = (Host ?? "").Trim();
        // 255 is the limit on a hostname's length.
        if (host.Length == 0 || host.Length > 255 || host.Any(char.IsControl))
            return null; // control characters have no legitimate place in a hostname
        // An unknown highlight or scheme falls back to null, so the connection is still imported.
        var highlight = Enum.TryParse<TerminalHighlight>(TerminalHighlight, true, out var h) && Enum.IsDefined(h) ? (TerminalHighlight?)h : null;
        var scheme = Enum.TryParse<TerminalColorScheme>(TerminalColors, true, out var sc) && Enum.IsDefined(sc) ? (TerminalColorScheme?)sc : null;
        return new ConnectionEntry
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            Name = Clip(Name, 200), Protocol = protocol, Host = host,
            Port = Port is > 0 and < 65536 ? Port : null,
            Username = Clip(Username, 256), Domain = Clip(Domain, 256), Group = ConnectionExport.CleanFolder(Group),
            Notes = (Notes ?? "").Length > 10000 ? Notes![..10000] : (Notes ?? ""),
            SortOrder = SortOrder is >= 0 ? SortOrder : null,
            RedirectClipboard = RedirectClipboard, RedirectDrives = RedirectDrives,
            RedirectPrinters = RedirectPrinters, EnableNla = EnableNla, DynamicResolution = DynamicResolution,
            // The same clamps the settings apply to terminal options.
            TerminalFontFamily = AppSettings.CleanFont(TerminalFontFamily),
            TerminalFontSize = AppSettings.CleanFontSize(TerminalFontSize),
            TerminalColors = scheme,
            OpenFileManager = OpenFileManager, TerminalHighlight = highlight,
            SshKeepAliveSeconds = AppSettings.CleanKeepAlive(SshKeepAliveSeconds),
            SessionLog = protocol == ConnectionProtocol.Ssh ? SessionLog : null, // no meaning elsewhere
            CredentialId = CredentialId is { } cid && cid != Guid.Empty ? cid : null,
            UsePrivateKey = false, // pointed at nothing on this device; a key is loaded locally afterwards
        };
    }

    /// <summary>
    /// Empty strings become null, so the fields are left out of the file.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrEmpty(s) ? null : s;
    private static string Clip(string? s, int max)
    {
        // The text is trimmed and stripped before it is cut, so max applies to the cleaned text.
        var t = (s ?? "").Trim();
        t = new string(t.Where(c => !char.IsControl(c)).ToArray());
        return t.Length <= max ? t : t[..max];
    }
}
