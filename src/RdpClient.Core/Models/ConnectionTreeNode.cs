namespace RdpClient.Core.Models;

/// <summary>
/// A folder has no Connection; a leaf's Path is its entry's Group exactly as stored, not
/// normalized.
/// </summary>
public sealed class ConnectionTreeNode
{
    private ConnectionTreeNode(string name, string path, ConnectionEntry? connection)
    {
        Name = name;
        Path = path;
        Connection = connection;
    }

    public string Name { get; }

    public string Path { get; }

    public ConnectionEntry? Connection { get; }

    public bool IsFolder => Connection is null;

    public List<ConnectionTreeNode> Children { get; } = [];

    public static ConnectionTreeNode Folder(string name, string path)
    {
        return new ConnectionTreeNode(name, path, null);
    }

    public static ConnectionTreeNode Leaf(ConnectionEntry entry)
    {
        return new ConnectionTreeNode(entry.DisplayName, entry.Group, entry);
    }

    /// <summary>
    /// Builds the folder hierarchy implied by the connections' group paths.
    ///
    /// Connections are stored as a flat list; grouping, including nested
    /// groups like "SharePoint/Production", is derived here.
    /// </summary>
    public static List<ConnectionTreeNode> Build(IEnumerable<ConnectionEntry> entries, string? filter = null,
        IEnumerable<string>? explicitFolders = null, IReadOnlyDictionary<string, int>? folderOrder = null)
    {
        // The root is keyed as "" so the recursive ancestor lookup stops there.
        ConnectionTreeNode root = Folder("", "");
        // Case-insensitive, so "Prod" and "prod" share one folder named by whichever spelling is
        // created first; explicit folders are added first, so their spelling wins.
        var folders = new Dictionary<string, ConnectionTreeNode>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = root
        };

        // Folders explicitly created by the user even if no connection uses
        // them yet, so "New folder" is visible immediately and persists.
        // Hidden while filtering, since they never match the search text.
        if (string.IsNullOrWhiteSpace(filter))
        {
            foreach (string path in explicitFolders ?? [])
            {
                string normalized = ConnectionEntry.NormalizeGroup(path);

                if (normalized.Length > 0)
                {
                    GetOrCreateFolder(folders, normalized);
                }
            }
        }

        foreach (ConnectionEntry entry in entries)
        {
            // While filtering, a folder appears only when a matching connection lies below it.
            if (!Matches(entry, filter))
            {
                continue;
            }

            string path = ConnectionEntry.NormalizeGroup(entry.Group);
            ConnectionTreeNode parent = GetOrCreateFolder(folders, path);
            parent.Children.Add(Leaf(entry));
        }

        Sort(root, folderOrder);

        // The root is only a container; its children are the top level.
        return root.Children;
    }

    private static ConnectionTreeNode GetOrCreateFolder(Dictionary<string, ConnectionTreeNode> folders, string path)
    {
        if (folders.TryGetValue(path, out ConnectionTreeNode? existing))
        {
            return existing;
        }

        // "A/B/C" gives parent "A/B" and name "C"; a path without a slash hangs under the root.
        int slash = path.LastIndexOf('/');
        string parentPath = slash < 0 ? "" : path[..slash];
        string name = slash < 0 ? path : path[(slash + 1)..];

        // Create ancestors first so every folder is linked into the tree
        // even when some intermediate level has no connection of its own.
        ConnectionTreeNode parent = GetOrCreateFolder(folders, parentPath);

        var folder = Folder(name, path);
        parent.Children.Add(folder);
        folders[path] = folder;

        return folder;
    }

    private static void Sort(ConnectionTreeNode node, IReadOnlyDictionary<string, int>? folderOrder)
    {
        // Entries without a position keep the old order, which is
        // case-insensitive name, preventing unexpected reshuffles after the
        // update for anyone who never drags anything.
        node.Children.Sort((a, b) => a.IsFolder == b.IsFolder
            ? a.IsFolder
                ? CompareOrdered(Lookup(folderOrder, a.Path), a.Name, Lookup(folderOrder, b.Path), b.Name)
                : CompareOrdered(a.Connection!.SortOrder, a.Name, b.Connection!.SortOrder, b.Name)
            : a.IsFolder ? -1 : 1);

        foreach (ConnectionTreeNode child in node.Children)
        {
            if (child.IsFolder)
            {
                Sort(child, folderOrder);
            }
        }
    }

    private static int? Lookup(IReadOnlyDictionary<string, int>? order, string path)
    {
        return order is not null && order.TryGetValue(path, out int value) ? value : null;
    }

    /// <summary>
    /// Positioned items come first, in position order; the rest follow by name.
    /// Shared with the view, which orders its cards the same way.
    /// </summary>
    public static int CompareOrdered(int? orderA, string nameA, int? orderB, string nameB)
    {
        // A positioned item sorts before any unpositioned one; equal positions fall through to the
        // name.
        if (orderA.HasValue != orderB.HasValue)
        {
            return orderA.HasValue ? -1 : 1;
        }

        if (orderA.HasValue && orderA.Value != orderB.Value)
        {
            return orderA.Value.CompareTo(orderB.Value);
        }

        // Culture-sensitive, so name order can differ with the current culture.
        return string.Compare(nameA, nameB, StringComparison.CurrentCultureIgnoreCase);
    }

    public static ConnectionEntry? FirstConnection(IEnumerable<ConnectionTreeNode> nodes)
    {
        // Depth-first in tree order, so after Build it returns the first connection as displayed,
        // or null when there is none.
        foreach (ConnectionTreeNode node in nodes)
        {
            if (node.Connection is not null)
            {
                return node.Connection;
            }

            ConnectionEntry? nested = FirstConnection(node.Children);

            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    private static bool Matches(ConnectionEntry entry, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Surrounding spaces are trimmed; the raw Group is searched, not its normalized form.
        string needle = filter.Trim();

        return entry.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || entry.Host.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || entry.Username.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || entry.Group.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
