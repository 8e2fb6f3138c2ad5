/*
 * Tests the connection store's folders, moves and ordering, and the tree nodes built from
 * connections. Each test opens a store on the same file in a temporary folder, and a second Open
 * reads back what the first saved, which shows that each change is written at once. Entry builds a
 * connection whose host follows from its name; the export tests use it too.
 */
using RdpClient.Core.Models;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Tests;

public sealed class ConnectionStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private ConnectionStore Open()
    {
        var store = new ConnectionStore(_dir.File("connections.json"));
        store.Load();
        return store;
    }

    /// <summary>
    /// "Web" gets the host "web.example".
    /// </summary>
    internal static ConnectionEntry Entry(string name, string group = "") =>
        new() { Name = name, Host = name.ToLowerInvariant() + ".example", Group = group };

    [Fact]
    public void Connections_and_folders_are_saved_and_read_back()
    {
        var store = Open();
        var lab = store.AddFolder(store.AddFolder("", "Work"), "Lab");
        var entry = Entry("Web", lab);
        store.Upsert(entry);

        var reloaded = Open();
        Assert.Equal(["Work", "Work/Lab"], reloaded.Groups());
        Assert.Equal("Work/Lab", reloaded.Find(entry.Id)!.Group);
        // Remove reports true the first time and false once the id is gone.
        Assert.True(reloaded.Remove(entry.Id));
        Assert.False(reloaded.Remove(entry.Id));
        Assert.Empty(Open().Items);
    }

    [Fact]
    public void Renaming_and_moving_a_folder_carries_its_connections_and_subfolders()
    {
        var store = Open();
        store.AddFolder("", "Work");
        store.AddFolder("Work", "Lab");
        store.AddFolder("Work/Lab", "Deep");
        var entry = Entry("Web", "Work/Lab");
        store.Upsert(entry);

        // RenameFolder and MoveFolder return the new path; the subfolder and the connection
        // follow, so after the move Lab/Deep exists and the entry's Group is "Lab".
        Assert.Equal("Job", store.RenameFolder("Work", "Job"));
        Assert.Equal("Lab", store.MoveFolder("Job/Lab", ""));

        var reloaded = Open();
        Assert.Equal(["Job", "Lab", "Lab/Deep"], reloaded.Groups());
        Assert.Equal("Lab", reloaded.Find(entry.Id)!.Group);
    }

    [Fact]
    public void Folder_changes_that_would_break_the_tree_are_refused()
    {
        var store = Open();
        store.AddFolder("", "Work");
        store.AddFolder("Work", "Lab");
        store.AddFolder("", "Home");

        // A slash or a blank name is an argument error; a name that clashes ignoring case, a
        // missing parent and a move into the folder's own child are operation errors.
        Assert.Throws<ArgumentException>(() => store.AddFolder("", "a/b"));
        Assert.Throws<ArgumentException>(() => store.AddFolder("", "  "));
        Assert.Throws<InvalidOperationException>(() => store.AddFolder("", "work"));
        Assert.Throws<InvalidOperationException>(() => store.AddFolder("Missing", "x"));
        Assert.Throws<InvalidOperationException>(() => store.RenameFolder("Home", "WORK"));
        Assert.Throws<InvalidOperationException>(() => store.MoveFolder("Work", "Work/Lab"));
        Assert.Throws<InvalidOperationException>(() => store.MoveFolder("Missing", ""));
        // A change of case only is still a rename.
        Assert.Equal("HOME", store.RenameFolder("Home", "HOME"));
        Assert.Contains("HOME", Open().Groups());
    }

    [Fact]
    public void DeleteFolder_removes_an_empty_folder_and_moves_contents_up_only_when_asked()
    {
        var store = Open();
        store.AddFolder("", "Work");
        store.AddFolder("Work", "Lab");
        store.AddFolder("Work/Lab", "Deep");
        var entry = Entry("Web", "Work/Lab");
        store.Upsert(entry);

        // A folder that still holds something can't be deleted without the flag; with it, the
        // entry and Deep move up into Work.
        Assert.Throws<InvalidOperationException>(() => store.DeleteFolder("Work/Lab"));
        store.DeleteFolder("Work/Lab", moveContentsToParent: true);
        Assert.Equal("Work", store.Find(entry.Id)!.Group);
        Assert.Equal(["Work", "Work/Deep"], store.Groups());

        store.DeleteFolder("Work/Deep");
        Assert.Equal(["Work"], Open().Groups());
        // The root "" can't be deleted.
        Assert.Throws<InvalidOperationException>(() => store.DeleteFolder(""));
    }

    [Fact]
    public void Moving_a_connection_away_keeps_the_folders_it_leaves()
    {
        var store = Open();
        // Folders implied by the connection alone.
        var entry = Entry("Web", "Work/Lab");
        entry.SortOrder = 3;
        store.Upsert(entry);

        store.MoveEntry(entry.Id, "");
        // The position was set for the old folder, so moving clears it.
        Assert.Null(entry.SortOrder);
        Assert.Equal(["Work", "Work/Lab"], store.Groups());
        // Deleting the last subfolder keeps the parent that only it implied.
        store.DeleteFolder("Work/Lab");
        Assert.Equal(["Work"], Open().Groups());
        Assert.Throws<InvalidOperationException>(() => store.MoveEntry(entry.Id, "Missing"));
    }

    [Fact]
    public void Connections_and_folders_move_up_down_and_to_an_index_then_back_to_A_to_Z()
    {
        var store = Open();
        var (a, b, c) = (Entry("A"), Entry("B"), Entry("C"));
        foreach (var e in new[] { c, a, b }) store.Upsert(e);
        foreach (var f in new[] { "Z", "X", "Y" }) store.AddFolder("", f);
        string Names(ConnectionStore s) => string.Join(",", s.ChildEntries("").Select(e => e.Name));
        string Folders() => string.Join(",", store.ChildFolders(""));

        // The entries list A-Z at first (A,B,C); moving C up one gives A,C,B, and A can't move
        // further up, so MoveEntryBy returns false.
        Assert.True(store.MoveEntryBy(c.Id, -1));
        Assert.Equal("A,C,B", Names(store));
        Assert.False(store.MoveEntryBy(a.Id, -1));
        Assert.True(store.MoveEntryToIndex(b.Id, 0));
        Assert.Equal("B,A,C", Names(Open()));
        // The folders list X,Y,Z; Z to index 0 gives Z,X,Y, and then X down one gives Z,Y,X.
        Assert.True(store.MoveFolderToIndex("Z", 0));
        Assert.True(store.MoveFolderBy("X", 1));
        Assert.Equal("Z,Y,X", Folders());

        // A position is per folder: saved into another folder, the connection loses it.
        var moved = c.Clone();
        moved.Group = "Z";
        store.Upsert(moved);
        Assert.Null(store.Find(c.Id)!.SortOrder);

        // Sorting clears the connections' positions as well as the folder order.
        store.SortChildrenAlphabetically("");
        Assert.Equal("X,Y,Z", Folders());
        Assert.All(store.ChildEntries(""), e => Assert.Null(e.SortOrder));
    }

    [Fact]
    public void Tree_puts_folders_first_shows_explicit_ones_and_filters()
    {
        var web = Entry("Web", "Prod/Sites");
        var db = Entry("db", "prod");
        var top = Entry("Top");

        // "db" is in "prod" and lands in the explicit "Prod", ignoring case; folders come before
        // connections at each level, and FirstConnection takes web inside Prod/Sites.
        var nodes = ConnectionTreeNode.Build([top, db, web], explicitFolders: ["Empty", "Prod"]);
        Assert.Equal(["Empty", "Prod", "Top"], nodes.Select(n => n.Name));
        Assert.Equal(["Sites", "db"], nodes[1].Children.Select(n => n.Name));
        Assert.Same(web, ConnectionTreeNode.FirstConnection(nodes));

        // The order map puts Prod at 0, ahead of Empty, which is otherwise first alphabetically.
        var ordered = ConnectionTreeNode.Build([top], null, ["Empty", "Prod"], new Dictionary<string, int> { ["Prod"] = 0 });
        Assert.Equal(["Prod", "Empty", "Top"], ordered.Select(n => n.Name));

        // While filtering, explicit folders hide and only the path to a match shows.
        var filtered = Assert.Single(ConnectionTreeNode.Build([top, db, web], " WEB ", ["Empty"]));
        Assert.Same(web, Assert.Single(Assert.Single(filtered.Children).Children).Connection);
    }
}
