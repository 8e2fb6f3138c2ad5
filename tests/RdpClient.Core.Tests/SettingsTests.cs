using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Settings_are_saved_normalized_and_read_back()
    {
        var store = new SettingsStore(_dir.File("settings.json"));
        store.Load();
        store.Update(s => { s.Theme = ThemePreference.Dark; s.Accent = " teal "; s.TerminalFontSize = 99; });
        Assert.Contains("\"Dark\"", File.ReadAllText(store.FilePath));

        var reloaded = new SettingsStore(store.FilePath);
        reloaded.Load();
        Assert.Null(reloaded.LoadError);
        Assert.Equal((ThemePreference.Dark, "Teal", 32d), (reloaded.Current.Theme, reloaded.Current.Accent, reloaded.Current.TerminalFontSize));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{ "theme": "Neon" }""")]
    public void An_unreadable_settings_file_falls_back_to_the_defaults(string content)
    {
        File.WriteAllText(_dir.File("settings.json"), content);
        var store = new SettingsStore(_dir.File("settings.json"));
        store.Load();
        Assert.NotNull(store.LoadError);
        Assert.Equal((ThemePreference.System, AppSettings.DefaultTerminalFont), (store.Current.Theme, store.Current.TerminalFontFamily));
    }

    [Fact]
    public void Normalize_brings_every_value_back_into_range()
    {
        var id = Guid.NewGuid();
        var s = new AppSettings
        {
            Accent = "pink", Theme = (ThemePreference)9, TerminalHighlight = (TerminalHighlight)7,
            TerminalFontFamily = "\"Fira;<Code>\"", TerminalFontSize = 5, SshKeepAliveSeconds = 99999,
            SshSessionLogFolder = "relative/logs", AutoLockMinutes = -3, ExpandedFolders = [" a \\ b ", "A/B", " "],
            SftpPanelWidth = 150.6, RdpAutoReconnectAttempts = 50, Startup = (StartupBehavior)5,
            StartupConnections = [Guid.Empty, id, id], LastOpenTabs = [id, Guid.Empty, id],
        };
        s.Normalize();
        Assert.Equal(("System", ThemePreference.System, TerminalHighlight.Standard, "FiraCode", 8d, 3600, "", 0),
            (s.Accent, s.Theme, s.TerminalHighlight, s.TerminalFontFamily, s.TerminalFontSize, s.SshKeepAliveSeconds, s.SshSessionLogFolder, s.AutoLockMinutes));
        Assert.Equal((220d, 10, StartupBehavior.None), (s.SftpPanelWidth, s.RdpAutoReconnectAttempts, s.Startup));
        Assert.Equal(["a/b"], s.ExpandedFolders);
        Assert.Equal([id], s.StartupConnections);
        Assert.Equal([id, id], s.LastOpenTabs);
        s.SftpPanelWidth = double.NaN;
        s.Normalize();
        Assert.Equal(AppSettings.DefaultSftpPanelWidth, s.SftpPanelWidth);
    }

    [Fact]
    public void A_connection_overrides_only_the_options_it_sets()
    {
        var defaults = new AppSettings { SshSessionLogFolder = _dir.Path, SftpAlwaysOpen = true, TerminalHighlight = TerminalHighlight.NetworkDevices };
        var plain = defaults.OptionsFor(new ConnectionEntry());
        Assert.Equal(new ConnectionOptions(true, true, false, false, true, "Cascadia Mono", 14, TerminalColorScheme.Dark, true,
            TerminalHighlight.NetworkDevices, 60, false, _dir.Path), plain);

        var own = defaults.OptionsFor(new ConnectionEntry
        {
            RedirectDrives = true, EnableNla = false, TerminalFontFamily = " ", TerminalFontSize = 10.26,
            TerminalColors = (TerminalColorScheme)9, TerminalHighlight = TerminalHighlight.Off, OpenFileManager = false,
            SshKeepAliveSeconds = 0, SessionLog = true,
        });
        Assert.Equal(plain with
        {
            RedirectDrives = true, EnableNla = false, TerminalFontSize = 10.3, TerminalHighlight = TerminalHighlight.Off,
            OpenFileManager = false, SshKeepAliveSeconds = 0, SessionLog = true,
        }, own);
    }

    [Theory]
    [InlineData("off", 0)]
    [InlineData(" 30 sec", 30)]
    [InlineData("10seconds", 10)]
    [InlineData("3601", -1)]
    [InlineData("+5", -1)]
    public void A_typed_keep_alive_is_off_or_whole_seconds_in_range(string text, int expected)
        => Assert.Equal(expected, AppSettings.TryParseKeepAlive(text, out var seconds) ? seconds : -1);

    [Fact]
    public void A_version_1_connections_file_migrates_to_the_defaults_once()
    {
        var path = _dir.File("connections.json");
        File.WriteAllText(path, """
            { "version": 1, "connections": [
              { "name": "same", "host": "a", "protocol": "Rdp", "redirectClipboard": true, "enableNla": true, "terminalFontSize": 20 },
              { "name": "own", "host": "b", "protocol": "Rdp", "redirectDrives": true },
              { "name": "shell", "host": "c", "protocol": "Ssh", "enableNla": false, "terminalFontSize": 99, "group": " Lab \\ Sub " } ] }
            """);
        var store = new ConnectionStore(path);
        store.Load();
        Assert.True(store.NeedsOptionsMigration);
        Assert.Equal(("Lab/Sub", 32d), (store.Items[2].Group, store.Items[2].TerminalFontSize));

        Assert.Equal((1, 2), store.MigrateOptionsToDefaults(new AppSettings()));
        Assert.True(File.Exists(_dir.File("connections.v1-backup.json")));
        Assert.Equal((0, 0), store.MigrateOptionsToDefaults(new AppSettings()));

        var reloaded = new ConnectionStore(path);
        reloaded.Load();
        Assert.False(reloaded.NeedsOptionsMigration);
        Assert.True(reloaded.Items[0].UsesDefaultOptions);
        Assert.True(reloaded.Items[1].RedirectDrives);
        Assert.Null(reloaded.Items[2].EnableNla);
        Assert.Equal(32, reloaded.Items[2].TerminalFontSize);
    }

    [Fact]
    public void Startup_reopens_the_last_tabs_or_the_chosen_connections_in_tree_order()
    {
        var store = new ConnectionStore(_dir.File("connections.json"));
        store.Load();
        var (b, a) = (ConnectionStoreTests.Entry("B"), ConnectionStoreTests.Entry("A", "Folder"));
        store.Upsert(b);
        store.Upsert(a);
        var gone = Guid.NewGuid();

        var last = StartupPlan.Resolve(new AppSettings { Startup = StartupBehavior.ReopenLast, LastOpenTabs = [b.Id, gone, a.Id], LastActiveTab = a.Id }, store);
        Assert.Equal([b, a], last.Tabs);
        Assert.Equal(a.Id, last.Active);
        Assert.Null(StartupPlan.Resolve(new AppSettings { Startup = StartupBehavior.ReopenLast, LastOpenTabs = [b.Id], LastActiveTab = gone }, store).Active);

        // Tree order, not the order chosen: the folder comes before the top-level connection.
        var chosen = StartupPlan.Resolve(new AppSettings { Startup = StartupBehavior.OpenSelected, StartupConnections = [b.Id, gone, a.Id] }, store);
        Assert.Equal([a, b], chosen.Tabs);
        Assert.Equal(a.Id, chosen.Active);

        Assert.Empty(StartupPlan.Resolve(new AppSettings { LastOpenTabs = [b.Id], StartupConnections = [b.Id] }, store).Tabs);
    }
}
