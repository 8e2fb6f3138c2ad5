using System.Text.Json;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;

namespace RdpClient.Core.Storage;

/// <summary>
/// connections.json content and where it lives. Nothing is rewritten on load.
/// </summary>
public sealed class ConnectionStore
{
    /// <summary>
    /// A folder's name is one path segment: no separators, nothing unprintable.
    /// </summary>
    public const int MaxFolderNameLength = 100;

    /// <summary>What's read from and written to connections.json; normally AppPaths.ConnectionsFile, tests point it somewhere else.</summary>
    private readonly string _path;

    /// <summary>
    /// Save always writes this version; a file below 2 holding connections is flagged for migration
    /// on load.
    /// </summary>
    public const int CurrentVersion = 2;

    private readonly List<ConnectionEntry> _items = [];

    /// <summary>
    /// Explicitly created folders as normalized full paths.
    /// </summary>
    private readonly SortedSet<string> _folders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Child folders only; entry ordering is a <c>SortOrder</c> field. Only folders placed with <c>MoveFolder*</c> are in here; a missing entry means alphabetical.
    /// </summary>
    private readonly Dictionary<string, int> _folderOrder = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised after a load and after every change that's been saved.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Null means the standard location.
    /// </summary>
    public ConnectionStore(string? path = null) => _path = path ?? AppPaths.ConnectionsFile;

    public string FilePath => _path;

    public IReadOnlyList<ConnectionEntry> Items => _items;
    public IReadOnlyCollection<string> ExplicitFolders => _folders;

    /// <summary>Child folders only; entry ordering is a <c>SortOrder</c> field and never ends up here.</summary>
    public IReadOnlyDictionary<string, int> FolderOrder => _folderOrder;

    public void Load()
    {
        // Everything is cleared first, so a file that yields nothing leaves an empty store rather
        // than stale data.
        _items.Clear();
        _folders.Clear();
        _folderOrder.Clear();

        var file = JsonFile.Read<ConnectionFile>(_path);

        foreach (var entry in file?.Connections ?? [])
        {
            entry.Group = ConnectionEntry.NormalizeGroup(entry.Group);
            entry.TerminalFontFamily = AppSettings.CleanFont(entry.TerminalFontFamily);
            entry.TerminalFontSize = AppSettings.CleanFontSize(entry.TerminalFontSize);
            // An enum value the current code doesn't define falls back to null, the same as not
            // set.
            if (entry.TerminalColors is { } colors && !Enum.IsDefined(colors))
                entry.TerminalColors = null;
            if (entry.TerminalHighlight is { } highlight && !Enum.IsDefined(highlight))
                entry.TerminalHighlight = null;
            entry.SshKeepAliveSeconds = AppSettings.CleanKeepAlive(entry.SshKeepAliveSeconds);
            _items.Add(entry);
        }

        // Only a version 1 file that holds at least one connection needs migrating. No file or an
        // empty list leaves the flag false.
        NeedsOptionsMigration = file is not null && file.Version < 2 && _items.Count > 0;

        foreach (var raw in file?.Folders ?? [])
        {
            var folder = ConnectionEntry.NormalizeGroup(raw);
            // A path that normalizes to empty is the top level, which is never stored as a folder.
            if (folder.Length > 0) _folders.Add(folder);
        }

        foreach (var (raw, value) in file?.FolderOrder ?? [])
        {
            var folder = ConnectionEntry.NormalizeGroup(raw);
            // Keys differing only in case collapse into one; the later value wins.
            if (folder.Length > 0) _folderOrder[folder] = value;
        }

        // Raised even though nothing was written; Load changes only what's in memory.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Set by <see cref="Load"/> when the file on disk is schema version 1 and holds connections. The backup file is not checked.
    /// </summary>
    public bool NeedsOptionsMigration { get; private set; }

    /// <summary>
    /// Let every connection inherit the options that match <c>defaults</c> and step the schema up to version 2. The old file is kept next to it as <c>.v1-backup.json</c>.
    /// </summary>
    public (int RecommendedInherited, int CustomizedKept) MigrateOptionsToDefaults(AppSettings defaults)
    {
        if (!NeedsOptionsMigration) return (0, 0);

        var backup = System.IO.Path.ChangeExtension(_path, ".v1-backup.json");
        // An existing backup is never overwritten, so the first v1 copy survives a repeated
        // migration.
        if (File.Exists(_path) && !File.Exists(backup)) File.Copy(_path, backup);

        foreach (var entry in _items)
            defaults.InheritMatchingDefaults(entry);

        NeedsOptionsMigration = false;
        SaveAndNotify();

        // "Recommended inherited" is what now uses the defaults, "customized kept" what keeps options of its own.
        var inherited = _items.Count(entry => entry.UsesDefaultOptions);
        // With 10 connections of which 7 now use the defaults, this returns (7, 3).
        return (inherited, _items.Count - inherited);
    }

    /// <summary>Whole-file atomic replace of the single on-disk JSON.</summary>
    public void Save() => JsonFile.WriteAtomic(_path, new ConnectionFile
    {
        Version = CurrentVersion,
        Connections = [.. _items],
        Folders = [.. _folders],
        FolderOrder = _folderOrder.Count == 0
            ? null
            : _folderOrder.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(kv => kv.Key, kv => kv.Value),
    });

    public ConnectionEntry? Find(Guid id) => _items.FirstOrDefault(c => c.Id == id);

    public void Upsert(ConnectionEntry entry)
    {
        entry.Group = ConnectionEntry.NormalizeGroup(entry.Group);
        var idx = _items.FindIndex(c => c.Id == entry.Id);
        if (idx >= 0)
        {
            // SortOrder is per folder; one saved over to a different folder by an edit comes in without one.
            if (!string.Equals(_items[idx].Group, entry.Group, StringComparison.OrdinalIgnoreCase)) entry.SortOrder = null;
            _items[idx] = entry;
        }
        else _items.Add(entry);
        SaveAndNotify();
    }

    public bool Remove(Guid id)
    {
        // Every entry with that ID goes. Nothing is saved when none matched.
        var removed = _items.RemoveAll(c => c.Id == id) > 0;
        if (removed) SaveAndNotify();
        return removed;
    }

    /// <summary>Every folder path there is: those connections are filed in, the explicitly created ones, and every level above them. The top-level folder isn't listed.</summary>
    public IReadOnlyList<string> Groups()
    {
        // The store keeps full paths, so every intermediate step reported by either an entry or an explicit folder has to be listed here too — the tree derives parent/child from this, and a folder created three levels down with nothing in it yet would otherwise have nothing above it to attach to.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in _items.Select(c => c.Group).Concat(_folders))
        {
            // "a/b/c" adds "a", "a/b" and "a/b/c". An empty group splits into nothing and adds no
            // entry.
            var segments = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var depth = 1; depth <= segments.Length; depth++)
                set.Add(string.Join('/', segments.Take(depth)));
        }
        // Among case variants, the spelling met first is the one kept.
        return [.. set];
    }

    /// <summary>The top-level folder counts as existing even when nothing has been filed in it yet; anything else has to be in <c>Groups()</c>.</summary>
    public bool FolderExists(string path)
    {
        var norm = ConnectionEntry.NormalizeGroup(path);
        // Groups() is rebuilt on every call, from all connections and folders.
        return norm.Length == 0 || Groups().Contains(norm, StringComparer.OrdinalIgnoreCase);
    }

    // MARK: Folder management

    /// <summary>What makes a valid name to hand to <c>AddFolder</c> or <c>RenameFolder</c>. Returning a message instead of throwing lets the UI validate as you type.</summary>
    public static string? ValidateFolderName(string name)
    {
        // Null counts as empty, and the length limit applies after trimming.
        var t = (name ?? "").Trim();
        if (t.Length == 0) return "Enter a name.";
        if (t.Contains('/') || t.Contains('\\'))
            return "A folder name can't contain / or \\. Create the parent folder first, then a subfolder in it.";
        if (t.Length > MaxFolderNameLength) return $"Use at most {MaxFolderNameLength} characters.";
        if (t.Any(char.IsControl)) return "The name contains characters that aren't allowed.";
        return null;
    }

    /// <summary>The full path of a folder <c>name</c> under <c>parent</c>, or just the name if <c>parent</c> is the top level.</summary>
    public static string Combine(string parent, string name)
    {
        var p = ConnectionEntry.NormalizeGroup(parent);
        // Combine("a", "b") gives "a/b"; Combine("", "b") gives "b".
        return ConnectionEntry.NormalizeGroup(p.Length == 0 ? name : $"{p}/{name}");
    }

    /// <summary>Everything before the last "/" of a full path (empty when there isn't one).</summary>
    public static string ParentOf(string path)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        var slash = p.LastIndexOf('/');
        // ParentOf("a/b/c") gives "a/b"; ParentOf("a") gives "".
        return slash < 0 ? "" : p[..slash];
    }

    /// <summary>The last segment of a full path.</summary>
    public static string NameOf(string path)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        // Without a slash, LastIndexOf gives -1, so the whole string is returned.
        return p[(p.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// Whether <c>path</c> is <c>folder</c> itself or anywhere below it. Both are normalized first; neither needs to exist.
    /// </summary>
    public static bool IsSameOrInside(string path, string folder)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        var f = ConnectionEntry.NormalizeGroup(folder);
        // An empty folder is the top level, which contains every path. The trailing "/" keeps "ab"
        // from counting as inside "a".
        return f.Length == 0 || string.Equals(p, f, StringComparison.OrdinalIgnoreCase) || p.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Create an empty folder under <c>parent</c> (the top level when empty) and return its full path. Throws <c>ArgumentException</c> when the name isn't usable, <c>InvalidOperationException</c> when <c>parent</c> doesn't exist or the name is taken there. Saves and raises <c>Changed</c>.</summary>
    public string AddFolder(string parent, string name)
    {
        if (ValidateFolderName(name) is { } problem) throw new ArgumentException(problem, nameof(name));
        // Existence is case-insensitive, so "Work" and "work" count as the same folder.
        if (!FolderExists(parent)) throw new InvalidOperationException($"The folder \"{parent}\" doesn't exist.");

        var path = Combine(parent, name);
        if (FolderExists(path)) throw new InvalidOperationException($"There's already a folder called \"{NameOf(path)}\" there.");

        _folders.Add(path);
        SaveAndNotify();
        return path;
    }

    /// <summary>Rename a folder in place — its connections keep their SortOrder. Returns the new path. Throws <c>ArgumentException</c> on an unusable name, <c>InvalidOperationException</c> when <c>path</c> doesn't exist or the new name is already taken among its siblings (a different spelling of the same name doesn't count).</summary>
    public string RenameFolder(string path, string newName)
    {
        if (ValidateFolderName(newName) is { } problem) throw new ArgumentException(problem, nameof(newName));
        return MoveFolderTo(path, Combine(ParentOf(path), newName));
    }

    /// <summary>Move a folder, with all its subfolders and connections, under <c>newParent</c> (the top level when empty). Returns the new path. Throws <c>InvalidOperationException</c> when <c>path</c> doesn't exist, when <c>newParent</c> doesn't, when <c>newParent</c> is <c>path</c> itself or one of its subfolders, or when the name is already taken among <c>newParent</c>'s own subfolders.</summary>
    public string MoveFolder(string path, string newParent)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        if (!FolderExists(newParent)) throw new InvalidOperationException($"The folder \"{newParent}\" doesn't exist.");
        // The length check keeps a top-level request from matching everything. It falls through to
        // MoveFolderTo, which rejects the empty path.
        if (IsSameOrInside(newParent, p) && p.Length > 0)
            throw new InvalidOperationException("A folder can't be moved into itself or one of its subfolders.");
        return MoveFolderTo(p, Combine(newParent, NameOf(p)));
    }

    /// <summary>Rewrite the folder's path, and that of every connection, subfolder and folder order below it, from <c>path</c> to <c>newPath</c>.</summary>
    private string MoveFolderTo(string path, string newPath)
    {
        var from = ConnectionEntry.NormalizeGroup(path);
        var to = ConnectionEntry.NormalizeGroup(newPath);
        if (from.Length == 0 || !FolderExists(from)) throw new InvalidOperationException($"The folder \"{path}\" doesn't exist.");
        // Ordinal here, so a change of case only still goes on to rename every path below.
        if (string.Equals(from, to, StringComparison.Ordinal)) return to; // already there, nothing to do

        // A change of case only is still a rename, so the folder's own current path doesn't count as taken.
        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && FolderExists(to))
            throw new InvalidOperationException($"There's already a folder called \"{NameOf(to)}\" there.");

        foreach (var entry in _items)
            if (Reparent(entry.Group, from, to) is { } newGroup)
                entry.Group = newGroup;
        // Snapshot first: a SortedSet can't be changed while it is being enumerated.
        var movedFolders = _folders.Select(f => (Old: f, New: Reparent(f, from, to) ?? f)).ToList();
        _folders.Clear();
        foreach (var (_, folder) in movedFolders) _folders.Add(folder);
        // Added explicitly, so the moved folder stays even when connections were all that implied
        // it before.
        _folders.Add(to);

        // ToList copies the pairs, because the dictionary is changed inside the loop.
        foreach (var (old, value) in _folderOrder.ToList())
            if (Reparent(old, from, to) is { } moved)
            {
                _folderOrder.Remove(old);
                _folderOrder[moved] = value;
            }

        // A folder moved under a different parent would otherwise keep its old position among whatever siblings it left behind, which would make its own sibling order depend on where it used to live.
        if (!string.Equals(ParentOf(from), ParentOf(to), StringComparison.OrdinalIgnoreCase))
            _folderOrder.Remove(to);

        SaveAndNotify();
        return to;
    }

    public bool IsFolderEmpty(string path)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        // Empty means no connection at or below the path, and no subfolder, explicit or implied.
        return !_items.Any(c => IsSameOrInside(c.Group, p)) &&
               !Groups().Any(g => !string.Equals(g, p, StringComparison.OrdinalIgnoreCase) && IsSameOrInside(g, p));
    }

    /// <summary>Delete a folder that contains nothing directly or via subfolders. With <c>moveContentsToParent: true</c>, its connections and subfolders move up one level to its parent folder instead. Throws <c>InvalidOperationException</c> when <c>path</c> doesn't exist (includes the top-level folder, which isn't removable at all) or, with <c>moveContentsToParent: false</c>, when it isn't empty; use <c>IsFolderEmpty</c> to ask ahead of time.</summary>
    public void DeleteFolder(string path, bool moveContentsToParent = false)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        if (p.Length == 0 || !FolderExists(p)) throw new InvalidOperationException($"The folder \"{path}\" doesn't exist.");

        if (IsFolderEmpty(p))
        {
            // Nothing inside means no connection implies it, so removing the explicit entry is
            // enough.
            _folders.Remove(p);
        }
        else
        {
            if (!moveContentsToParent) throw new InvalidOperationException($"The folder \"{NameOf(p)}\" isn't empty.");
            // Everything below this folder moves up one level, to this folder's own parent.
            var parent = ParentOf(p);
            // Taken before anything moves, and from Groups() rather than _folders, so folders that
            // are only implied by connections become explicit at the new level. Deleting "a/b"
            // turns "a/b/c" into "a/c".
            var subfolders = Groups().Where(g => g.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)).ToList();
            // Its own connections join the parent's, where a position from this folder means nothing (as in MoveEntry).
            foreach (var entry in _items.Where(c => string.Equals(c.Group, p, StringComparison.OrdinalIgnoreCase))) entry.SortOrder = null;
            foreach (var entry in _items.Where(c => IsSameOrInside(c.Group, p)))
                entry.Group = ConnectionEntry.NormalizeGroup(parent + entry.Group[p.Length..]); // the folder's own segment drops out of the path
            _folders.RemoveWhere(f => IsSameOrInside(f, p));
            // A subfolder whose name already exists in the parent merges into it, because the set
            // keeps one copy.
            foreach (var old in subfolders) _folders.Add(ConnectionEntry.NormalizeGroup(parent + old[p.Length..]));
        }

        // Orders kept for the folder and anything below it no longer apply.
        foreach (var stale in _folderOrder.Keys.Where(k => IsSameOrInside(k, p)).ToList())
            _folderOrder.Remove(stale);

        // The parent stays as an explicit folder, so it doesn't vanish along with its last child.
        var up = ParentOf(p);
        // Checked after the removal: the parent is added only when nothing else keeps it alive.
        if (up.Length > 0 && !FolderExists(up)) _folders.Add(up);

        SaveAndNotify();
    }

    /// <summary>Move one connection into <c>folder</c>, which has to exist already (use <c>AddFolder</c> for a new one). Picking the current folder again is a no-op.</summary>
    public void MoveEntry(Guid id, string folder)
    {
        var entry = Find(id) ?? throw new InvalidOperationException("The connection doesn't exist.");
        if (!FolderExists(folder)) throw new InvalidOperationException($"The folder \"{folder}\" doesn't exist.");

        var target = ConnectionEntry.NormalizeGroup(folder);
        // Ordinal, so a target that differs only in case still moves the entry and clears its
        // position.
        if (string.Equals(entry.Group, target, StringComparison.Ordinal)) return;

        // The folder it leaves stays, even once it's empty.
        if (entry.Group.Length > 0) _folders.Add(entry.Group);
        entry.Group = target;
        entry.SortOrder = null; // position is per folder, not something you carry along
        SaveAndNotify();
    }

    /// <summary>Direct child folders of <c>parent</c> (empty = the top level), ordered by their placed order where <c>MoveFolder*</c> set one, and by name.</summary>
    public IReadOnlyList<string> ChildFolders(string parent)
    {
        var p = ConnectionEntry.NormalizeGroup(parent);
        return [.. Groups()
            .Where(g => string.Equals(ParentOf(g), p, StringComparison.OrdinalIgnoreCase))
            .OrderBy(g => g, Comparer<string>.Create((a, b) =>
                ConnectionTreeNode.CompareOrdered(OrderOf(a), NameOf(a), OrderOf(b), NameOf(b))))];
    }

    /// <summary>Direct entries of <c>folder</c> (empty = the top level), ordered by the position the user gave them with Move Up/Move Down, and by display name.</summary>
    public IReadOnlyList<ConnectionEntry> ChildEntries(string folder)
    {
        var f = ConnectionEntry.NormalizeGroup(folder);
        return [.. _items.Where(c => string.Equals(c.Group, f, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c, Comparer<ConnectionEntry>.Create((a, b) =>
                ConnectionTreeNode.CompareOrdered(a.SortOrder, a.DisplayName, b.SortOrder, b.DisplayName)))];
        // Just the folder's own entries, never folders: those are reachable through ChildFolders.
    }

    private int? OrderOf(string folder) => _folderOrder.TryGetValue(folder, out var order) ? order : null;

    /// <summary>Move a folder one position up or down among its siblings. Throws <c>InvalidOperationException</c> when <c>path</c> doesn't exist; a top-level folder's siblings are the other top-level folders, exactly like any other level.</summary>
    public bool MoveFolderBy(string path, int step) => MoveFolderToIndex(path, IndexOfFolder(path) + step, allowClamp: false);

    /// <summary>Move a connection one position up or down within its own folder.</summary>
    public bool MoveEntryBy(Guid id, int step) => MoveEntryToIndex(id, IndexOfEntry(id) + step, allowClamp: false);

    /// <summary>Index of <c>path</c> among its parent's direct child folders, in <c>ChildFolders</c>' own order.</summary>
    private int IndexOfFolder(string path)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        var index = ChildFolders(ParentOf(p)).ToList().FindIndex(s => string.Equals(s, p, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new InvalidOperationException($"The folder \"{path}\" doesn't exist.");
        return index;
    }

    /// <summary>Index of <c>id</c> among its own folder's <c>ChildEntries</c>.</summary>
    private int IndexOfEntry(Guid id)
    {
        var entry = Find(id) ?? throw new InvalidOperationException("The connection doesn't exist.");
        return ChildEntries(entry.Group).ToList().FindIndex(e => e.Id == id);
    }

    /// <summary>
    /// Move a folder to <c>index</c> among its sibling folders — drag and drop, and what <c>MoveFolderBy</c> is built on. With <c>allowClamp: false</c> an <c>index</c> outside <c>0..&lt;count</c> returns <c>false</c> instead of being clamped. All siblings get numbered, so the rest of their order stays intact.
    /// </summary>
    public bool MoveFolderToIndex(string path, int index, bool allowClamp = true)
    {
        var p = ConnectionEntry.NormalizeGroup(path);
        var siblings = ChildFolders(ParentOf(p)).ToList();
        var current = siblings.FindIndex(s => string.Equals(s, p, StringComparison.OrdinalIgnoreCase));
        if (current < 0) throw new InvalidOperationException($"The folder \"{path}\" doesn't exist.");
        if (!allowClamp && (index < 0 || index >= siblings.Count)) return false;
        // The list always holds the folder itself, so Count - 1 is never negative.
        index = Math.Clamp(index, 0, siblings.Count - 1);

        // Already in place: nothing to renumber, and no reason to save for a tap that changed nothing.
        if (index == current && siblings.All(s => _folderOrder.ContainsKey(s))) return false;

        siblings.RemoveAt(current);
        siblings.Insert(index, p);
        // Siblings [A, B, C] with C moved to index 0 become C=0, A=1, B=2.
        for (var i = 0; i < siblings.Count; i++) _folderOrder[siblings[i]] = i;
        SaveAndNotify();
        return index != current;
    }

    /// <summary>
    /// Move a connection to <c>index</c> within its own folder, entries only — drag and drop, and what <c>MoveEntryBy</c> is built on; see <c>MoveFolderToIndex</c> for what <c>allowClamp: false</c> does. Every connection in the folder gets a position afterwards.
    /// </summary>
    public bool MoveEntryToIndex(Guid id, int index, bool allowClamp = true)
    {
        var entry = Find(id) ?? throw new InvalidOperationException("The connection doesn't exist.");
        var siblings = ChildEntries(entry.Group).ToList();
        // The entry always sits in its own folder's list, so current is found and Count is at
        // least 1.
        var current = siblings.FindIndex(e => e.Id == id);
        if (!allowClamp && (index < 0 || index >= siblings.Count)) return false;
        index = Math.Clamp(index, 0, siblings.Count - 1);

        // Already in place, and every sibling already has a position: nothing to renumber.
        if (index == current && siblings.All(s => s.SortOrder is not null)) return false;

        siblings.RemoveAt(current);
        siblings.Insert(index, entry);
        for (var i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i; // no nil positions left; folder and names aren't touched
        SaveAndNotify();
        return index != current;
    }

    /// <summary>
    /// Drop the placed order of a folder's child folders and connections, so they go back to plain alphabetical order.
    /// </summary>
    public void SortChildrenAlphabetically(string folder)
    {
        var f = ConnectionEntry.NormalizeGroup(folder);
        // Only direct children lose their order; deeper levels keep theirs.
        foreach (var child in ChildFolders(f)) _folderOrder.Remove(child);
        foreach (var entry in ChildEntries(f)) entry.SortOrder = null;
        SaveAndNotify();
    }

    /// <summary>The new full folder path if <c>path</c> is <c>from</c> itself or anywhere below it (case-insensitive), otherwise null — unrelated paths stay untouched.</summary>
    private static string? Reparent(string path, string from, string to)
    {
        if (string.Equals(path, from, StringComparison.OrdinalIgnoreCase)) return to;
        // Same rule as IsSameOrInside: the "/" keeps the sibling "ab" from being reparented along
        // with "a".
        return path.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)
            ? ConnectionEntry.NormalizeGroup(to + path[from.Length..])
            : null;
    }

    /// <remarks>Every change goes through here: save, then raise <c>Changed</c>.</remarks>
    private void SaveAndNotify()
    {
        // Save comes first, so handlers see what is on disk. If Save throws, Changed isn't raised
        // and the in-memory change stays.
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // MARK: Import

    /// <summary>What importing <c>export</c> under <c>target</c> would do — nothing is changed.</summary>
    public ImportPreview PreviewImport(ConnectionExport export, string target)
    {
        var t = ConnectionEntry.NormalizeGroup(target);
        var connectionCount = 0;
        var skippedCount = 0;
        var duplicateCount = 0;
        var keyRequiredCount = 0;
        foreach (var item in export.Connections)
        {
            var entry = item.ToEntry();
            if (entry is null) { skippedCount++; continue; }
            connectionCount++;
            entry.Group = Combine(t, entry.Group);
            // A fresh, empty set means each item is checked against the store only, not against
            // earlier items of the same export.
            if (FindDuplicate(entry, new HashSet<Guid>()) is not null) duplicateCount++;
            if (item.KeyRequired is true) keyRequiredCount++;
        }
        // The folder count covers every folder path in the export. Import reports only the folders
        // it actually created.
        return new ImportPreview(connectionCount, skippedCount, export.FolderPaths().Count,
            duplicateCount, keyRequiredCount);
    }

    /// <summary>
    /// Add <c>export</c>'s connections and folders under <c>target</c> (a folder that has to exist already) in one go. Folders that already exist at the same path are filled up, not created again. Saves once at the end.
    /// </summary>
    /// <param name="mapCredential">How to resolve a connection's credential reference here; called with its credential ID and the credential name from the export. Null keeps references as they are.</param>
    public ImportResult Import(ConnectionExport export, string target, ImportDuplicateMode mode = ImportDuplicateMode.Skip,
        Func<Guid?, string?, Guid?>? mapCredential = null)
    {
        var t = ConnectionEntry.NormalizeGroup(target);
        if (!FolderExists(t)) throw new InvalidOperationException($"The folder \"{target}\" doesn't exist.");

        // Each exported folder's order, by its cleaned path.
        var order = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        // Folders listed twice under the same cleaned path keep the later order.
        foreach (var folder in export.Folders) order[ConnectionExport.CleanFolder(folder.Path)] = folder.Order;
        var targeted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in export.FolderPaths())
        {
            var targetPath = Combine(t, path);
            // Only folders that didn't exist before the import, or that this import already
            // created, are taken on. An existing folder at the same path is filled up, and its
            // explicit entry and order are left alone.
            if (!FolderExists(targetPath) || targeted.Contains(targetPath))
            {
                // targeted.Count ends up as the number of folders this import created.
                targeted.Add(targetPath);
                _folders.Add(targetPath);
                // An order is kept only when the parent folder was also created by this import, so
                // an existing folder's siblings never get a partial numbering. Folders directly
                // under the target therefore never get one, and neither does a null or negative
                // order.
                if (targeted.Contains(ParentOf(targetPath)) && order.TryGetValue(path, out var placed) &&
                    placed is >= 0) _folderOrder[targetPath] = placed.Value;
            }
        }

        var imported = 0;
        var replaced = 0;
        var skipped = 0;
        var invalid = 0;
        var keyMissing = 0;
        // Connections added by this same import are never taken for duplicates, and never overwrite one another.
        var mine = new HashSet<Guid>();
        foreach (var item in export.Connections)
        {
            var entry = item.ToEntry();
            if (entry is null) { invalid++; continue; }
            entry.Group = Combine(t, entry.Group);
            // The mapper is called only when the item carries a credential ID or name.
            if (mapCredential is not null && (item.CredentialId is not null || item.CredentialName is not null))
                entry.CredentialId = mapCredential(entry.CredentialId, item.CredentialName);
            // A connection keeps its exported position only in a folder this import created.
            if (!targeted.Contains(entry.Group)) entry.SortOrder = null;
            var clash = FindDuplicate(entry, mine);
            if (clash is not null)
            {
                if (mode == ImportDuplicateMode.Skip) { skipped++; continue; }
                if (mode == ImportDuplicateMode.Replace)
                {
                    // A replacement takes over the existing ID and the private-key choice made on
                    // this machine. Everything else comes from the export, including the SortOrder
                    // settled above.
                    entry.Id = clash.Id;
                    entry.UsePrivateKey = clash.UsePrivateKey;
                    entry.SshKeyId = clash.SshKeyId;
                    // clash comes from _items itself, so IndexOf finds it by reference.
                    _items[_items.IndexOf(clash)] = entry;
                    replaced++;
                }
                else
                {
                    // Keep both: the copy gets a new ID so it doesn't collide with the existing
                    // one.
                    entry.Id = Guid.NewGuid();
                    _items.Add(entry);
                    imported++;
                }
            }
            else
            {
                // Two exported items with the same ID would otherwise overwrite one another, so
                // the second one gets a fresh ID.
                if (mine.Contains(entry.Id)) entry.Id = Guid.NewGuid();
                _items.Add(entry);
                imported++;
            }
            // The ID that was finally used goes into mine, including a replaced one. A later item
            // in the same export then can't match it and replace it again.
            mine.Add(entry.Id);
            // Counted after a replace has copied over the existing private-key choice.
            if (item.KeyRequired is true && !entry.UsePrivateKey) keyMissing++;
        }

        // An import that only skipped or rejected items writes nothing and raises nothing.
        if (imported + replaced > 0 || targeted.Count > 0) SaveAndNotify();
        return new ImportResult(imported, replaced, skipped, invalid, targeted.Count, keyMissing);
    }

    /// <summary>A same-ID entry in this store (never one in <c>importedNow</c>), or failing that one with the same protocol, folder, name and host — folder, name and host compared case-insensitively.</summary>
    private ConnectionEntry? FindDuplicate(ConnectionEntry entry, HashSet<Guid> importedNow) =>
        _items.FirstOrDefault(c => c.Id == entry.Id && !importedNow.Contains(c.Id)) ??
        _items.FirstOrDefault(c =>
            !importedNow.Contains(c.Id) && c.Protocol == entry.Protocol &&
            string.Equals(c.Group, entry.Group, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Name, entry.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Host, entry.Host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Folders and FolderOrder may be absent or null in the file; Load treats both as empty.
    /// </summary>
    private sealed class ConnectionFile
    {
        public int Version { get; set; }
        public List<string>? Folders { get; set; }
        public Dictionary<string, int>? FolderOrder { get; set; }
        public List<ConnectionEntry> Connections { get; set; } = [];
    }
}
