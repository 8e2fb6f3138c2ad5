using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shell;
using RdpClient.Core;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.ViewModels;
using RdpClient.Wpf.Views;
using Screen = System.Windows.Forms.Screen;

namespace RdpClient.Wpf;

/// <summary>
/// The one main window: the connection tree on the left, a tab per session on the right, and the menus that reach every
/// other window. Session views live in <c>SessionHost</c>, not in the tabs, so switching tabs never re-parents a
/// WindowsFormsHost or WebView2.
/// </summary>
public partial class MainWindow : Window
{
    private const int WmNcHitTest = 0x84, WmNcMouseMove = 0xA0, WmNcLButtonDown = 0xA1, WmNcLButtonUp = 0xA2, WmNcMouseLeave = 0x2A2;
    private const int HtMaxButton = 9;

    /// <summary>Expanded folder paths; written to the settings when the window closes, not on every click.</summary>
    private readonly HashSet<string> _expanded;
    /// <summary>Tabs opened with remember: false (connections not in the store); they are never saved for the next start.</summary>
    private readonly HashSet<TabItem> _unremembered = [];
    /// <summary>The selected tree row as a folder path ("/" + path) or a connection id; rows are rebuilt, keys are not.</summary>
    private string? _selectedKey;
    private bool _rebuilding;
    private bool _movingTab;
    private bool _forced;
    private TreeItemViewModel? _marked;
    private object? _dragItem;
    private Point _dragStart;
    private WindowState _stateBeforeFullScreen;
    private Rect _boundsBeforeFullScreen;

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    public MainWindow()
    {
        InitializeComponent();
        _expanded = new(AppServices.Settings.Current.ExpandedFolders, StringComparer.OrdinalIgnoreCase);
        ConnectionTree.ItemsSource = TreeItems;
        // Synchronous on the UI thread, so a caller sees the new rows as soon as the store call returns.
        AppServices.Connections.Changed += (_, _) => Dispatcher.Invoke(RebuildTree);
        AppServices.Vault.LockStateChanged += (_, _) => Dispatcher.BeginInvoke(UpdateVaultMenu);
        RebuildTree();
        UpdateVaultMenu();
        UpdateChrome();

        Loaded += (_, _) =>
        {
            if (!Unattended)
                OpenStartupConnections();
        };
        // After a dialog closes nothing may hold the focus, and then the shortcuts would not reach the window. Checked
        // once input has settled, so a session that gets its focus back is left alone.
        Activated += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (IsActive && Keyboard.FocusedElement is null)
                ConnectionTree.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
        StateChanged += (_, _) => UpdateFrame();
        LocationChanged += (_, _) => UpdateFrame();
        // The non-client leave message is not always sent when the mouse goes from the maximize button into the window.
        MouseMove += (_, _) =>
        {
            if (!MaximizeButton.IsMouseOver)
                MaximizeButton.Tag = null;
        };
        Closing += OnClosing;
    }

    /// <summary>Set for self-test runs: nothing may wait on a modal box, and the startup connections are left to the test.</summary>
    public bool Unattended { get; init; }

    public bool IsFullScreen { get; private set; }

    public int TabCount => Tabs.Items.Count;

    internal ObservableCollection<TreeItemViewModel> TreeItems { get; } = [];

    internal TreeView Tree => ConnectionTree;

    internal TextBox SearchBoxForTest => SearchBox;

    internal IReadOnlyList<TabItem> TabsForTest => Tabs.Items.OfType<TabItem>().ToList();

    internal bool FilesButtonVisibleForTest => FilesButton.Visibility == Visibility.Visible;

    /// <summary>A drop in the tree: into <see cref="Folder"/>, before or after <see cref="Target"/> (null: at the end).</summary>
    internal readonly record struct DropPlan(string Folder, TreeItemViewModel? Target, bool After);

    private nint Handle => new WindowInteropHelper(this).Handle;

    private IEnumerable<ISessionView> Views => Tabs.Items.OfType<TabItem>().Select(t => (ISessionView)t.Tag);

    private ISessionView? SelectedView => (Tabs.SelectedItem as TabItem)?.Tag as ISessionView;

    private TreeItemViewModel? Selected => All(TreeItems).FirstOrDefault(i => i.IsSelected);

    /// <summary>The folder new things go in: the selected folder, the selected connection's folder, or the top level.</summary>
    private string SelectedFolder => Selected switch
    {
        { Connection: { } entry } => entry.Group,
        { } folder => folder.Path,
        null => "",
    };

    /// <summary>Shows an error in the strip under the title bar. Never modal and never throws: App calls it from its last-chance handlers.</summary>
    public void ShowError(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowError(message));
            return;
        }
        ErrorText.Text = message;
        ErrorStrip.Visibility = Visibility.Visible;
    }

    /// <summary>Drops every session without asking; used before the app closes after too many wrong master passwords.</summary>
    public void DisconnectAllForced()
    {
        foreach (var view in Views)
            view.Disconnect();
    }

    /// <summary>Closes without the "sessions are still connected" question.</summary>
    public void CloseForced()
    {
        _forced = true;
        Close();
    }

    public SettingsWindow OpenSettings()
    {
        var settings = new SettingsWindow { Owner = this };
        settings.Show();
        return settings;
    }

    // MARK: Tabs

    /// <summary>
    /// Opens a tab for the connection and selects it (also with <paramref name="activate"/> false, which only keeps the
    /// window from coming to the front). A machine already open over RDP is not opened twice: the same connection is
    /// reconnected where needed, another connection to that host replaces the tab's view.
    /// </summary>
    public void OpenSession(ConnectionEntry entry, bool activate = true, bool remember = true)
    {
        var tab = entry.Protocol == ConnectionProtocol.Rdp
            ? Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is RdpSessionView v && (v.Entry.Id == entry.Id || SameMachine(v.Entry, entry)))
            : null;
        if (tab is null)
        {
            tab = new TabItem { Header = entry.DisplayName, HeaderTemplate = (DataTemplate)Resources["TabHeader"] };
            var view = Attach(tab, entry);
            tab.ContextMenu = TabMenu(tab);
            Tabs.Items.Add(tab);
            // Selected first: the view connects once it is active, and a Connect before OnActivated would queue two.
            Select(tab);
            view.Connect();
        }
        else if (((ISessionView)tab.Tag).Entry.Id != entry.Id)
        {
            var old = (ISessionView)tab.Tag;
            tab.Header = entry.DisplayName;
            var view = Attach(tab, entry);
            Detach(old);
            Select(tab);
            view.Connect();
        }
        else
        {
            var view = (RdpSessionView)tab.Tag;
            Select(tab);
            // A taken-over session is only taken back on request (the tab's own button).
            if (view.State == SessionState.Idle)
                view.Connect();
            else if (view.State is SessionState.Failed or SessionState.Disconnected && !view.IsTakenOver)
                view.Reconnect();
        }
        if (remember)
            _unremembered.Remove(tab);
        else
            _unremembered.Add(tab);
        UpdateTab(tab);
        if (activate)
            Activate();
    }

    /// <summary>
    /// Closes the tab and disposes its view; the tab control selects a neighbour. Closing never rewrites the saved tabs
    /// (<see cref="SaveOpenTabs"/> and the window's close do), so <paramref name="activate"/> and <paramref name="remember"/>
    /// change nothing here. With <paramref name="confirmIfConnected"/>, a connected session asks first when the settings say so.
    /// </summary>
    public void CloseTab(TabItem tab, bool activate = true, bool remember = true, bool confirmIfConnected = true)
    {
        var view = (ISessionView)tab.Tag;
        if (confirmIfConnected && !Unattended && view.State == SessionState.Connected && AppServices.Settings.Current.ConfirmCloseActiveSessions
            && !Dialogs.Confirm("Close tab", $"{view.Entry.DisplayName} is still connected. Disconnect and close the tab?", "Close"))
            return;
        Tabs.Items.Remove(tab);
        _unremembered.Remove(tab);
        Detach(view);
        UpdateChrome();
    }

    public void ReconnectTab(TabItem tab) => ((ISessionView)tab.Tag).Reconnect();

    /// <summary>Moves the tab; its view stays where it is, and the selection does not change.</summary>
    public void MoveTab(TabItem tab, int index)
    {
        var selected = Tabs.SelectedItem;
        _movingTab = true;
        try
        {
            Tabs.Items.Remove(tab);
            Tabs.Items.Insert(Math.Clamp(index, 0, Tabs.Items.Count), tab);
            Tabs.SelectedItem = selected;
        }
        finally
        {
            _movingTab = false;
        }
    }

    /// <summary>Remembers the open tabs, in strip order, and the active one for "reopen last tabs" at the next start.</summary>
    public void SaveOpenTabs()
    {
        var store = AppServices.Connections;
        var ids = Tabs.Items.OfType<TabItem>()
            .Where(t => !_unremembered.Contains(t))
            .Select(t => ((ISessionView)t.Tag).Entry.Id)
            .Where(id => store.Find(id) is not null)
            .ToList();
        var active = SelectedView?.Entry.Id;
        AppServices.Settings.Update(s =>
        {
            s.LastOpenTabs = ids;
            s.LastActiveTab = active is { } id && ids.Contains(id) ? id : null;
        });
    }

    /// <summary>Opens what the startup setting asks for and returns how many connections that was.</summary>
    public int OpenStartupConnections()
    {
        var (entries, active) = StartupPlan.Resolve(AppServices.Settings.Current, AppServices.Connections);
        foreach (var entry in entries)
        {
            OpenSession(entry, activate: false);
            if (SelectedView is RdpSessionView rdp)
                rdp.StartedAutomatically = true;
            else if (SelectedView is SshSessionView ssh)
                ssh.StartedAutomatically = true;
        }
        if (Tabs.Items.OfType<TabItem>().FirstOrDefault(t => ((ISessionView)t.Tag).Entry.Id == active) is { } tab)
            Tabs.SelectedItem = tab;
        return entries.Count;
    }

    internal static string TabTitleForTest(TabItem? tab) => TabTitle(tab);

    internal void DropTabForTest(TabItem tab, TabItem? insertBefore, bool after)
    {
        ShowTabInsertLine(insertBefore, after);
        DropTab(tab, insertBefore, after);
    }

    internal void HideTabInsertLineForTest() => TabInsertLine.Visibility = Visibility.Collapsed;

    internal void ClickFilesButtonForTest() => (SelectedView as SshSessionView)?.ToggleFilesPanel();

    /// <summary>The same host (trimmed, any case) and port: Windows allows one session per user there anyway.</summary>
    private static bool SameMachine(ConnectionEntry a, ConnectionEntry b) =>
        string.Equals(a.Host.Trim(), b.Host.Trim(), StringComparison.OrdinalIgnoreCase) && a.EffectivePort == b.EffectivePort;

    /// <summary>The visible title: the name, plus the reconnect progress while a session reconnects by itself.</summary>
    private static string TabTitle(TabItem? tab) => tab?.Tag switch
    {
        RdpSessionView { State: SessionState.Connecting, ReconnectStatus: { } status } => $"{tab.Header} – {status}",
        SshSessionView { State: SessionState.Connecting, ReconnectStatus: { } status } => $"{tab.Header} – {status}",
        _ => tab?.Header as string ?? "",
    };

    private ISessionView Attach(TabItem tab, ConnectionEntry entry)
    {
        ISessionView view = entry.Protocol == ConnectionProtocol.Ssh ? new SshSessionView(entry) : new RdpSessionView(entry);
        view.StateChanged += OnViewChanged;
        if (view is SshSessionView ssh)
        {
            ssh.CloseRequested += OnViewCloseRequested;
            ssh.FilesPanelChanged += OnViewChanged;
        }
        else if (view is RdpSessionView rdp)
        {
            rdp.CloseRequested += OnViewCloseRequested;
        }
        tab.Tag = view;
        SessionHost.Children.Add((UIElement)view);
        return view;
    }

    private void Detach(ISessionView view)
    {
        view.StateChanged -= OnViewChanged;
        if (view is SshSessionView ssh)
        {
            ssh.CloseRequested -= OnViewCloseRequested;
            ssh.FilesPanelChanged -= OnViewChanged;
        }
        else if (view is RdpSessionView rdp)
        {
            rdp.CloseRequested -= OnViewCloseRequested;
        }
        SessionHost.Children.Remove((UIElement)view);
        view.Dispose();
    }

    /// <summary>Selects the tab; a tab that is already selected but got a new view has that view activated.</summary>
    private void Select(TabItem tab)
    {
        if (Tabs.SelectedItem == tab)
        {
            ((ISessionView)tab.Tag).OnActivated();
            UpdateChrome();
        }
        else
        {
            Tabs.SelectedItem = tab;
        }
    }

    private ContextMenu TabMenu(TabItem tab)
    {
        var menu = new ContextMenu();
        MenuItem Add(string header, Action click, string name = "")
        {
            var item = new MenuItem { Header = header, Name = name };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
            return item;
        }
        Add("Reconnect", () => ReconnectTab(tab));
        Add("Disconnect", () => ((ISessionView)tab.Tag).Disconnect());
        menu.Items.Add(new Separator());
        var left = Add("Move left", () => MoveTab(tab, Tabs.Items.IndexOf(tab) - 1), "MoveTabLeftItem");
        var right = Add("Move right", () => MoveTab(tab, Tabs.Items.IndexOf(tab) + 1), "MoveTabRightItem");
        if (tab.Tag is RdpSessionView)
            Add("Send Ctrl+Alt+Del", () => (tab.Tag as RdpSessionView)?.SendCtrlAltDel(), "SendCtrlAltDelItem");
        else
            Add("File manager", () => (tab.Tag as SshSessionView)?.ToggleFilesPanel(), "FileManagerItem");
        menu.Items.Add(new Separator());
        Add("Close tab", () => CloseTab(tab));
        // Opened, not ContextMenuOpening: that one does not fire when the menu is opened from code.
        menu.Opened += (_, _) =>
        {
            left.IsEnabled = Tabs.Items.IndexOf(tab) > 0;
            right.IsEnabled = Tabs.Items.IndexOf(tab) < Tabs.Items.Count - 1;
        };
        return menu;
    }

    /// <summary>Brings the tab's title and menu in line with its view (which may have been replaced since the menu was made).</summary>
    private void UpdateTab(TabItem tab)
    {
        tab.ToolTip = TabTitle(tab);
        foreach (var item in tab.ContextMenu.Items.OfType<MenuItem>())
        {
            if (item.Name == "SendCtrlAltDelItem")
                item.IsEnabled = tab.Tag is RdpSessionView { CanSendCtrlAltDel: true };
            else if (item.Name == "FileManagerItem")
                item.Header = tab.Tag is SshSessionView { IsFilesPanelOpen: true } ? "Hide file manager" : "File manager";
        }
        if (tab == Tabs.SelectedItem)
            UpdateChrome();
    }

    /// <summary>Everything that follows the selected tab: which view shows, the tab strip or start screen, the status bar, the title.</summary>
    private void UpdateChrome()
    {
        var view = SelectedView;
        foreach (UIElement child in SessionHost.Children)
            child.Visibility = child == view ? Visibility.Visible : Visibility.Collapsed;
        TabStripGrid.Visibility = Tabs.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        StartScreen.Visibility = Tabs.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        StatusBar.Visibility = view is null ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = view switch
        {
            SshSessionView ssh => $"{ssh.ConnectionLabel} · {ssh.State}",
            { } other => $"{other.Entry.Host}:{other.Entry.EffectivePort} · {other.State}",
            null => "",
        };
        var log = (view as SshSessionView)?.SessionLogPath;
        LogIndicator.Visibility = log is null ? Visibility.Collapsed : Visibility.Visible;
        LogIndicator.ToolTip = log;
        FilesButton.Visibility = view is SshSessionView ? Visibility.Visible : Visibility.Collapsed;
        FilesButton.IsChecked = view is SshSessionView { IsFilesPanelOpen: true };
        Title = view is null ? AppInfo.DisplayName : $"{TabTitle((TabItem)Tabs.SelectedItem)} – {AppInfo.DisplayName}";
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // MoveTab takes the tab out and puts it back; to the views nothing happened.
        if (_movingTab || e.OriginalSource != Tabs)
            return;
        foreach (var removed in e.RemovedItems.OfType<TabItem>())
            (removed.Tag as ISessionView)?.OnDeactivated();
        UpdateChrome();
        SelectedView?.OnActivated();
    }

    private void OnViewChanged(object? sender, EventArgs e)
    {
        if (Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag == sender) is { } tab)
            UpdateTab(tab);
    }

    private void OnViewCloseRequested(object? sender, EventArgs e)
    {
        if (Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag == sender) is { } tab)
            CloseTab(tab);
    }

    private void OnTabCloseClick(object sender, RoutedEventArgs e)
    {
        if (Ancestor<TabItem>(sender) is { } tab)
            CloseTab(tab);
    }

    private void OnFilesClick(object sender, RoutedEventArgs e) => ClickFilesButtonForTest();

    private void DropTab(TabItem tab, TabItem? target, bool after)
    {
        var index = target is null ? Tabs.Items.Count : Tabs.Items.IndexOf(target) + (after ? 1 : 0);
        MoveTab(tab, Tabs.Items.IndexOf(tab) < index ? index - 1 : index);
    }

    /// <summary>Shows the drop line at the target's left edge, or its right edge when dropping after it or at the end.</summary>
    private void ShowTabInsertLine(TabItem? target, bool after)
    {
        if ((target ?? Tabs.Items.OfType<TabItem>().LastOrDefault()) is not { } edge)
            return;
        var x = edge.TranslatePoint(new Point(target is null || after ? edge.ActualWidth : 0, 0), TabStripGrid).X;
        TabInsertLine.Margin = new Thickness(x - 1, 0, 0, 0);
        TabInsertLine.Visibility = Visibility.Visible;
    }

    private static (TabItem? Target, bool After) TabDropAt(DragEventArgs e) =>
        Ancestor<TabItem>(e.OriginalSource) is { } tab ? (tab, e.GetPosition(tab).X > tab.ActualWidth / 2) : (null, false);

    private void OnTabDragOver(object sender, DragEventArgs e)
    {
        var ok = e.Data.GetData(typeof(TabItem)) is TabItem;
        if (ok)
        {
            var (target, after) = TabDropAt(e);
            ShowTabInsertLine(target, after);
        }
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTabDragLeave(object sender, DragEventArgs e) => TabInsertLine.Visibility = Visibility.Collapsed;

    private void OnTabDrop(object sender, DragEventArgs e)
    {
        TabInsertLine.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(typeof(TabItem)) is TabItem tab)
        {
            var (target, after) = TabDropAt(e);
            DropTab(tab, target, after);
        }
    }

    /// <summary>Shared by the tree and the tab strip: what is under the mouse when the button goes down may be dragged.</summary>
    private void OnDragSourceDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragItem = (object?)(Ancestor<TreeViewItem>(e.OriginalSource)?.DataContext as TreeItemViewModel) ?? Ancestor<TabItem>(e.OriginalSource);
    }

    private void OnDragSourceMove(object sender, MouseEventArgs e)
    {
        var moved = e.GetPosition(this) - _dragStart;
        if (e.LeftButton != MouseButtonState.Pressed || _dragItem is null
            || Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var item = _dragItem;
        _dragItem = null;
        DragDrop.DoDragDrop((DependencyObject)sender, item, DragDropEffects.Move);
        Mark(null, "");
        TabInsertLine.Visibility = Visibility.Collapsed;
    }

    // MARK: Connection tree

    /// <summary>Rebuilds the rows from the store (filtered by the search box), then puts expansion and selection back.</summary>
    private void RebuildTree()
    {
        var store = AppServices.Connections;
        var filter = SearchBox.Text.Trim();
        _rebuilding = true;
        try
        {
            TreeItems.Clear();
            foreach (var node in ConnectionTreeNode.Build(store.Items, filter, store.ExplicitFolders, store.FolderOrder))
                TreeItems.Add(new TreeItemViewModel(node));
            foreach (var item in All(TreeItems))
            {
                // While searching every folder is open, so that each match shows.
                item.IsExpanded = item.IsFolder && (filter.Length > 0 || _expanded.Contains(item.Path));
                item.IsSelected = string.Equals(KeyOf(item), _selectedKey, StringComparison.OrdinalIgnoreCase);
            }
        }
        finally
        {
            _rebuilding = false;
        }
    }

    private static IEnumerable<TreeItemViewModel> All(IEnumerable<TreeItemViewModel> items) =>
        items.SelectMany(item => All(item.Children).Prepend(item));

    private static string KeyOf(TreeItemViewModel item) => item.Connection?.Id.ToString() ?? "/" + item.Path;

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RebuildTree();
    }

    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Clearing the rows for a rebuild deselects too; that is not the user's choice.
        if (_rebuilding || e.NewValue is not TreeItemViewModel item)
            return;
        _selectedKey = KeyOf(item);
        // A row selected while its folder was closed has no container for the TreeView to unselect.
        foreach (var other in All(TreeItems).Where(other => other != item && other.IsSelected))
            other.IsSelected = false;
    }

    private void OnTreeExpandedChanged(object sender, RoutedEventArgs e)
    {
        // Read from the row itself: the event comes before the binding updates the view model.
        if (_rebuilding || SearchBox.Text.Trim().Length > 0 || e.OriginalSource is not TreeViewItem { DataContext: TreeItemViewModel { IsFolder: true } folder } row)
            return;
        if (row.IsExpanded)
            _expanded.Add(folder.Path);
        else
            _expanded.Remove(folder.Path);
    }

    private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Ancestor<TreeViewItem>(e.OriginalSource)?.DataContext is TreeItemViewModel { Connection: { } entry })
        {
            e.Handled = true;
            OpenSession(entry);
        }
    }

    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Selected?.Connection is { } entry)
        {
            e.Handled = true;
            OpenSession(entry);
        }
    }

    /// <summary>The context menu acts on the selected row, so a right-click selects the row under it (or nothing).</summary>
    private void OnTreeRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Ancestor<TreeViewItem>(e.OriginalSource) is { } row)
        {
            row.IsSelected = true;
            row.Focus();
        }
        else
        {
            foreach (var item in All(TreeItems))
                item.IsSelected = false;
            _selectedKey = null;
        }
    }

    /// <summary>Also on Opened, which a menu opened from code (the self-test) raises instead of ContextMenuOpening.</summary>
    private void OnTreeMenuOpening(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        foreach (var entryItem in new[] { OpenItem, EditItem, DuplicateItem, DeleteItem })
            entryItem.Visibility = item?.IsConnection == true ? Visibility.Visible : Visibility.Collapsed;
        foreach (var folderItem in new[] { RenameFolderItem, DeleteFolderItem })
            folderItem.Visibility = item?.IsFolder == true ? Visibility.Visible : Visibility.Collapsed;
        MoveUpItem.IsEnabled = MoveDownItem.IsEnabled = item is not null;
        NewFolderItem.Header = SelectedFolder.Length == 0 ? "New folder…" : "New subfolder…";
    }

    private void NewConnection() => EditConnection(AppServices.Settings.Current.NewConnection(SelectedFolder), isNew: true);

    private void EditConnection(ConnectionEntry entry, bool isNew)
    {
        var vault = AppServices.Vault;
        var dialog = new ConnectionDialog(entry, isNew, !isNew && vault.IsUnlocked && vault.Get(entry.Id) is not null, AppServices.Connections.Groups());
        if (dialog.ShowDialog() != true)
            return;
        var saved = dialog.Entry;
        // An imported key goes into the vault's key list; without the vault it can't be kept.
        if (dialog.NewPrivateKey is { } key && VaultUi.EnsureUnlocked(offerCreate: true))
            saved.SshKeyId = vault.AddSshKey(dialog.NewPrivateKeyName ?? saved.DisplayName + " key", key);
        _selectedKey = saved.Id.ToString();
        AppServices.Connections.Upsert(saved);
        if (dialog.NewPassword is { } password)
            VaultUi.TrySave(saved.Id, password);
        else if (dialog.ClearPassword && VaultUi.EnsureUnlocked(offerCreate: false))
            vault.Delete(saved.Id);
        // Set on every RDP save too: an RDP connection keeps no key. Does nothing while the vault is locked.
        if (dialog.RemovePrivateKey)
            vault.DeletePrivateKey(saved.Id);
    }

    private void DeleteConnection(ConnectionEntry entry)
    {
        if (!Dialogs.Confirm("Delete connection", $"Delete \"{entry.DisplayName}\"? Its saved password and key are deleted too.", "Delete", dangerous: true))
            return;
        AppServices.Connections.Remove(entry.Id);
        // Removes the password and the connection's own key, which a locked vault would keep: ask to
        // unlock first. Declined, the connection is deleted all the same.
        if (AppServices.Vault.Exists)
            VaultUi.EnsureUnlocked(offerCreate: false);
        AppServices.Vault.Delete(entry.Id);
    }

    private void NewFolder()
    {
        var parent = SelectedFolder;
        var store = AppServices.Connections;
        if (Dialogs.PromptNewFolderName(parent, text => store.FolderExists(ConnectionStore.Combine(parent, text))) is not { } name)
            return;
        // Opened first, so the rebuild that adding sets off shows the new folder inside its parent.
        if (parent.Length > 0)
            _expanded.Add(parent);
        store.AddFolder(parent, name);
    }

    private void RenameFolder(TreeItemViewModel folder)
    {
        var parent = ConnectionStore.ParentOf(folder.Path);
        var name = Dialogs.PromptValidatedText("Rename folder", "", "Folder name", folder.Name, "Rename", text =>
            ConnectionStore.ValidateFolderName(text)
            ?? (!string.Equals(text.Trim(), folder.Name, StringComparison.OrdinalIgnoreCase) && AppServices.Connections.FolderExists(ConnectionStore.Combine(parent, text))
                ? $"There's already a folder called \"{text.Trim()}\" here." : null));
        if (name is null)
            return;
        // The folder keeps its place in the tree: open and selected under its new path.
        var path = ConnectionStore.Combine(parent, name);
        if (_expanded.Contains(folder.Path))
            _expanded.Add(path);
        _selectedKey = "/" + path;
        AppServices.Connections.RenameFolder(folder.Path, name);
    }

    private void DeleteFolder(TreeItemViewModel folder)
    {
        var parent = ConnectionStore.ParentOf(folder.Path);
        var empty = AppServices.Connections.IsFolderEmpty(folder.Path);
        if (Dialogs.Confirm("Delete folder",
                empty ? $"Delete the folder \"{folder.Name}\"?"
                      : $"\"{folder.Name}\" isn't empty. Delete it and move what it holds up to {(parent.Length == 0 ? "the top level" : parent)}?",
                empty ? "Delete" : "Move up and delete", dangerous: !empty))
            AppServices.Connections.DeleteFolder(folder.Path, moveContentsToParent: true);
    }

    /// <summary>Move up/down among the siblings; the moved row stays selected.</summary>
    private void MoveBy(TreeItemViewModel item, int step)
    {
        _selectedKey = KeyOf(item);
        if (item.Connection is { } entry)
            AppServices.Connections.MoveEntryBy(entry.Id, step);
        else
            AppServices.Connections.MoveFolderBy(item.Path, step);
    }

    internal void MoveByForTest(TreeItemViewModel item, int step) => MoveBy(item, step);

    internal void SortForTest(string folder) => AppServices.Connections.SortChildrenAlphabetically(folder);

    internal static DropPlan MakeDropPlanForTest(string folder, TreeItemViewModel target, bool after) => new(folder, target, after);

    internal void ApplyDropForTest(TreeItemViewModel dragged, DropPlan plan) => ApplyDrop(dragged, plan);

    /// <summary>Where a drop at the mouse lands: before or after a row, into a folder (its middle half), or at the top level.</summary>
    private static (DropPlan Plan, TreeItemViewModel? Row, string Mark) DropAt(DragEventArgs e)
    {
        if (Ancestor<TreeViewItem>(e.OriginalSource) is not { DataContext: TreeItemViewModel target } row)
            return (new DropPlan("", null, false), null, "");
        // The row's own line, not its children: the template's "Border" part.
        var header = row.Template?.FindName("Border", row) as FrameworkElement ?? row;
        var at = e.GetPosition(header).Y / Math.Max(1, header.ActualHeight);
        if (target.IsFolder && at is > 0.25 and < 0.75)
            return (new DropPlan(target.Path, null, false), target, "Into");
        var folder = target.IsFolder ? ConnectionStore.ParentOf(target.Path) : ConnectionEntry.NormalizeGroup(target.Path);
        return (new DropPlan(folder, target, at >= 0.5), target, at >= 0.5 ? "After" : "Before");
    }

    private void Mark(TreeItemViewModel? row, string mark)
    {
        if (_marked is not null)
            _marked.InsertMark = "";
        _marked = row;
        if (row is not null)
            row.InsertMark = mark;
    }

    private void OnTreeDragOver(object sender, DragEventArgs e)
    {
        var (plan, row, mark) = DropAt(e);
        // A folder can't go into itself or one of its own subfolders.
        var ok = e.Data.GetData(typeof(TreeItemViewModel)) is TreeItemViewModel dragged
                 && !(dragged.IsFolder && ConnectionStore.IsSameOrInside(plan.Folder, dragged.Path));
        Mark(ok ? row : null, mark);
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTreeDragLeave(object sender, DragEventArgs e) => Mark(null, "");

    private void OnTreeDrop(object sender, DragEventArgs e)
    {
        Mark(null, "");
        if (e.Data.GetData(typeof(TreeItemViewModel)) is not TreeItemViewModel dragged)
            return;
        // Shown here: an exception would not get out of the drag-and-drop loop.
        try
        {
            ApplyDrop(dragged, DropAt(e).Plan);
        }
        catch (InvalidOperationException ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>Moves the dragged row into the plan's folder, then next to the target when it is of the same kind.</summary>
    private void ApplyDrop(TreeItemViewModel dragged, DropPlan plan)
    {
        var store = AppServices.Connections;
        if (dragged.Connection is { } entry)
        {
            _selectedKey = KeyOf(dragged);
            store.MoveEntry(entry.Id, plan.Folder);
            if (plan.Target?.Connection is { } target)
                store.MoveEntryToIndex(entry.Id, DropIndex(store.ChildEntries(plan.Folder), e => e.Id == entry.Id, e => e.Id == target.Id, plan.After));
            return;
        }
        if (ConnectionStore.IsSameOrInside(plan.Folder, dragged.Path))
            return;
        var path = ConnectionStore.Combine(plan.Folder, dragged.Name);
        _selectedKey = "/" + path;
        if (!string.Equals(ConnectionStore.ParentOf(dragged.Path), plan.Folder, StringComparison.OrdinalIgnoreCase))
            store.MoveFolder(dragged.Path, plan.Folder);
        if (plan.Target is { IsFolder: true } sibling)
            store.MoveFolderToIndex(path, DropIndex(store.ChildFolders(plan.Folder), p => Same(p, path), p => Same(p, sibling.Path), plan.After));

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The index to move to: next to the target, one less when the moved item sits before it (it leaves a gap).</summary>
    private static int DropIndex<T>(IReadOnlyList<T> siblings, Predicate<T> isMoved, Predicate<T> isTarget, bool after)
    {
        var list = siblings.ToList();
        var index = list.FindIndex(isTarget) + (after ? 1 : 0);
        return list.FindIndex(isMoved) < index ? index - 1 : index;
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (Selected?.Connection is { } entry)
            OpenSession(entry);
    }

    private void OnNewConnectionClick(object sender, RoutedEventArgs e) => NewConnection();

    private void OnNewFolderClick(object sender, RoutedEventArgs e) => NewFolder();

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (Selected?.Connection is { } entry)
            EditConnection(entry, isNew: false);
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (Selected?.Connection is not { } entry)
            return;
        var copy = entry.Clone(newId: true);
        copy.Name = entry.DisplayName + " (copy)";
        EditConnection(copy, isNew: true);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (Selected?.Connection is { } entry)
            DeleteConnection(entry);
    }

    private void OnRenameFolderClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { IsFolder: true } folder)
            RenameFolder(folder);
    }

    private void OnDeleteFolderClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { IsFolder: true } folder)
            DeleteFolder(folder);
    }

    private void OnMoveUpClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item)
            MoveBy(item, -1);
    }

    private void OnMoveDownClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item)
            MoveBy(item, 1);
    }

    private void OnSortClick(object sender, RoutedEventArgs e) => AppServices.Connections.SortChildrenAlphabetically(SelectedFolder);

    private void OnImportClick(object sender, RoutedEventArgs e) => ConnectionTransferUi.Import(SelectedFolder);

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        if (Selected?.Connection is { } entry)
            ConnectionTransferUi.Export(entry.Group, entry);
        else
            ConnectionTransferUi.Export(SelectedFolder);
    }

    private void OnExportAllClick(object sender, RoutedEventArgs e) => ConnectionTransferUi.Export("");

    // MARK: More menu

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        MoreMenu.PlacementTarget = MoreButton;
        MoreMenu.IsOpen = true;
    }

    /// <summary>Unlock or Create while locked, Lock while unlocked; changing the password needs a vault.</summary>
    private void UpdateVaultMenu()
    {
        var vault = AppServices.Vault;
        UnlockVaultItem.Header = vault.Exists ? "Unlock…" : "Create vault…";
        UnlockVaultItem.Visibility = vault.IsUnlocked ? Visibility.Collapsed : Visibility.Visible;
        LockVaultItem.Visibility = vault.IsUnlocked ? Visibility.Visible : Visibility.Collapsed;
        ChangeMasterPasswordItem.Visibility = vault.Exists ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnUnlockVaultClick(object sender, RoutedEventArgs e) => VaultUi.EnsureUnlocked(offerCreate: true);

    private void OnLockVaultClick(object sender, RoutedEventArgs e) => AppServices.Vault.Lock();

    private void OnCredentialsClick(object sender, RoutedEventArgs e) => CredentialsUi.ShowManager();

    private void OnSshKeysClick(object sender, RoutedEventArgs e) => SshKeysUi.ShowManager();

    private void OnChangeMasterPasswordClick(object sender, RoutedEventArgs e) => VaultUi.ChangeMasterPassword();

    private void OnBackupVaultClick(object sender, RoutedEventArgs e) => VaultUi.BackupVault();

    private void OnRestoreVaultClick(object sender, RoutedEventArgs e) => VaultUi.RestoreVault();

    private void OnSettingsClick(object sender, RoutedEventArgs e) => OpenSettings();

    private void OnDismissErrorClick(object sender, RoutedEventArgs e) => ErrorStrip.Visibility = Visibility.Collapsed;

    // MARK: Window

    /// <summary>The shortcuts, wherever the focus is in the window. Run after the key has been handled, so a dialog opens on a quiet input queue.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        Action? run = (Keyboard.Modifiers, e.Key == Key.System ? e.SystemKey : e.Key) switch
        {
            (ModifierKeys.Control, Key.N) => NewConnection,
            (ModifierKeys.Control | ModifierKeys.Shift, Key.N) => NewFolder,
            (ModifierKeys.Control, Key.OemComma) => () => OpenSettings(),
            (ModifierKeys.Control, Key.F) => () => { SearchBox.Focus(); SearchBox.SelectAll(); },
            (ModifierKeys.None, Key.F11) => ToggleFullScreen,
            _ => null,
        };
        if (run is null)
            return;
        e.Handled = true;
        Dispatcher.BeginInvoke(run);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var connected = Views.Count(v => v.State == SessionState.Connected);
        if (!_forced && !Unattended && connected > 0 && AppServices.Settings.Current.ConfirmCloseActiveSessions
            && !Dialogs.Confirm("Close RubyRemote", connected == 1 ? "A session is still connected. Disconnect it and close?" : $"{connected} sessions are still connected. Disconnect them and close?", "Close"))
        {
            e.Cancel = true;
            return;
        }
        SaveOpenTabs();
        AppServices.Settings.Update(s => s.ExpandedFolders = [.. _expanded]);
    }

    /// <summary>Every view is disposed: the RDP ActiveX control and the WebView2 process don't go away by themselves.</summary>
    protected override void OnClosed(EventArgs e)
    {
        foreach (var view in Views)
            view.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Hooks the window procedure after WindowChrome's, so this one sees the messages first (Snap Layouts, below).</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(Handle).AddHook(WndProc);
    }

    /// <summary>
    /// Windows 11 shows Snap Layouts only over a window's own maximize button, so the custom one reports itself as that
    /// (HTMAXBUTTON). Windows then sends the mouse there as non-client messages: they drive its hover look and its click.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WmNcHitTest when OverMaximizeButton(lParam):
                handled = true;
                return HtMaxButton;
            case WmNcMouseMove:
                MaximizeButton.Tag = wParam == HtMaxButton ? "hover" : null;
                break;
            case WmNcMouseLeave:
                MaximizeButton.Tag = null;
                break;
            case WmNcLButtonDown when wParam == HtMaxButton:
                handled = true;
                break;
            case WmNcLButtonUp when wParam == HtMaxButton:
                handled = true;
                ToggleMaximize();
                break;
        }
        return 0;
    }

    private bool OverMaximizeButton(nint lParam)
    {
        if (!MaximizeButton.IsVisible)
            return false;
        var p = MaximizeButton.PointFromScreen(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
        return p.X >= 0 && p.Y >= 0 && p.X < MaximizeButton.ActualWidth && p.Y < MaximizeButton.ActualHeight;
    }

    private void ToggleMaximize()
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    /// <summary>
    /// A maximized WindowChrome window hangs over the screen's edges by its resize border; the frame's margin takes that
    /// back, measured on the screen the window is on.
    /// </summary>
    private void UpdateFrame()
    {
        MaximizeButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        var margin = new Thickness();
        if (WindowState == WindowState.Maximized && GetWindowRect(Handle, out var window))
        {
            var work = Screen.FromHandle(Handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            margin = new Thickness((work.Left - window.Left) / dpi.DpiScaleX, (work.Top - window.Top) / dpi.DpiScaleY,
                (window.Right - work.Right) / dpi.DpiScaleX, (window.Bottom - work.Bottom) / dpi.DpiScaleY);
        }
        WindowFrame.Margin = margin;
    }

    /// <summary>Full screen covers the monitor the window is on; leaving it restores the size and place, and maximized state, from before.</summary>
    private void ToggleFullScreen()
    {
        if (!IsFullScreen)
        {
            var screen = Screen.FromHandle(Handle).Bounds;
            _stateBeforeFullScreen = WindowState;
            WindowState = WindowState.Normal;
            _boundsBeforeFullScreen = new Rect(Left, Top, Width, Height);
            var dpi = VisualTreeHelper.GetDpi(this);
            (Left, Top, Width, Height) = (screen.Left / dpi.DpiScaleX, screen.Top / dpi.DpiScaleY, screen.Width / dpi.DpiScaleX, screen.Height / dpi.DpiScaleY);
        }
        else
        {
            (Left, Top, Width, Height) = (_boundsBeforeFullScreen.Left, _boundsBeforeFullScreen.Top, _boundsBeforeFullScreen.Width, _boundsBeforeFullScreen.Height);
            WindowState = _stateBeforeFullScreen;
        }
        IsFullScreen = !IsFullScreen;
        ResizeMode = IsFullScreen ? ResizeMode.NoResize : ResizeMode.CanResize;
        TitleBar.Visibility = IsFullScreen ? Visibility.Collapsed : Visibility.Visible;
        // Without the title bar, the top of the window is content, not a caption to drag.
        WindowChrome.GetWindowChrome(this).CaptionHeight = IsFullScreen ? 0 : TitleBar.Height;
        UpdateFrame();
    }

    internal void ToggleFullScreenForTest() => ToggleFullScreen();

    internal void MaximizeLikeUserForTest() => SystemCommands.MaximizeWindow(this);

    internal (double Top, double Height, Size Buttons) TitleBarForTest() =>
        (TitleBar.PointToScreen(new Point(0, 0)).Y, TitleBar.ActualHeight, new Size(MaximizeButton.ActualWidth, MaximizeButton.ActualHeight));

    /// <summary>The content's bounds and the area it should stay in (work area, or the whole monitor in full screen), in screen pixels.</summary>
    internal (Rect content, Rect screen)? ContentOnScreenForTest()
    {
        if (!WindowFrame.IsVisible)
            return null;
        var monitor = Screen.FromHandle(Handle);
        var area = IsFullScreen ? monitor.Bounds : monitor.WorkingArea;
        return (new Rect(WindowFrame.PointToScreen(new Point(0, 0)), WindowFrame.PointToScreen(new Point(WindowFrame.ActualWidth, WindowFrame.ActualHeight))),
                new Rect(area.Left, area.Top, area.Width, area.Height));
    }

    internal Point CaptionButtonCentreForTest(string which)
    {
        var button = which switch { "min" => MinimizeButton, "close" => CloseButton, _ => MaximizeButton };
        return button.PointToScreen(new Point(button.ActualWidth / 2, button.ActualHeight / 2));
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    private void OnMaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>The nearest element of type T at or above <paramref name="source"/>, through content elements too (a Run in a TextBlock).</summary>
    private static T? Ancestor<T>(object? source) where T : DependencyObject
    {
        for (var node = source as DependencyObject; node is not null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is T match)
                return match;
        }
        return null;
    }
}
