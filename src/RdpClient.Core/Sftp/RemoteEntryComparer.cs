namespace RdpClient.Core.Sftp;

/// <summary>
/// Orders a listing the way file managers do: folders (and links to folders) first in either
/// direction, then by the chosen column. Descending reverses only the column, not the grouping,
/// and equal values fall back to the name so the order never jumps between refreshes.
/// </summary>
public sealed class RemoteEntryComparer(RemoteSortColumn column, bool descending) : IComparer<RemoteEntry>
{
    public int Compare(RemoteEntry? x, RemoteEntry? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        if (x.IsDirectoryLike != y.IsDirectoryLike) return x.IsDirectoryLike ? -1 : 1;

        int result = column switch
        {
            RemoteSortColumn.Size => x.Size.CompareTo(y.Size),
            RemoteSortColumn.Modified => x.Modified.CompareTo(y.Modified),
            RemoteSortColumn.Type => string.Compare(x.TypeText, y.TypeText, StringComparison.CurrentCultureIgnoreCase),
            _ => 0
        };
        if (result == 0) result = string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase);
        if (result == 0) result = string.CompareOrdinal(x.Name, y.Name);
        return descending ? -result : result;
    }
}
