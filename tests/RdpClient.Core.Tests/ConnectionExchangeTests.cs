/*
 * Tests the export of connections to a file and their import into another store. Each test opens
 * stores on files in its own temporary folder, builds an export from a folder or from a list of
 * connections, saves or parses it, and imports it under a chosen folder, optionally with a
 * duplicate mode and a credential mapper. The checks cover what the file leaves out (passwords,
 * the private-key flag, key ids), folder paths taken relative to the exported folder, the three
 * ways of handling a duplicate, the dropping of unusable entries, and the refusal of foreign,
 * broken or newer files.
 */
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Tests;

public sealed class ConnectionExchangeTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test starts
    /// with an empty folder.
    /// </summary>
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Load runs before the store is returned, so opening a file by name again reads what an
    /// earlier store in the same test saved; this is how the tests check what was persisted.
    /// </summary>
    private ConnectionStore Open(string name)
    {
        var store = new ConnectionStore(_dir.File(name));
        store.Load();
        return store;
    }

    [Fact]
    public void Export_and_import_recreate_folders_and_connections_without_secrets()
    {
        var source = Open("source.json");
        // AddFolder returns the new folder's path, which becomes the parent of the second call;
        // the result is the two-level path that both entries use as their Group.
        source.AddFolder(source.AddFolder("", "Customers"), "Contoso");
        var (admin, twice) = (Guid.NewGuid(), Guid.NewGuid());
        var web = new ConnectionEntry { Name = "Contoso web", Host = "web.example", Group = "Customers/Contoso", RedirectDrives = true, CredentialId = admin };
        var shell = new ConnectionEntry
        {
            Name = "Contoso shell", Host = "shell.example", Group = "Customers/Contoso", Protocol = ConnectionProtocol.Ssh,
            UsePrivateKey = true, SshKeyId = Guid.NewGuid(), TerminalFontSize = 15, CredentialId = twice,
        };
        source.Upsert(web);
        source.Upsert(shell);

        var file = _dir.File("export" + ConnectionExport.FileExtension);
        // Exporting from "" takes the whole store; the lambda gives the credential name written
        // into the file for each id, and the import later matches on that name.
        ConnectionExport.FromFolder(source, "", "1.2.3", id => id == admin ? "Admin login" : "Twice").Save(file);
        var text = File.ReadAllText(file);
        // The raw text is searched, so neither a password field, the private-key flag nor the key
        // id can appear anywhere in the file, while the credential's name does.
        Assert.DoesNotContain("password", text, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("usePrivateKey", text, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain(shell.SshKeyId.ToString()!, text);
        Assert.Contains("Admin login", text);

        // Mapped the way the import dialog does: a unique name in this vault wins, else the id stays.
        var here = Guid.NewGuid();
        VaultCredential[] vault = [new(here, "admin LOGIN", "u", "", "p", default), new(Guid.NewGuid(), "Twice", "u", "", "p", default), new(Guid.NewGuid(), "twice", "u", "", "p", default)];
        var target = Open("target.json");
        // "Admin login" matches "admin LOGIN" once, ignoring case, so it maps to here; "Twice"
        // matches two vault entries that differ only in case, ByName gives null, and the exported
        // id stays.
        var added = target.Import(ConnectionExport.Load(file), "", mapCredential: (id, name) => CredentialMatch.ByName(vault, name) ?? id);
        Assert.Equal((2, 1, 2), (added.Added, added.KeysNeeded, added.FoldersCreated));
        Assert.Equal(source.Groups(), target.Groups());
        Assert.Equal(here, target.Find(web.Id)!.CredentialId);
        Assert.True(target.Find(web.Id)!.RedirectDrives);
        var imported = target.Find(shell.Id)!;
        // The SSH entry loses its key choice (UsePrivateKey false, SshKeyId null), which is why
        // KeysNeeded is 1, while a plain setting such as the font size comes through.
        Assert.Equal(((Guid?)twice, false, (double?)15), (imported.CredentialId, imported.UsePrivateKey, imported.TerminalFontSize));
        Assert.Null(imported.SshKeyId);

        // A second import of the same file skips both connections as already present, and the file
        // still holds two.
        var repeat = target.Import(ConnectionExport.Load(file), "");
        Assert.Equal((0, 2), (repeat.Imported, repeat.Skipped));
        Assert.Equal(2, Open("target.json").Items.Count);
        // A missing file fails with the same exception type as a malformed one.
        Assert.Throws<InvalidDataException>(() => ConnectionExport.Load(_dir.File("missing.rubyremote")));
    }

    [Fact]
    public void A_folder_exports_relative_to_its_parent_and_imports_under_the_chosen_folder()
    {
        var source = Open("source.json");
        source.AddFolder("", "Work");
        source.AddFolder("Work", "Lab");
        source.AddFolder("Work/Lab", "A");
        source.AddFolder("Work/Lab", "B");
        // B is placed ahead of A, so the import can be shown to carry the placed order rather than
        // A-Z.
        source.MoveFolderToIndex("Work/Lab/B", 0);
        source.Upsert(ConnectionStoreTests.Entry("Web", "Work/Lab/A"));
        source.Upsert(ConnectionStoreTests.Entry("Outside", "Work"));

        // Only Work/Lab and its subfolders are exported, with paths starting at "Lab"; the
        // connection directly in Work is left out.
        var export = ConnectionExport.FromFolder(source, "Work/Lab", "1.0");
        Assert.Equal(["Lab", "Lab/A", "Lab/B"], export.FolderPaths());
        Assert.Equal("Lab/A", Assert.Single(export.Connections).Group);

        var target = Open("target.json");
        target.AddFolder("", "Imported");
        Assert.Throws<InvalidOperationException>(() => target.Import(export, "Missing"));
        // Importing under "Imported" creates Imported/Lab, Imported/Lab/A and Imported/Lab/B,
        // three folders.
        Assert.Equal(3, target.Import(export, "Imported").FoldersCreated);
        // The placed order of folders created by the import comes along.
        Assert.Equal(["Imported/Lab/B", "Imported/Lab/A"], Open("target.json").ChildFolders("Imported/Lab"));
    }

    /// <summary>
    /// Each row gives the mode, then the expected Added, Replaced and Skipped counts and the final
    /// number of items; KeysNeeded is expected to equal Added.
    /// </summary>
    [Theory]
    [InlineData(ImportDuplicateMode.Skip, 0, 0, 1, 1)]
    [InlineData(ImportDuplicateMode.Replace, 0, 1, 0, 1)]
    [InlineData(ImportDuplicateMode.KeepBoth, 1, 0, 0, 2)]
    public void A_duplicate_is_skipped_replaced_or_kept_twice(ImportDuplicateMode mode, int added, int replaced, int skipped, int count)
    {
        var target = Open("target.json");
        var existing = new ConnectionEntry { Name = "Shell", Host = "shell.example", Protocol = ConnectionProtocol.Ssh, UsePrivateKey = true, Notes = "old" };
        target.Upsert(existing);
        // Another machine's copy: a different id, the same protocol, folder, name and host.
        var copy = existing.Clone(newId: true);
        // The host differs from the existing one only in case and still counts as the same
        // connection.
        copy.Host = "SHELL.example";
        copy.Notes = "new";
        var export = ConnectionExport.FromConnections([copy], "1.0");

        // The preview takes no mode, so every row expects the same counts.
        Assert.Equal(new ImportPreview(1, 0, 0, 1, 1), target.PreviewImport(export, ""));
        var result = target.Import(export, "", mode);
        // A kept copy needs its key loaded again; a replacement keeps this machine's key choice.
        Assert.Equal((added, replaced, skipped, added), (result.Added, result.Replaced, result.Skipped, result.KeysNeeded));
        var items = Open("target.json").Items;
        Assert.Equal(count, items.Count);
        var kept = items.Single(e => e.Id == existing.Id);
        // Only Replace takes the imported notes; in every mode the existing entry keeps its
        // private-key choice.
        Assert.Equal(mode == ImportDuplicateMode.Replace ? "new" : "old", kept.Notes);
        Assert.True(kept.UsePrivateKey);
    }

    [Fact]
    public void Unusable_entries_and_folder_names_are_dropped_on_import()
    {
        // The text has a // comment, a trailing comma and null items, which Parse accepts; among
        // the entries are a blank host, an unknown protocol name and a numeric protocol.
        var export = ConnectionExport.Parse("""
            { "format": "RubyRemote connections", "version": 1, // edited by hand
              "folders": [ { "path": "Ok/Sub" }, null ],
              "connections": [
                { "name": "good", "protocol": "ssh", "host": " a.example ", "group": "Ok/\u0007bell", "port": 70000, "terminalHighlight": "Rainbow" },
                { "name": "no host", "protocol": "Rdp", "host": " " },
                { "name": "unknown", "protocol": "Vnc", "host": "b.example" },
                { "name": "numeric", "protocol": "7", "host": "c.example" },
                null, ] }
            """);
        var target = Open("target.json");

        // A preview writes nothing: the store file still doesn't exist afterwards.
        Assert.Equal(new ImportPreview(1, 3, 2, 0, 0), target.PreviewImport(export, ""));
        Assert.False(File.Exists(target.FilePath));
        var result = target.Import(export, "");
        // The blank host, "Vnc" and "7" are counted as invalid, the nulls are not; the two folders
        // come from "Ok/Sub".
        Assert.Equal((1, 3, 2), (result.Added, result.Invalid, result.FoldersCreated));
        var good = Assert.Single(target.Items);
        // The host is trimmed, the lowercase "ssh" is accepted, and a group with a control
        // character falls back to "".
        Assert.Equal(("a.example", ConnectionProtocol.Ssh, ""), (good.Host, good.Protocol, good.Group));
        // A port of 70000 and an unknown highlight name are cleared to null rather than rejecting
        // the entry.
        Assert.Null(good.Port);
        Assert.Null(good.TerminalHighlight);
    }

    /// <summary>
    /// The format check is case-sensitive: the lowercase format string is refused just like another
    /// app's, and each row looks for a fragment of the message.
    /// </summary>
    [Theory]
    [InlineData("not json", "can't be read")]
    [InlineData("""{ "format": "Other app", "version": 1 }""", "isn't a RubyRemote")]
    [InlineData("""{ "format": "rubyremote connections", "version": 1 }""", "isn't a RubyRemote")]
    [InlineData("""{ "format": "RubyRemote connections" }""", "no valid version")]
    [InlineData("""{ "format": "RubyRemote connections", "version": 2 }""", "newer version")]
    public void A_foreign_broken_or_newer_file_is_refused(string json, string message)
        => Assert.Contains(message, Assert.Throws<InvalidDataException>(() => ConnectionExport.Parse(json)).Message);
}
