using RdpClient.Core.Diagnostics;
using RdpClient.Core.Sftp;

namespace RdpClient.Core.Tests;

/// <summary>
/// SFTP through the session's browser. The server runs on this machine, so a remote path is also
/// the local path of the same folder: the tests lay out and check remote trees directly.
/// </summary>
[Collection("AppPaths")]
public class SftpBrowserTests
{
    private readonly SshServerFixture _server;

    public SftpBrowserTests(SshServerFixture server)
    {
        _server = server;
        Log.DirectoryOverride = server.LogFolder;
    }

    private async Task<SftpBrowser> Open()
    {
        var browser = _server.Session().CreateSftpBrowser();
        await browser.ConnectAsync();
        return browser;
    }

    /// <summary>Writes files (paths relative to <paramref name="root"/>, folders made on the way).</summary>
    private void Write(string root, params string[] pathsAndTexts)
    {
        for (int i = 0; i < pathsAndTexts.Length; i += 2)
        {
            var path = Path.Combine(root, pathsAndTexts[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, pathsAndTexts[i + 1]);
        }
        _server.Chown(root);
    }

    private sealed class Progress : IProgress<TransferProgress>
    {
        public readonly List<TransferProgress> Reports = new();
        public Action<TransferProgress>? OnReport;
        public void Report(TransferProgress value) { lock (Reports) Reports.Add(value); OnReport?.Invoke(value); }
    }

    [Fact]
    public async Task A_listing_leaves_out_dot_entries_and_resolves_a_link_to_a_folder()
    {
        var dir = _server.NewFolder();
        Write(dir, "file.txt", "x", "sub/inner.txt", "y");
        File.CreateSymbolicLink(Path.Combine(dir, "to-sub"), "sub");
        File.CreateSymbolicLink(Path.Combine(dir, "to-file"), "file.txt");
        using var browser = await Open();

        var entries = (await browser.ListAsync(dir)).ToDictionary(e => e.Name);

        Assert.Equal(["file.txt", "sub", "to-file", "to-sub"], entries.Keys.Order());
        Assert.True(entries["to-sub"].IsDirectoryLike);
        Assert.False(entries["to-file"].IsDirectoryLike);
        Assert.Equal(RemoteEntryKind.Directory, entries["sub"].Kind);
        Assert.Equal(dir + "/file.txt", entries["file.txt"].FullPath);
    }

    [Fact]
    public async Task A_new_folder_is_created_and_an_existing_name_refused()
    {
        var dir = _server.NewFolder();
        using var browser = await Open();

        await browser.CreateDirectoryAsync(dir, "new");

        Assert.True(Directory.Exists(Path.Combine(dir, "new")));
        await Assert.ThrowsAsync<IOException>(() => browser.CreateDirectoryAsync(dir, "new"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Rename_moves_the_entry_and_a_link_stays_a_link_to_the_same_target(bool link)
    {
        var dir = _server.NewFolder();
        Write(dir, "target/file.txt", "text");
        if (link) File.CreateSymbolicLink(Path.Combine(dir, "old"), "target");
        else Directory.Move(Path.Combine(dir, "target"), Path.Combine(dir, "old"));
        using var browser = await Open();
        var entry = (await browser.ListAsync(dir)).Single(e => e.Name == "old");

        await browser.RenameAsync(entry, "new");

        Assert.Equal("text", File.ReadAllText(Path.Combine(dir, "new", "file.txt")));
        Assert.Equal(link, File.Exists(Path.Combine(dir, "target", "file.txt")));
        Assert.Equal(link, new FileInfo(Path.Combine(dir, "new")).LinkTarget is not null);
        Assert.False(Path.Exists(Path.Combine(dir, "old")));
    }

    [Fact]
    public async Task Deleting_a_folder_tree_or_a_link_leaves_what_a_link_points_to()
    {
        var dir = _server.NewFolder();
        Write(dir, "tree/a.txt", "a", "tree/deep/er/b.txt", "b", "outside/keep.txt", "k");
        File.CreateSymbolicLink(Path.Combine(dir, "tree", "link"), Path.Combine(dir, "outside"));
        File.CreateSymbolicLink(Path.Combine(dir, "file-link"), Path.Combine(dir, "outside", "keep.txt"));
        using var browser = await Open();
        var entries = (await browser.ListAsync(dir)).Where(e => e.Name != "outside").ToList();

        var result = await browser.DeleteAsync(entries, new Progress(), CancellationToken.None);

        Assert.Equal(2, result.ItemsDone);
        Assert.Equal(["outside"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(dir, "outside", "keep.txt")));
    }

    [Theory]
    [InlineData(ConflictChoice.Replace)]
    [InlineData(ConflictChoice.Skip)]
    [InlineData(ConflictChoice.Cancel)]
    public async Task Upload_merges_a_folder_and_answers_conflicts_for_all(ConflictChoice choice)
    {
        var remote = _server.NewFolder();
        Write(remote, "a.txt", "old", "data/b.txt", "old", "data/keep.txt", "keep");
        var local = _server.NewFolder();
        Write(local, "a.txt", "new", "data/b.txt", "new", "data/sub/c.txt", "new");
        using var browser = await Open();
        var asked = new List<string>();
        var progress = new Progress();

        var upload = browser.UploadAsync([Path.Combine(local, "a.txt"), Path.Combine(local, "data")], remote,
            name => { asked.Add(name); return new ConflictDecision(choice, ApplyToAll: true); }, progress, CancellationToken.None);

        if (choice == ConflictChoice.Cancel)
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => upload);
            Assert.False(File.Exists(Path.Combine(remote, "data", "sub", "c.txt")));
        }
        else
        {
            var result = await upload;
            Assert.Equal(choice == ConflictChoice.Replace ? (3, 0) : (1, 2), (result.ItemsDone, result.ItemsSkipped));
            Assert.Equal("new", File.ReadAllText(Path.Combine(remote, "data", "sub", "c.txt")));
            var last = progress.Reports[^1];
            Assert.Equal((9L, 9L, 1.0), (last.BytesDone, last.BytesTotal, last.Fraction));
        }
        Assert.Equal(["a.txt"], asked);
        var expected = choice == ConflictChoice.Replace ? "new" : "old";
        Assert.Equal(expected, File.ReadAllText(Path.Combine(remote, "a.txt")));
        Assert.Equal(expected, File.ReadAllText(Path.Combine(remote, "data", "b.txt")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(remote, "data", "keep.txt")));
    }

    [Fact]
    public async Task Download_fetches_files_and_folders_and_skips_names_Windows_cannot_store()
    {
        var remote = _server.NewFolder();
        Write(remote, "f.txt", "f", "dir/g.txt", "gg", "dir/sub/h.txt", "hhh", "dir/bad:name", "x", "con.txt", "x");
        File.CreateSymbolicLink(Path.Combine(remote, "link-to-dir"), "dir");
        var local = _server.NewFolder();
        using var browser = await Open();
        var progress = new Progress();

        var result = await browser.DownloadAsync(await browser.ListAsync(remote), local,
            _ => throw new InvalidOperationException("no conflict expected"), progress, CancellationToken.None);

        Assert.Equal((5, 3), (result.ItemsDone, result.ItemsSkipped));
        Assert.Equal("hhh", File.ReadAllText(Path.Combine(local, "dir", "sub", "h.txt")));
        Assert.Equal("hhh", File.ReadAllText(Path.Combine(local, "link-to-dir", "sub", "h.txt")));
        Assert.Equal("f", File.ReadAllText(Path.Combine(local, "f.txt")));
        Assert.False(File.Exists(Path.Combine(local, "dir", "bad:name")));
        Assert.False(File.Exists(Path.Combine(local, "con.txt")));
        var last = progress.Reports[^1];
        Assert.Equal((11L, 11L, 1.0), (last.BytesDone, last.BytesTotal, last.Fraction));
    }

    [Fact]
    public async Task A_cancelled_download_leaves_the_file_under_the_real_name_untouched()
    {
        var remote = _server.NewFolder();
        var big = new byte[8 << 20];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(remote, "big.bin"), big);
        var local = _server.NewFolder();
        File.WriteAllText(Path.Combine(local, "big.bin"), "old");
        using var browser = await Open();
        using var cancel = new CancellationTokenSource();
        var progress = new Progress { OnReport = p => { if (p.Operation == "Downloading" && p.BytesDone > 0) cancel.Cancel(); } };

        var entries = await browser.ListAsync(remote);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => browser.DownloadAsync(entries, local,
            _ => new ConflictDecision(ConflictChoice.Replace, false), progress, cancel.Token));

        Assert.Equal("old", File.ReadAllText(Path.Combine(local, "big.bin")));
        Assert.Single(Directory.GetFiles(local));
    }

    [Fact]
    public async Task Disconnected_is_raised_when_the_server_goes_away()
    {
        using var browser = await Open();
        string? reason = null;
        browser.Disconnected += r => reason = r;

        _server.KillSessions();

        SshServerFixture.WaitUntil(() => reason is not null, "Disconnected");
        Assert.False(browser.IsConnected);
    }
}
