namespace RdpClient.Core.Sftp;

/// <summary>
/// One progress report of an upload, download or delete. <paramref name="CurrentName"/> is empty
/// on the final report.
/// </summary>
public sealed record TransferProgress(string Operation, string CurrentName, long BytesDone, long BytesTotal, int ItemsDone, int ItemsTotal)
{
    /// <summary>
    /// From 0 to 1: by bytes when they are known, else by items (a delete has no bytes).
    /// </summary>
    public double Fraction => Math.Clamp(
        BytesTotal > 0 ? (double)BytesDone / BytesTotal
        : ItemsTotal > 0 ? (double)ItemsDone / ItemsTotal
        : 0, 0, 1);
}

/// <summary>What a finished transfer did: items done, items skipped and the bytes moved.</summary>
public sealed record TransferResult(int ItemsDone, int ItemsSkipped, long Bytes);

/// <summary>The answer to a name conflict, and whether it holds for the rest of the transfer.</summary>
public sealed record ConflictDecision(ConflictChoice Choice, bool ApplyToAll);
