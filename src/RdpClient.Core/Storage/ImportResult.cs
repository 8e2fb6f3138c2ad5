namespace RdpClient.Core.Storage;

/// <summary>What a connections import ended up doing: connections added, replaced in place, skipped, malformed
/// entries ignored, folders created, and how many connections need a key loaded.</summary>
public sealed record ImportResult(int Added, int Replaced, int Skipped, int Invalid, int FoldersCreated, int KeysNeeded)
{
    /// <summary>
    /// Skipped and invalid entries are not counted.
    /// </summary>
    public int Imported => Added + Replaced;
}

/// <summary>What an import would do before anything changes: how many connections are in the file, how many
/// entries are unusable, how many folders would be created, how many connections already exist here, and how
/// many would need a key loaded.</summary>
public sealed record ImportPreview(int Connections, int Invalid, int Folders, int Duplicates, int KeysNeeded);
