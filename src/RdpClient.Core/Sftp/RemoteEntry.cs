namespace RdpClient.Core.Sftp;

/// <summary>
/// One row of a remote listing. Positional, so a listing can swap in a resolved link flag with
/// <c>with</c>; <paramref name="Permissions"/> holds the Unix mode bits as octal modes read
/// (0o755 is rwxr-xr-x) and <paramref name="Modified"/> is local time, default when unknown.
/// </summary>
public sealed record RemoteEntry(
    string Name,
    string FullPath,
    RemoteEntryKind Kind,
    long Size,
    DateTime Modified,
    int Permissions,
    bool LinkTargetIsDirectory)
{
    public bool IsSymbolicLink => Kind == RemoteEntryKind.SymbolicLink;

    /// <summary>A link to a folder opens and downloads like the folder itself.</summary>
    public bool IsDirectoryLike => Kind == RemoteEntryKind.Directory || (IsSymbolicLink && LinkTargetIsDirectory);

    public string TypeText => Kind switch
    {
        RemoteEntryKind.Directory => "Folder",
        RemoteEntryKind.SymbolicLink => LinkTargetIsDirectory ? "Link to folder" : "Link",
        RemoteEntryKind.File => Path.GetExtension(Name) is { Length: > 1 } ext && ext.Length < Name.Length
            ? ext[1..].ToUpperInvariant() + " file"
            : "File",
        _ => "Special file"
    };

    /// <summary>
    /// Empty for folders and for links, whose own size is only the length of the target's path.
    /// </summary>
    public string SizeText => Kind == RemoteEntryKind.File ? FileSize.Format(Size) : "";

    public string ModifiedText => Modified == default ? "" : Modified.ToString("yyyy-MM-dd HH:mm");

    /// <summary>The nine ls-style letters; s/S and t/T stand in the execute places for setuid, setgid and sticky.</summary>
    public string PermissionsText
    {
        get
        {
            var p = Permissions;
            char Bit(int mask, char letter) => (p & mask) != 0 ? letter : '-';
            char Exec(int mask, int special, char lower, char upper) =>
                (p & special) != 0 ? ((p & mask) != 0 ? lower : upper) : Bit(mask, 'x');
            return new string(new[]
            {
                Bit(0x100, 'r'), Bit(0x80, 'w'), Exec(0x40, 0x800, 's', 'S'),
                Bit(0x20, 'r'), Bit(0x10, 'w'), Exec(0x8, 0x400, 's', 'S'),
                Bit(0x4, 'r'), Bit(0x2, 'w'), Exec(0x1, 0x200, 't', 'T'),
            });
        }
    }
}
