using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf.Views;

/// <summary>
/// The app-wide settings. It is modeless and has no OK button: each change is saved at once
/// through <see cref="SettingsStore.Update"/>, so the program follows it while the window stays
/// open, and each edit touches only its own setting, so changes the program saves meanwhile (open
/// tabs, the SFTP panel) are kept.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly double[] FontSizes = { 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24 };

    /// <summary>Indexed by <see cref="StartupBehavior"/>.</summary>
    private readonly RadioButton[] _startup;

    /// <summary>The commits of the typed fields, run again when the window closes.</summary>
    private readonly List<Action> _commits = [];

    private readonly Action _commitLogFolder;

    public SettingsWindow()
    {
        InitializeComponent();
        var current = AppServices.Settings.Current;

        // The item order in the XAML follows the enums' numbers.
        Bind(ThemeBox, (int)current.Theme, (s, i) => s.Theme = (ThemePreference)i);
        List<string> accents = [AccentPresets.System, .. AccentPresets.All.Select(p => p.Name)];
        AccentBox.ItemsSource = accents.Select(a => a == AccentPresets.System ? "Same as Windows" : a).ToList();
        Bind(AccentBox, accents.IndexOf(current.Accent), (s, i) => s.Accent = accents[i]);
        Bind(ColorsBox, (int)current.TerminalColors, (s, i) => s.TerminalColors = (TerminalColorScheme)i);
        Bind(HighlightBox, (int)current.TerminalHighlight, (s, i) => s.TerminalHighlight = (TerminalHighlight)i);
        ReconnectBox.ItemsSource = Enumerable.Range(0, AppSettings.MaxRdpAutoReconnectAttempts + 1)
            .Select(n => n == 0 ? "Off" : n.ToString(CultureInfo.CurrentCulture)).ToList();
        Bind(ReconnectBox, current.RdpAutoReconnectAttempts, (s, i) => s.RdpAutoReconnectAttempts = i);

        FontBox.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        BindText(FontBox, s => s.TerminalFontFamily,
            text => AppSettings.CleanFont(text) is { } font ? s => s.TerminalFontFamily = font : null);
        FontSizeBox.ItemsSource = FontSizes.Select(n => n.ToString(CultureInfo.CurrentCulture)).ToList();
        // Parsed with the current culture, as shown; the clean-up clamps it to 8-32.
        BindText(FontSizeBox, s => s.TerminalFontSize.ToString(CultureInfo.CurrentCulture),
            text => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var size)
                ? s => s.TerminalFontSize = size : null);
        KeepAliveBox.ItemsSource = new[] { "Off", "15", "30", "60", "120", "300" };
        BindText(KeepAliveBox,
            s => s.SshKeepAliveSeconds <= 0 ? "Off" : s.SshKeepAliveSeconds.ToString(CultureInfo.InvariantCulture),
            text => AppSettings.TryParseKeepAlive(text, out var seconds) ? s => s.SshKeepAliveSeconds = seconds : null);
        // Empty means the default folder; anything else must be a full path.
        LogFolderHint.Text = "Leave empty for the default folder: " + AppPaths.DefaultSessionLogDirectory;
        _commitLogFolder = BindText(LogFolderBox, s => s.SshSessionLogFolder,
            text => text.Trim().Length == 0 ? s => s.SshSessionLogFolder = ""
                : AppSettings.CleanFolder(text) is { } folder ? s => s.SshSessionLogFolder = folder : null);
        AutoLockBox.ItemsSource = new[] { "Off", "5", "15", "30", "60", "240" };
        // The clean-up clamps the minutes to 0-1440.
        BindText(AutoLockBox,
            s => s.AutoLockMinutes == 0 ? "Off" : s.AutoLockMinutes.ToString(CultureInfo.InvariantCulture),
            text => text.Trim().Equals("off", StringComparison.OrdinalIgnoreCase) ? s => s.AutoLockMinutes = 0
                : int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                    ? s => s.AutoLockMinutes = minutes : null);

        Bind(SessionLogBox, s => s.SshSessionLog, (s, on) => s.SshSessionLog = on);
        Bind(DynamicBox, s => s.RdpDynamicResolution, (s, on) => s.RdpDynamicResolution = on);
        Bind(ClipboardBox, s => s.RdpRedirectClipboard, (s, on) => s.RdpRedirectClipboard = on);
        Bind(DrivesBox, s => s.RdpRedirectDrives, (s, on) => s.RdpRedirectDrives = on);
        Bind(PrintersBox, s => s.RdpRedirectPrinters, (s, on) => s.RdpRedirectPrinters = on);
        Bind(NlaBox, s => s.RdpEnableNla, (s, on) => s.RdpEnableNla = on);
        Bind(SftpAlwaysBox, s => s.SftpAlwaysOpen, (s, on) => s.SftpAlwaysOpen = on);
        Bind(WindowsLockBox, s => s.LockVaultOnWindowsLock, (s, on) => s.LockVaultOnWindowsLock = on);
        Bind(ConfirmCloseBox, s => s.ConfirmCloseActiveSessions, (s, on) => s.ConfirmCloseActiveSessions = on);

        _startup = [StartNothing, StartReopen, StartChosen];
        _startup[(int)current.Startup].IsChecked = true;
        ShowStartupPanel(current.Startup);
        foreach (var radio in _startup)
        {
            var behavior = (StartupBehavior)Array.IndexOf(_startup, radio);
            radio.Checked += (_, _) =>
            {
                ShowStartupPanel(behavior);
                AppServices.Settings.Update(s => s.Startup = behavior);
            };
        }
        var store = AppServices.Connections;
        foreach (var node in ConnectionTreeNode.Build(store.Items, null, store.ExplicitFolders, store.FolderOrder))
            StartupTree.Items.Add(StartupItem(node));
        ShowStartupChecks();

        // A field that still has the focus when the window closes has not been committed yet.
        Closing += (_, _) => _commits.ForEach(commit => commit());
    }

    internal void SetStartupForTest(StartupBehavior behavior) => _startup[(int)behavior].IsChecked = true;

    internal FrameworkElement StartupPanelForTest => StartupPanel;

    internal TreeView StartupTreeForTest => StartupTree;

    internal void CheckStartupForTest(Guid id) => Choose([id], true);

    /// <summary>As ticking the folder's box in the list.</summary>
    internal void CheckStartupFolderForTest(string folder) =>
        Choose([.. AllItems(StartupTree.Items)
            .Where(i => i.Tag is ConnectionTreeNode { IsFolder: true } node
                        && string.Equals(node.Path, folder, StringComparison.OrdinalIgnoreCase))
            .SelectMany(i => (List<Guid>)((CheckBox)i.Header).Tag)], true);

    /// <summary>Scrolls so that the section's heading is at the top.</summary>
    internal void ScrollToSectionForTest(string section)
    {
        UpdateLayout();
        var heading = Body.Children.OfType<TextBlock>().First(t => t.Text == section);
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + heading.TranslatePoint(default, Scroller).Y);
    }

    /// <summary>A choice list whose index maps to the setting; filled before it listens, so filling saves nothing.</summary>
    private static void Bind(ComboBox box, int index, Action<AppSettings, int> set)
    {
        box.SelectedIndex = index;
        box.SelectionChanged += (_, _) =>
        {
            int i = box.SelectedIndex;
            if (i >= 0) AppServices.Settings.Update(s => set(s, i));
        };
    }

    /// <summary>A check box; Click comes only from the user, not from setting IsChecked.</summary>
    private static void Bind(CheckBox box, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
    {
        box.IsChecked = get(AppServices.Settings.Current);
        box.Click += (_, _) =>
        {
            bool on = box.IsChecked == true;
            AppServices.Settings.Update(s => set(s, on));
        };
    }

    /// <summary>
    /// A typed field. It is saved when it loses the focus, on Enter or when a list entry is picked,
    /// not on each key, so half-typed text is never saved. Afterwards it shows the saved value:
    /// what the clean-up made of the text, or the old value when <paramref name="parse"/> rejects it.
    /// </summary>
    private Action BindText(Control box, Func<AppSettings, string> show,
        Func<string, Action<AppSettings>?> parse)
    {
        // Compared with what was shown, not with the saved value, so that a field left untouched
        // never writes back over a change saved elsewhere meanwhile.
        string shown = "";
        void Show()
        {
            shown = show(AppServices.Settings.Current);
            if (box is ComboBox combo) combo.Text = shown;
            else ((TextBox)box).Text = shown;
        }
        void Commit()
        {
            var text = box is ComboBox combo ? combo.Text : ((TextBox)box).Text;
            if (text == shown) return;
            if (parse(text) is { } change) AppServices.Settings.Update(change);
            Show();
        }
        Show();
        box.LostKeyboardFocus += (_, _) => Commit();
        box.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        if (box is ComboBox list) list.DropDownClosed += (_, _) => Commit();
        _commits.Add(Commit);
        return Commit;
    }

    private void OnBrowseLogFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Session log folder",
            InitialDirectory = AppSettings.CleanFolder(LogFolderBox.Text) ?? AppPaths.DefaultSessionLogDirectory,
        };
        if (dialog.ShowDialog(this) != true) return;
        LogFolderBox.Text = dialog.FolderName;
        _commitLogFolder();
    }

    private void ShowStartupPanel(StartupBehavior behavior) =>
        StartupPanel.Visibility = behavior == StartupBehavior.OpenSelected ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A row of the startup list. Its check box stands for the connections in its Tag: the row's
    /// own, or for a folder every connection in it and its subfolders.
    /// </summary>
    private TreeViewItem StartupItem(ConnectionTreeNode node)
    {
        // A TextBlock, not a string, so an underscore in a name is not read as an access key.
        var box = new CheckBox { Content = new TextBlock { Text = node.Name }, Tag = Ids(node).ToList() };
        box.Click += (_, _) => Choose((List<Guid>)box.Tag, box.IsChecked == true);
        var item = new TreeViewItem { Header = box, Tag = node };
        foreach (var child in node.Children) item.Items.Add(StartupItem(child));
        return item;
    }

    private static IEnumerable<Guid> Ids(ConnectionTreeNode node) =>
        node.Connection is { } connection ? new[] { connection.Id } : node.Children.SelectMany(Ids);

    private static IEnumerable<TreeViewItem> AllItems(ItemCollection items) =>
        items.OfType<TreeViewItem>().SelectMany(i => AllItems(i.Items).Prepend(i));

    /// <summary>Adds or removes connections from the startup list and saves it.</summary>
    private void Choose(IReadOnlyCollection<Guid> ids, bool on)
    {
        var chosen = AppServices.Settings.Current.StartupConnections.Where(id => !ids.Contains(id)).ToList();
        if (on) chosen.AddRange(ids);
        AppServices.Settings.Update(s => s.StartupConnections = chosen);
        ShowStartupChecks();
    }

    /// <summary>
    /// Ticks the boxes from the saved list: a folder is ticked when all its connections are chosen
    /// and half-ticked when some are.
    /// </summary>
    private void ShowStartupChecks()
    {
        var chosen = AppServices.Settings.Current.StartupConnections.ToHashSet();
        foreach (var box in AllItems(StartupTree.Items).Select(i => (CheckBox)i.Header))
        {
            var ids = (List<Guid>)box.Tag;
            int count = ids.Count(chosen.Contains);
            box.IsChecked = count == 0 ? false : count == ids.Count ? true : null;
        }
    }
}
