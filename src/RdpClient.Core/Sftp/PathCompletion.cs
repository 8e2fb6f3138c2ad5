namespace RdpClient.Core.Sftp;

/// <summary>
/// Folder-name completion for the typed path box: which folder to list, what to match in it, and
/// the typed text to keep in front of the chosen name.
/// </summary>
public static class PathCompletion
{
    /// <summary>
    /// Splits at the last '/': <c>Keep</c> is the text up to it as typed, <c>Prefix</c> the rest,
    /// <c>Folder</c> the absolute folder that <c>Keep</c> names ("~" is the home folder, a relative
    /// path is taken from <paramref name="currentFolder"/>).
    /// </summary>
    public static (string Folder, string Prefix, string Keep) Split(string text, string currentFolder, string home)
    {
        var slash = text.LastIndexOf('/');
        var keep = slash < 0 ? "" : text[..(slash + 1)];
        var prefix = text[(slash + 1)..];

        string folder;
        if (keep.Length == 0) folder = currentFolder;
        else if (keep.StartsWith('/')) folder = keep;
        else if (keep == "~/" || keep.StartsWith("~/")) folder = RemotePath.Combine(home, keep[2..]);
        else folder = RemotePath.Combine(currentFolder, keep);
        return (RemotePath.Normalize(folder, currentFolder), prefix, keep);
    }

    /// <summary>
    /// The folder names starting with <paramref name="prefix"/>, sorted, at most
    /// <paramref name="max"/>. Hidden names show only when asked for or when the prefix starts
    /// with a dot.
    /// </summary>
    public static IReadOnlyList<string> Match(IReadOnlyList<string> folders, string prefix, bool showHidden, int max)
    {
        bool hidden = showHidden || prefix.StartsWith('.');
        return folders
            .Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (hidden || !f.StartsWith('.')))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }
}
