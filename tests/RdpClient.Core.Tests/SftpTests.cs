using System.Globalization;
using RdpClient.Core.Sftp;

namespace RdpClient.Core.Tests;

public class SftpTests
{
    [Theory]
    [InlineData(null, "/home/me", "/home/me")]
    [InlineData(" ", "", "/")]
    [InlineData("src", "/home/me", "/home/me/src")]
    [InlineData("../../../x/./y/", "/home/me", "/x/y")]
    [InlineData("/a//b/", "/ignored", "/a/b")]
    public void Normalize_resolves_against_the_base_and_drops_dots_and_trailing_slashes(string? path, string relativeTo, string expected)
        => Assert.Equal(expected, RemotePath.Normalize(path, relativeTo));

    [Theory]
    [InlineData("/", "x", "/x", "/", "")]
    [InlineData("/a", "b", "/a/b", "/", "a")]
    [InlineData("/home/me/", "src/b.txt", "/home/me/src/b.txt", "/home", "me")]
    public void Combine_Parent_and_NameOf_work_on_single_slashes(string directory, string name, string combined, string parent, string nameOf)
        => Assert.Equal((combined, parent, nameOf), (RemotePath.Combine(directory, name), RemotePath.Parent(directory), RemotePath.NameOf(directory)));

    [Theory]
    [InlineData("notes.txt", true)]
    [InlineData(".bashrc", true)]
    [InlineData("caf\u00e9 menu", true)]
    [InlineData("..\\..\\evil", false)]
    [InlineData("a:stream", false)]
    [InlineData("what?", false)]
    [InlineData("tab\there", false)]
    [InlineData("..", false)]
    [InlineData("trailing.", false)]
    [InlineData("trailing ", false)]
    [InlineData("con", false)]
    [InlineData("LPT9.tar.gz", false)]
    [InlineData("console", true)]
    public void ToLocalName_keeps_only_names_Windows_can_store(string remote, bool kept)
        => Assert.Equal(kept ? remote : null, RemotePath.ToLocalName(remote));

    [Theory]
    [InlineData("new folder", true)]
    [InlineData("..\\ok on unix", true)]
    [InlineData("", false)]
    [InlineData(".", false)]
    [InlineData("a/b", false)]
    [InlineData("bell\a", false)]
    public void ValidateName_explains_what_the_server_cant_create(string name, bool valid)
        => Assert.Equal(valid, RemotePath.ValidateName(name) is null);

    [Fact]
    public void ValidateName_counts_the_length_in_UTF8_bytes()
    {
        Assert.Null(RemotePath.ValidateName(new string('\u00e9', 127)));
        Assert.NotNull(RemotePath.ValidateName(new string('\u00e9', 128)));
        Assert.Null(RemotePath.ToLocalName(new string('x', 256)));
    }

    [Theory]
    [InlineData("pr", "/home/selftest", "/home/selftest", "pr", "")]
    [InlineData("/home/selftest/", "/tmp", "/home/selftest", "", "/home/selftest/")]
    [InlineData("~/src/a", "/tmp", "/home/me/src", "a", "~/src/")]
    [InlineData("../lo", "/home/selftest", "/home", "lo", "../")]
    [InlineData("sub/x", "/home/selftest", "/home/selftest/sub", "x", "sub/")]
    public void Split_finds_the_folder_to_list_the_prefix_and_the_text_to_keep(string text, string current, string folder, string prefix, string keep)
        => Assert.Equal((folder, prefix, keep), PathCompletion.Split(text, current, "/home/me"));

    [Theory]
    [InlineData("", false, 50, "logs,Pictures,projects,www")]
    [InlineData("P", false, 1, "Pictures")]
    [InlineData(".", false, 50, ".config")]
    [InlineData("", true, 2, ".config,logs")]
    public void Match_offers_sorted_folders_starting_with_the_prefix(string prefix, bool showHidden, int max, string expected)
        => Assert.Equal(expected, string.Join(",", PathCompletion.Match(["logs", "www", "projects", ".config", "Pictures"], prefix, showHidden, max)));

    private static readonly DateTime Time = new(2026, 12, 1, 9, 30, 0);

    private static readonly RemoteEntry[] Listing =
    [
        new("notes.txt", "/h/notes.txt", RemoteEntryKind.File, 2150, Time, 0x1A4, false),
        new("backup-2026-12.tar.gz", "/h/backup-2026-12.tar.gz", RemoteEntryKind.File, 734_003_200, Time.AddDays(-3), 0x1A4, false),
        new("deploy.sh", "/h/deploy.sh", RemoteEntryKind.File, 4_812, Time.AddDays(-1), 0x1ED, false),
        new("logs", "/h/logs", RemoteEntryKind.Directory, 4096, Time, 0x1ED, false),
        new("www", "/h/www", RemoteEntryKind.SymbolicLink, 12, Time, 0x1FF, true),
        new("projects", "/h/projects", RemoteEntryKind.Directory, 4096, Time.AddDays(-10), 0x1C0, false),
        new("current", "/h/current", RemoteEntryKind.SymbolicLink, 9, Time, 0x1FF, false),
    ];

    [Theory]
    [InlineData(RemoteSortColumn.Name, false, "logs,projects,www,backup-2026-12.tar.gz,current,deploy.sh,notes.txt")]
    [InlineData(RemoteSortColumn.Name, true, "www,projects,logs,notes.txt,deploy.sh,current,backup-2026-12.tar.gz")]
    [InlineData(RemoteSortColumn.Size, false, "www,logs,projects,current,notes.txt,deploy.sh,backup-2026-12.tar.gz")]
    [InlineData(RemoteSortColumn.Modified, false, "projects,logs,www,backup-2026-12.tar.gz,deploy.sh,current,notes.txt")]
    [InlineData(RemoteSortColumn.Type, false, "logs,projects,www,backup-2026-12.tar.gz,current,deploy.sh,notes.txt")]
    public void Listings_sort_folders_and_links_to_folders_first_in_either_direction(RemoteSortColumn column, bool descending, string expected)
        => Assert.Equal(expected, string.Join(",", Listing.OrderBy(e => e, new RemoteEntryComparer(column, descending)).Select(e => e.Name)));

    [Theory]
    [InlineData(0x1ED, "rwxr-xr-x")]
    [InlineData(0x1A4, "rw-r--r--")]
    [InlineData(0x9ED, "rwsr-xr-x")]
    [InlineData(0x5A4, "rw-r-Sr--")]
    [InlineData(0x3FF, "rwxrwxrwt")]
    [InlineData(0x3FE, "rwxrwxrwT")]
    public void PermissionsText_reads_like_ls(int mode, string expected)
        => Assert.Equal(expected, (Listing[0] with { Permissions = mode }).PermissionsText);

    [Fact]
    public void Columns_show_size_date_and_type_only_where_they_mean_something()
    {
        WithInvariantCulture(() =>
        {
            Assert.Equal(("2.1 KB", "2026-12-01 09:30", "TXT file"), (Listing[0].SizeText, Listing[0].ModifiedText, Listing[0].TypeText));
            Assert.Equal(("", "Folder"), (Listing[3].SizeText, Listing[3].TypeText));
            Assert.Equal(("", "Link to folder", true), (Listing[4].SizeText, Listing[4].TypeText, Listing[4].IsDirectoryLike));
            Assert.Equal(("", "Link", false), (Listing[6].SizeText, Listing[6].TypeText, Listing[6].IsDirectoryLike));
            Assert.Equal("", (Listing[0] with { Modified = default }).ModifiedText);
        });
    }

    [Theory]
    [InlineData(-5, "0 bytes")]
    [InlineData(1, "1 byte")]
    [InlineData(1023, "1023 bytes")]
    [InlineData(1024, "1 KB")]
    [InlineData(2150, "2.1 KB")]
    [InlineData(734_003_200, "700 MB")]
    [InlineData(1L << 50, "1024 TB")]
    public void FileSize_reads_in_bytes_then_base_1024_units(long bytes, string expected)
        => WithInvariantCulture(() => Assert.Equal(expected, FileSize.Format(bytes)));

    [Theory]
    [InlineData(50, 100, 0, 4, 0.5)]
    [InlineData(0, 0, 1, 4, 0.25)]
    [InlineData(200, 100, 0, 0, 1)]
    [InlineData(0, 0, 0, 0, 0)]
    public void Progress_is_by_bytes_when_known_else_by_items(long done, long total, int items, int itemsTotal, double fraction)
        => Assert.Equal(fraction, new TransferProgress("Uploading", "a", done, total, items, itemsTotal).Fraction);

    private static void WithInvariantCulture(Action test)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { test(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
