using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Sftp;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf.Views;

/// <summary>The SFTP pane: the remote file manager.</summary>
public partial class SftpPanel : UserControl, IDisposable
{
    /// <summary>
    /// These are characters of the icon fonts named in the Glyph and ToolButton styles; they draw
    /// as icons only in text that uses those fonts.
    /// </summary>
    private const string GlyphFolder = "\uE8B7";
    private const string GlyphSync = "\uE895";
    private const string GlyphError = "\uEA39";
    private const string GlyphOpen = "\uE838";
    private const string GlyphDownload = "\uE896";
    private const string GlyphRename = "\uE8AC";
    private const string GlyphDelete = "\uE74D";
    private const string GlyphCopy = "\uE8C8";
    private const string GlyphUpload = "\uE898";
    private const string GlyphNewFolder = "\uE8F4";
    private const string GlyphRefresh = "\uE72C";
    private const string GlyphLink = "\uE71B";
    private const string GlyphUnknown = "\uE9CE";
    private const string GlyphDocument = "\uE8A5";

    /// <summary>
    /// These are static, so every panel in the process shares the last folders chosen.
    /// </summary>
    private static string? s_lastDownloadFolder;
    private static string? s_lastUploadFolder;

    /// <summary>Builds the session's SFTP channel; supplied when a full (non-demo) session connects.</summary>
    private Func<SftpBrowser>? _factory;

    /// <summary>The live SFTP connection, or null if not connected.</summary>
    private SftpBrowser? _browser;

    /// <summary>The shown remote folder, or null before the first listing.</summary>
    private string? _currentPath;

    private RemoteSortColumn _sortColumn;
    private bool _sortDescending;

    /// <summary>Set by <see cref="SessionConnected"/>/<see cref="SessionClosed"/>; gates (re)connecting.</summary>
    private bool _sessionConnected;

    private bool _connecting;

    /// <summary>True when showing a fixed listing with no SFTP channel behind it.</summary>
    private bool _demo;

    private bool _disposed;

    /// <summary>Cancels the in-flight folder listing.</summary>
    private CancellationTokenSource? _listCts;

    /// <summary>Cancels the in-flight upload, download or delete.</summary>
    private CancellationTokenSource? _transferCts;

    /// <summary>The notice bar's callback, or null when it has a plain dismiss button.</summary>
    private Action? _noticeAction;

    /// <summary>The placeholder's callback, or null when it has none.</summary>
    private Action? _placeholderAction;

    /// <summary>Cancels the path box's in-flight folder scan.</summary>
    private CancellationTokenSource? _completionCts;

    /// <summary>
    /// This holds the full listing, hidden names included; Render filters it every time.
    /// </summary>
    private List<RemoteEntry> _entries = new();

    /// <summary>How long a folder's listing is kept for the path box's completion.</summary>
    private static readonly TimeSpan CompletionCacheTime = TimeSpan.FromSeconds(15);

    /// <summary>When each folder's subfolders were last listed, and their names.</summary>
    private readonly Dictionary<string, (DateTime at, IReadOnlyList<string> folders)> _folderCache = new(StringComparer.Ordinal);

    /// <summary>The narrowest the name column gets when the other columns are fitted.</summary>
    private const double MinNameWidth = 140;

    /// <summary>The part of the text box before the text being typed.</summary>
    private string _completionKeep = "";

    /// <summary>True while this panel changes the path box itself, not while the user types.</summary>
    private bool _settingCompletion;

    /// <summary>True while a test types a path without the box having keyboard focus.</summary>
    private bool _typingForTest;

    public SftpPanel()
    {
        InitializeComponent();
        ShowHiddenItem.IsChecked = AppServices.Settings.Current.SftpShowHidden;

        // The task is not awaited; ConnectAsync catches its own failures.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _ = ConnectAsync();
        };
        ShowPlaceholder(GlyphFolder, "Connect the SSH session to browse its files.");
        UpdateButtons();
    }

    /// <summary>Raised when the user closes the pane with its × button.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The session connected; any connection left over from an earlier one is replaced the next time the panel is shown.</summary>
    public void SessionConnected(Func<SftpBrowser> factory)
    {
        _factory = factory;
        _sessionConnected = true;
        if (IsVisible)
            _ = ConnectAsync();
        else
            ShowPlaceholder(GlyphFolder, "Ready.");
    }

    /// <summary>The session went away; drop the connection; the listing goes next time the panel is shown.</summary>
    public void SessionClosed()
    {
        _sessionConnected = false;
        _factory = null;
        // Running work is cancelled before the browser it uses is disposed.
        _transferCts?.Cancel();
        _listCts?.Cancel();
        DropBrowser();
        // A fixed listing has no channel behind it, so it stays shown.
        if (!_demo)
        {
            List.ItemsSource = null;
            ShowPlaceholder(GlyphFolder, "Not connected. The file manager reconnects together with the SSH session.");
        }
        UpdateButtons();
    }

    /// <summary>
    /// The field is cleared before Dispose, so a Disconnected report that arrives afterwards finds
    /// a different browser in the field and is ignored by OnBrowserDisconnected.
    /// </summary>
    private void DropBrowser()
    {
        SftpBrowser? browser = _browser;
        _browser = null;
        browser?.Dispose();
    }

    /// <summary>Connects to the session's SFTP subsystem and shows its home folder.</summary>
    private async Task ConnectAsync()
    {
        // Every path that may call this, whether becoming visible, SessionConnected or a retry
        // button, relies on this guard to do nothing while one connection attempt is running or a
        // channel already exists.
        if (_demo || _disposed || _connecting || _browser is not null || !_sessionConnected || _factory is null) return;
        _connecting = true;
        ShowPlaceholder(GlyphSync, "Connecting…");

        SftpBrowser? browser = null;
        try
        {
            browser = _factory();
            // A separate local is needed because browser is set to null once ownership passes to
            // the field, and the Disconnected handler must still compare against this instance.
            SftpBrowser created = browser;
            // Disconnected may be raised off the window's thread, so it is marshalled through the
            // Dispatcher before any control is touched.
            created.Disconnected += reason => Dispatcher.InvokeAsync(() => OnBrowserDisconnected(created, reason));
            await browser.ConnectAsync();

            // The pane may have been closed or the session dropped while connecting.
            if (!_sessionConnected || _disposed)
            {
                browser.Dispose();
                return;
            }
            _browser = browser;
            // Ownership now belongs to _browser; nulling the local keeps the catch below from
            // disposing the live connection.
            browser = null;
            // A reconnect returns to the folder that was last shown, not to the home folder.
            await NavigateAsync(_currentPath ?? _browser.HomeDirectory);
        }
        catch (Exception e)
        {
            browser?.Dispose();
            Log.Error("SFTP connect failed.", e);
            ShowPlaceholder(GlyphError, "The file manager could not connect. " + SftpBrowser.Describe(e) + "\nThe server may not offer SFTP.",
                "Try again", () => _ = ConnectAsync());
        }
        finally
        {
            // This runs even on the early return above, so a later attempt is not blocked.
            _connecting = false;
            UpdateButtons();
        }
    }

    /// <summary>The SFTP channel closed on its own; <paramref name="reason"/> says why.</summary>
    private void OnBrowserDisconnected(SftpBrowser browser, string reason)
    {
        // Events from a browser that has already been replaced or dropped are ignored.
        if (!ReferenceEquals(_browser, browser)) return;
        Log.Info("SFTP connection lost: " + reason);
        DropBrowser();
        UpdateButtons();
        if (_sessionConnected)
            ShowPlaceholder(GlyphError, "The file connection was lost.", "Reconnect", () => _ = ConnectAsync());
    }

    /// <summary>Shows <paramref name="path"/> (relative paths resolve against the current folder, or the home folder before the first listing); selects <paramref name="select"/> afterwards.</summary>
    private async Task NavigateAsync(string path, string? select = null)
    {
        SftpBrowser? browser = _browser;
        if (browser is null) return;
        var target = RemotePath.Normalize(path, _currentPath ?? browser.HomeDirectory);
        _listCts?.Cancel();
        var cts = new CancellationTokenSource();
        _listCts = cts;
        Cursor = Cursors.AppStarting;
        try
        {
            IReadOnlyList<RemoteEntry> listing = await browser.ListAsync(target, cts.Token);
            // A newer navigation has replaced _listCts, so this result is stale and is dropped
            // without touching the view.
            if (!ReferenceEquals(_listCts, cts)) return;  // a later navigation won
            _currentPath = target;
            _entries = listing.ToList();
            _folderCache[target] = (DateTime.UtcNow, _entries.Where(x => x.IsDirectoryLike).Select(x => x.Name).ToList());
            PathBox.Text = target;
            HideNotice();
            Render(select is null ? null : new[] { select });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            if (!ReferenceEquals(_listCts, cts)) return;
            // Double-clicking a file (or pressing Enter on one) navigates to it; open it instead of
            // treating it as a missing folder.
            var isFile = false;
            // The select-is-null test stops a loop: the retry below always passes a name, so a
            // failure there is reported rather than probed again. The root is never taken for a
            // file.
            try { isFile = select is null && target != "/" && await browser.ExistsAsync(target) && !await browser.IsDirectoryAsync(target); }
            catch (Exception) { /* not a file either; fall through to the error */ }
            if (isFile)
            {
                // The path named a file, so this shows its parent folder and selects the file
                // there.
                await NavigateAsync(RemotePath.Parent(target), RemotePath.NameOf(target));
                return;
            }
            ShowNotice("Could not open " + target + ": " + SftpBrowser.Describe(e));
            // Step back to where we were, or to the top if there is nowhere to step back to.
            PathBox.Text = _currentPath ?? "";
            // Only the very first listing falls back, to the root; the target-not-root test keeps
            // a failing root from retrying itself.
            if (_currentPath is null && target != "/") await NavigateAsync("/");
        }
        finally
        {
            // Only the latest navigation resets the cursor, so a stale one finishing early does
            // not clear the busy cursor of the one still running.
            if (ReferenceEquals(_listCts, cts))
            {
                Cursor = null;
                UpdateButtons();
            }
        }
    }

    /// <summary>Lists the shown folder again, keeping the current selection.</summary>
    private Task RefreshAsync()
    {
        // The names are captured now, because navigating replaces the list's items.
        var names = SelectedEntries().Select(e => e.Name).ToList();
        return _currentPath is null ? Task.CompletedTask : NavigateKeepingSelection(_currentPath, names);
    }

    private async Task NavigateKeepingSelection(string path, IReadOnlyList<string> names)
    {
        await NavigateAsync(path);
        // Selection is by name, since each render builds new Item objects.
        if (names.Count > 0) SelectNames(names);
    }

    /// <summary>Re-sorts and re-filters the loaded listing; called on its own when only the sort or the hidden-files setting changed.</summary>
    private void Render(IReadOnlyList<string>? select)
    {
        var showHidden = AppServices.Settings.Current.SftpShowHidden;
        // A name starting with a dot counts as hidden. The entries are filtered before they are
        // sorted.
        List<Item> items = _entries
            .Where(e => showHidden || !e.Name.StartsWith('.'))
            .OrderBy(e => e, new RemoteEntryComparer(_sortColumn, _sortDescending))
            .Select(e => new Item(e)).ToList();
        List.ItemsSource = items;

        if (items.Count == 0)
        {
            // No item is shown here, so this is the number of entries in the folder, all of them
            // hidden.
            var hidden = _entries.Count - items.Count;
            ShowPlaceholder(GlyphFolder, hidden > 0
                ? $"Only hidden items here ({hidden}). Turn on \"Show hidden files\" in the … menu."
                : "This folder is empty.");
        }
        else
            Placeholder.Visibility = Visibility.Collapsed;

        if (select is not null) SelectNames(select);
    }

    private void SelectNames(IReadOnlyList<string> names)
    {
        if (List.ItemsSource is not List<Item> items) return;
        List.SelectedItems.Clear();
        foreach (Item item in items.Where(i => names.Contains(i.Name, StringComparer.Ordinal)))
            List.SelectedItems.Add(item);
        // The list scrolls to the first selected item.
        if (List.SelectedItem is { } first) List.ScrollIntoView(first);
    }

    private List<RemoteEntry> SelectedEntries() => List.SelectedItems.OfType<Item>().Select(i => i.Entry).ToList();

    // ------------------------------------------------------------------
    //  Navigation buttons and the path box
    // ------------------------------------------------------------------

    /// <summary>True while an SFTP channel is open (and this is not the demo).</summary>
    private bool Connected => _browser is not null && !_demo;

    /// <summary>Keeps the buttons' enabled state in step with the navigation.</summary>
    private void UpdateButtons()
    {
        var connected = Connected;
        UpButton.IsEnabled = connected && _currentPath is not null && _currentPath != "/";
        HomeButton.IsEnabled = connected;
        RefreshButton.IsEnabled = connected;
        NewFolderButton.IsEnabled = connected;
        UploadButton.IsEnabled = connected;
        UploadFolderItem.IsEnabled = connected;
        // The path box stays usable for a fixed listing, which has no channel.
        PathBox.IsEnabled = connected || _demo;
    }

    private void OnUpClick(object sender, RoutedEventArgs e) => GoUp();

    private void GoUp()
    {
        if (!Connected) return;
        var path = _currentPath;
        if (path is null || path == "/") return;
        _ = NavigateAsync(RemotePath.Parent(path), RemotePath.NameOf(path));
    }

    private void OnHomeClick(object sender, RoutedEventArgs e)
    {
        if (_browser is { } browser) _ = NavigateAsync(browser.HomeDirectory);
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    private void OnNewFolderClick(object sender, RoutedEventArgs e) => _ = NewFolderAsync();

    private void OnUploadClick(object sender, RoutedEventArgs e) => UploadFilesPicked(_currentPath);

    private void OnUploadFolderClick(object sender, RoutedEventArgs e) => UploadFolderPicked(_currentPath);

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // A button's ContextMenu opens only on a right click by default, so a left click opens it
        // here, with placement set by hand.
        MoreMenu.PlacementTarget = MoreButton;
        MoreMenu.Placement = PlacementMode.Bottom;
        MoreMenu.IsOpen = true;
    }

    private void OnShowHiddenClick(object sender, RoutedEventArgs e)
    {
        // By the time Click is raised, IsCheckable has already toggled IsChecked, so this is the
        // new state.
        var showHidden = ShowHiddenItem.IsChecked;
        AppServices.Settings.Update(s => s.SftpShowHidden = showHidden);
        // Only the loaded listing is filtered again; the server is not asked.
        Render(SelectedEntries().Select(x => x.Name).ToList());
    }

    private void OnCopyCurrentPathClick(object sender, RoutedEventArgs e)
    {
        if (_currentPath is { } path) CopyText(path);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Selects the whole path so it can be replaced by typing a new one.</summary>
    private void OnPathBoxFocus(object sender, KeyboardFocusChangedEventArgs e) => PathBox.SelectAll();

    /// <summary>True while the path box is being typed into.</summary>
    private bool Typing => PathBox.IsKeyboardFocused || _typingForTest;

    private void OnPathTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text set by the panel itself, as NavigateAsync does, must not open suggestions, so only
        // typing into the focused box counts.
        if (!Typing || (!Connected && !_demo))
        {
            CloseCompletion();
            return;
        }
        _ = SuggestAsync(PathBox.Text);
    }

    /// <summary>Suggests the files and folders matching the typed path.</summary>
    private async Task SuggestAsync(string text)
    {
        _completionCts?.Cancel();
        var cts = new CancellationTokenSource();
        _completionCts = cts;
        try
        {
            // A pause while typing, so a folder is not listed for every letter.
            await Task.Delay(_settingCompletion ? 0 : 150, cts.Token);

            var home = _browser?.HomeDirectory ?? _currentPath ?? "/";
            var (folder, prefix, keep) = PathCompletion.Split(text.TrimStart(), _currentPath ?? home, home);
            IReadOnlyList<string> folders = await FoldersInAsync(folder, cts.Token);
            // Focus may have left the box while the folder was being listed.
            if (cts.IsCancellationRequested || !Typing) return;

            var shown = PathCompletion.Match(folders, prefix, AppServices.Settings.Current.SftpShowHidden, 50);
            // A single suggestion equal to what is typed adds nothing, so no list is shown.
            if (shown.Count == 0 || (shown.Count == 1 && shown[0] == prefix))
            {
                CloseCompletion();
                return;
            }
            _completionKeep = keep;
            CompletionList.ItemsSource = shown;
            // Nothing is preselected, so Enter without an arrow key goes to the typed text.
            CompletionList.SelectedIndex = -1;
            CompletionPopup.IsOpen = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Log.Info("SFTP path completion: " + e.GetType().Name);
            CloseCompletion();
        }
    }

    /// <summary>The names of the subfolders in <paramref name="folder"/>, from a listing not more than a few seconds old.</summary>
    private async Task<IReadOnlyList<string>> FoldersInAsync(string folder, CancellationToken token)
    {
        // A listing is reused for 15 seconds, keyed by the exact folder string. One listed at 0 s
        // serves a query at 14 s; a query at 15 s lists the folder again.
        if (_folderCache.TryGetValue(folder, out var cached) && DateTime.UtcNow - cached.at < CompletionCacheTime)
            return cached.folders;

        IReadOnlyList<string> folders;
        // With no channel, only the shown folder's subfolders are known; any other folder yields,
        // and caches, an empty list.
        if (_demo || _browser is null)
            folders = folder == _currentPath
                ? _entries.Where(x => x.IsDirectoryLike).Select(x => x.Name).ToList()
                : new List<string>();
        else
            folders = (await _browser.ListAsync(folder, token)).Where(x => x.IsDirectoryLike).Select(x => x.Name).ToList();

        _folderCache[folder] = (DateTime.UtcNow, folders);
        return folders;
    }

    /// <summary>Putting the suggestion in, with a slash at the end so the next one can follow.</summary>
    private void AcceptCompletion(string name)
    {
        _settingCompletion = true;
        try
        {
            CompletionPopup.IsOpen = false;
            // The trailing slash makes the next scan list inside the chosen folder.
            PathBox.Text = _completionKeep + name + "/";
            PathBox.CaretIndex = PathBox.Text.Length;
        }
        finally { _settingCompletion = false; }
    }

    /// <summary>Up and Down move through the suggestions; Right and Tab take one; Escape and Enter leave them.</summary>
    /// <remarks>
    /// Previewed, so these are seen before the box's own handling. Arrows only switch over to the
    /// suggestions once one has been made the current one, so the caret can still move within the
    /// text until then.
    /// </remarks>
    private void OnPathPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With no suggestions shown, every key keeps its ordinary handling.
        if (!CompletionPopup.IsOpen || CompletionList.Items.Count == 0) return;

        switch (e.Key)
        {
            case Key.Down:
            case Key.Up:
                e.Handled = true;
                var count = CompletionList.Items.Count;
                var index = CompletionList.SelectedIndex;
                // The selection wraps around. With 3 items, Down goes from -1 to 0 and from 2 to
                // 0, and Up goes from 0 or -1 to 2.
                index = e.Key == Key.Down ? (index + 1) % count : (index <= 0 ? count - 1 : index - 1);
                CompletionList.SelectedIndex = index;
                CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                break;

            // Right takes a suggestion only with the caret at the end and nothing selected, so it
            // still moves the caret everywhere else.
            case Key.Right when PathBox.CaretIndex == PathBox.Text.Length && PathBox.SelectionLength == 0:
            case Key.Tab:
                e.Handled = true;
                // Right and Tab take the suggestion that is already chosen, if there is one, so
                // choosing it with an arrow and pressing Right agree.
                AcceptCompletion((CompletionList.SelectedItem as string) ?? (string)CompletionList.Items[0]!);
                break;

            case Key.Escape:
                e.Handled = true;
                CloseCompletion();
                break;

            case Key.Enter:
                // Enter with a suggestion chosen puts that folder in first; either way the box's own
                // handling then goes to the folder that is typed.
                if (CompletionList.SelectedItem is not string selected)
                {
                    CloseCompletion();
                    break;
                }
                AcceptCompletion(selected);
                CloseCompletion();
                break;
        }
    }

    /// <summary>Takes the suggestion that was clicked.</summary>
    private void OnCompletionClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Clicks that do not land on an item, such as on the scroll bar, are ignored.
        if (ItemsControl.ContainerFromElement(CompletionList, source) is not ListBoxItem { Content: string folder }) return;
        e.Handled = true;
        AcceptCompletion(folder);
        // The suggestion items cannot take focus, so focus returns to the box, which Typing needs.
        PathBox.Focus();
    }

    /// <summary>Moving away keeps the typed text but stops suggesting.</summary>
    private void OnPathBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e) => CloseCompletion();

    /// <summary>Drives the path box and its suggestions the way typing does; for the test project only.</summary>
    internal async Task<IReadOnlyList<string>> TypePathForTest(string text)
    {
        _typingForTest = true;
        PathBox.Focus();
        // Setting the same text twice does not raise TextChanged the second time.
        PathBox.Text = "";
        PathBox.Text = text;
        PathBox.CaretIndex = text.Length;
        // 500 ms is past the 150 ms typing pause.
        await Task.Delay(500);  // past the listing's debounce
        return CompletionPopup.IsOpen ? CompletionList.Items.OfType<string>().ToList() : new List<string>();
    }

    /// <summary>Gives the path box the key it would get from the keyboard; for the test project only.</summary>
    internal void PressPathKeyForTest(Key key)
    {
        // Escape also ends the test's typing state.
        if (key == Key.Escape) _typingForTest = false;
        PresentationSource? source = PresentationSource.FromVisual(PathBox);
        if (source is null) return;

        // The preview goes first and the ordinary KeyDown only if it is unhandled, as with real
        // keys.
        var preview = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        PathBox.RaiseEvent(preview);
        if (!preview.Handled)
            PathBox.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key) { RoutedEvent = Keyboard.KeyDownEvent });
    }

    /// <summary>The path box's text, for the test project.</summary>
    internal string PathTextForTest => PathBox.Text;

    /// <summary>The suggestions box, once it is shown; for the test project.</summary>
    internal FrameworkElement? CompletionPopupChildForTest => CompletionPopup.IsOpen ? CompletionPopup.Child as FrameworkElement : null;

    private void CloseCompletion()
    {
        // Any pending scan is cancelled so it cannot reopen the list.
        _completionCts?.Cancel();
        CompletionPopup.IsOpen = false;
    }

    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (Connected && !string.IsNullOrWhiteSpace(PathBox.Text))
            {
                // Let the user write ~ for the home folder; cd accepts it, but it is not a path.
                var typed = PathBox.Text.Trim();
                // Only "~" and "~/…" are expanded. For example, with home /home/me, "~/src"
                // becomes "/home/me/src"; any other text is passed on as typed.
                if (typed == "~" || typed.StartsWith("~/", StringComparison.Ordinal))
                    typed = _browser!.HomeDirectory + typed[1..];
                _ = NavigateAsync(typed);
                // Moving focus to the list also closes the suggestions through OnPathBoxLostFocus.
                List.Focus();
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Put the shown path back and leave the box.
            e.Handled = true;
            PathBox.Text = _currentPath ?? "";
            List.Focus();
        }
    }

    // ------------------------------------------------------------------
    //  Column sorting and fitting
    // ------------------------------------------------------------------

    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        // The header's Tag must spell a RemoteSortColumn member; the Permissions header has no
        // Tag, so it does not sort.
        if (sender is GridViewColumnHeader { Tag: string tag }
            && Enum.TryParse(tag, out RemoteSortColumn column)) {
            // Clicking the sorted column again flips the order; a new column starts ascending.
            _sortDescending = column == _sortColumn && !_sortDescending;
            _sortColumn = column;
            Render(SelectedEntries().Select(x => x.Name).ToList());
        }
    }

    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        FitColumns(List.ActualWidth);
    }

    /// <summary>Drops the columns that do not fit next to a readable name, least-wanted first; what they show is always available in the row's tooltip.</summary>
    private void FitColumns(double width)
    {
        var usable = width - 36;  // the scroll bar's width
        // With widths 140, 80, 130 and 90, Modified needs 350 usable and Permissions 440. A list
        // 400 wide leaves 364, which keeps Modified, drops Permissions and gives the name 154.
        var showModified = usable >= MinNameWidth + SizeColumn.Width + ModifiedColumn.Width;
        var showPermissions = showModified
            && usable >= MinNameWidth + SizeColumn.Width + ModifiedColumn.Width + PermissionsColumn.Width;

        // Modified is placed before Permissions, so inserting Permissions at index 3 lands after
        // it; Min keeps the index within the current column count.
        SetColumn(ModifiedColumn, showModified, 2);
        SetColumn(PermissionsColumn, showPermissions, 3);

        var fixedWidth = SizeColumn.Width + (showModified ? ModifiedColumn.Width : 0) + (showPermissions ? PermissionsColumn.Width : 0);
        // The name column never goes below MinNameWidth, even when that overflows the list.
        NameColumn.Width = Math.Max(MinNameWidth, usable - fixedWidth);
    }

    private void SetColumn(GridViewColumn column, bool show, int index)
    {
        var present = Columns.Columns.Contains(column);
        if (show && !present) Columns.Columns.Insert(Math.Min(index, Columns.Columns.Count), column);
        else if (!show && present) Columns.Columns.Remove(column);
    }

    // ------------------------------------------------------------------
    //  Opening (double-click and Enter)
    // ------------------------------------------------------------------

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on the header or on empty space do nothing.
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is not ListViewItem { DataContext: Item item }) return;
        e.Handled = true;
        Open(item.Entry);
    }

    /// <summary>Enters a folder; offers to download a file.</summary>
    private void Open(RemoteEntry entry)
    {
        if (!Connected) return;
        if (entry.IsDirectoryLike)
            _ = NavigateAsync(entry.FullPath);
        else
            DownloadPicked(new[] { entry });
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        List<RemoteEntry> selected = SelectedEntries();
        switch (e.Key)
        {
            case Key.Enter when selected.Count > 0:
                // One item is opened; several are downloaded.
                if (selected.Count == 1) Open(selected[0]);
                else if (selected.Count > 1) DownloadPicked(selected);
                break;
            case Key.Back:
                GoUp();
                break;
            case Key.Delete when selected.Count > 0:
                _ = DeleteAsync(selected);
                break;
            case Key.F2 when selected.Count == 1:
                _ = RenameAsync(selected[0]);
                break;
            case Key.F5:
                _ = RefreshAsync();
                break;
            case Key.C when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && selected.Count > 0:
                CopyText(string.Join(Environment.NewLine, selected.Select(s => s.FullPath)));
                break;
            // Keys not listed return here, so they are not marked handled.
            default:
                return;
        }
        e.Handled = true;
    }

    // ------------------------------------------------------------------
    //  The list's menu
    // ------------------------------------------------------------------

    private void OnListContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (!Connected && !_demo)
        {
            e.Handled = true;
            return;
        }

        // Right-clicking empty space clears the selection, so the menu is about the folder.
        // Right-clicking an item keeps the selection, whatever it was.
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is not ListViewItem)
            List.SelectedItems.Clear();
        BuildItemMenu();
    }

    /// <summary>Fills the list's menu for what it is right-clicked on, nothing, a file or a folder.</summary>
    private void BuildItemMenu()
    {
        ItemMenu.Items.Clear();
        List<RemoteEntry> selected = SelectedEntries();

        if (selected.Count > 0)
        {
            if (selected.Count == 1 && selected[0].IsDirectoryLike)
                ItemMenu.Items.Add(MenuItem("Open", GlyphOpen, "Enter", () => Open(selected[0])));
            ItemMenu.Items.Add(MenuItem(selected.Count == 1 ? "Download…" : $"Download {selected.Count} items…",
                GlyphDownload, null, () => DownloadPicked(selected)));
            ItemMenu.Items.Add(new Separator());
            // Rename is always listed but disabled for several items.
            MenuItem rename = MenuItem("Rename", GlyphRename, "F2", () => _ = RenameAsync(selected[0]));
            rename.IsEnabled = selected.Count == 1;
            ItemMenu.Items.Add(rename);
            ItemMenu.Items.Add(MenuItem("Delete", GlyphDelete, "Del", () => _ = DeleteAsync(selected)));
            ItemMenu.Items.Add(MenuItem("Copy path", GlyphCopy, "Ctrl+Shift+C",
                () => CopyText(string.Join(Environment.NewLine, selected.Select(s => s.FullPath)))));
            ItemMenu.Items.Add(new Separator());
            // One selected folder becomes the upload target; anything else uploads into the shown
            // folder.
            var uploadTarget = selected.Count == 1 && selected[0].IsDirectoryLike ? selected[0].FullPath : _currentPath;
            ItemMenu.Items.Add(MenuItem(uploadTarget == _currentPath ? "Upload here…" : "Upload into " + selected[0].Name + "…",
                GlyphUpload, null, () => UploadFilesPicked(uploadTarget)));
            ItemMenu.Items.Add(MenuItem("New folder", GlyphNewFolder, null, () => _ = NewFolderAsync()));
        }
        else
        {
            ItemMenu.Items.Add(MenuItem("Upload files…", GlyphUpload, null, () => UploadFilesPicked(_currentPath)));
            ItemMenu.Items.Add(MenuItem("Upload folder…", GlyphUpload, null, () => UploadFolderPicked(_currentPath)));
            ItemMenu.Items.Add(MenuItem("New folder", GlyphNewFolder, null, () => _ = NewFolderAsync()));
            ItemMenu.Items.Add(new Separator());
            ItemMenu.Items.Add(MenuItem("Copy folder path", GlyphCopy, null, () => CopyText(_currentPath ?? "")));
        }
        ItemMenu.Items.Add(MenuItem("Refresh", GlyphRefresh, "F5", () => _ = RefreshAsync()));
    }

    private static MenuItem MenuItem(string header, string glyph, string? gesture, Action onClick)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        // Without a MenuIcon style the item has no icon.
        if (Application.Current.TryFindResource("MenuIcon") is Style style)
            item.Icon = new TextBlock { Text = glyph, Style = style };
        item.Click += (_, _) => onClick();
        return item;
    }

    private void CopyText(string text)
    {
        try
        {
            // The clipboard can be held by another program, and then SetText throws.
            Clipboard.SetText(text);
        }
        catch (Exception e)
        {
            ShowNotice("Could not copy: " + e.Message);
        }
    }

    /// <summary>Creates a folder named by the user, under the shown folder; it is selected once made.</summary>
    private async Task NewFolderAsync()
    {
        if (_browser is not { } browser || _currentPath is not { } folder) return;
        // This is a snapshot of the loaded listing, hidden names included; the server is not asked
        // again.
        var existing = _entries.Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
        var name = Dialogs.PromptValidatedText("New folder", "In " + folder, "Name", "New folder", "Create",
            n =>
            {
                var error = RemotePath.ValidateName(n.Trim());
                if (error is null && existing.Contains(n.Trim()))
                    error = "Something with that name already exists here.";
                return error;
            });
        if (name is null) return;
        try
        {
            await browser.CreateDirectoryAsync(folder, name);
            await NavigateAsync(folder, name);
        }
        catch (Exception e)
        {
            ShowNotice("Could not create the folder: " + SftpBrowser.Describe(e));
        }
    }

    /// <summary>Renames <paramref name="entry"/> to a name the user has typed.</summary>
    private async Task RenameAsync(RemoteEntry entry)
    {
        if (_browser is not { } browser || _currentPath is not { } folder) return;
        // The entry's own name is excluded so keeping it passes validation; an unchanged name then
        // returns below without a server call.
        var existing = _entries.Where(e => e.Name != entry.Name).Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
        var name = Dialogs.PromptValidatedText("Rename", "", "New name", entry.Name, "Rename",
            n =>
            {
                var error = RemotePath.ValidateName(n.Trim());
                if (error is null && existing.Contains(n.Trim()))
                    error = "Something with that name already exists here.";
                return error;
            });
        if (name is null || name == entry.Name) return;
        try
        {
            await browser.RenameAsync(entry, name);
            await NavigateAsync(folder, name);
        }
        catch (Exception e)
        {
            ShowNotice("Could not rename: " + SftpBrowser.Describe(e));
        }
    }

    /// <summary>Asks once, then deletes the entries; a folder includes everything in it.</summary>
    private async Task DeleteAsync(IReadOnlyList<RemoteEntry> entries)
    {
        SftpBrowser? browser = _browser;
        if (browser is null || entries.Count == 0) return;
        // Only real directories count for the warning; symlinks are not included.
        var folders = entries.Count(e => e.Kind == RemoteEntryKind.Directory);
        var what = entries.Count == 1 ? "\"" + entries[0].Name + "\"" : $"these {entries.Count} items";
        var body = "Delete " + what + " from the server?" + (folders > 0 ? "\n\nFolders are deleted with everything in them." : "") +
                   "\n\nThis can't be undone.";
        if (!Dialogs.Confirm("Delete", body, "Delete", "Cancel", true)) return;
        await RunTransferAsync("Deleting…",
            (progress, token) => browser.DeleteAsync(entries, progress, token),
            r => r.ItemsDone == 1 ? "Deleted 1 item." : $"Deleted {r.ItemsDone} items.");
    }

    // ------------------------------------------------------------------
    //  Uploading and downloading
    // ------------------------------------------------------------------

    /// <summary>Picks files to upload into <paramref name="remoteFolder"/>.</summary>
    private void UploadFilesPicked(string? remoteFolder)
    {
        // Before the first listing there is no folder to upload into.
        if (!Connected || remoteFolder is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Upload to " + remoteFolder,
            Multiselect = true,
            InitialDirectory = s_lastUploadFolder ?? "",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || dialog.FileNames.Length == 0) return;
        // This remembers the folder holding the first picked file.
        s_lastUploadFolder = Path.GetDirectoryName(dialog.FileNames[0]);
        _ = UploadAsync(dialog.FileNames, remoteFolder);
    }

    /// <summary>Picks folders to upload, each keeping its own name, under <paramref name="remoteFolder"/>.</summary>
    private void UploadFolderPicked(string? remoteFolder)
    {
        if (!Connected || remoteFolder is null) return;
        var dialog = new OpenFolderDialog
        {
            Title = "Upload folders to " + remoteFolder,
            Multiselect = true,
            InitialDirectory = s_lastUploadFolder ?? "",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || dialog.FolderNames.Length == 0) return;
        // This remembers the parent of the first picked folder.
        s_lastUploadFolder = Path.GetDirectoryName(dialog.FolderNames[0]);
        _ = UploadAsync(dialog.FolderNames, remoteFolder);
    }

    private async Task UploadAsync(IReadOnlyList<string> localPaths, string remoteFolder)
    {
        SftpBrowser? browser = _browser;
        if (browser is null) return;
        // Path.GetFileName returns an empty name for a path ending in a separator, such as a drive
        // root; those are left out of the names to select.
        var names = localPaths.Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToList();
        await RunTransferAsync("Uploading…",
            (progress, token) => browser.UploadAsync(localPaths, remoteFolder,
                name => Dispatcher.Invoke(() => Dialogs.ChooseConflict(name, "on the server")), progress, token),
            r => Summary("Uploaded", r),
            selectAfter: remoteFolder == _currentPath ? names : null);
    }

    /// <summary>Picks the folder to download <paramref name="entries"/> into.</summary>
    private void DownloadPicked(IReadOnlyList<RemoteEntry> entries)
    {
        if (!Connected || entries.Count == 0) return;
        var dialog = new OpenFolderDialog
        {
            Title = entries.Count == 1 ? "Download \"" + entries[0].Name + "\" to…" : $"Download {entries.Count} items to…",
            InitialDirectory = s_lastDownloadFolder ?? DownloadsFolder(),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || string.IsNullOrEmpty(dialog.FolderName)) return;
        s_lastDownloadFolder = dialog.FolderName;
        _ = DownloadAsync(entries, dialog.FolderName);
    }

    private async Task DownloadAsync(IReadOnlyList<RemoteEntry> entries, string localFolder)
    {
        SftpBrowser? browser = _browser;
        if (browser is null) return;
        // Only a single plain file gets a full local path, so Explorer can select it; if
        // ToLocalName gives null, the folder is opened instead.
        var single = entries.Count == 1 && !entries[0].IsDirectoryLike &&
                     RemotePath.ToLocalName(entries[0].Name) is { } name
            ? Path.Combine(localFolder, name) : null;
        await RunTransferAsync("Downloading…",
            (progress, token) => browser.DownloadAsync(entries, localFolder,
                n => Dispatcher.Invoke(() => Dialogs.ChooseConflict(n, "in " + localFolder)), progress, token),
            r => Summary("Downloaded", r) + " Saved in " + localFolder + ".",
            actionText: "Open folder",
            openFolder: () => OpenInExplorer(localFolder, single));
    }

    private static string Summary(string verb, TransferResult r)
    {
        var result = r.ItemsDone == 1
            ? verb + " 1 file (" + FileSize.Format(r.Bytes) + ")."
            : $"{verb} {r.ItemsDone} files ({FileSize.Format(r.Bytes)}).";
        // The skipped count is added only when it is above zero.
        return r.ItemsSkipped > 0 ? result + $" Skipped {r.ItemsSkipped}." : result;
    }

    private static string DownloadsFolder()
    {
        // The Downloads folder under the user's profile is used when it exists, otherwise
        // Documents.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private static void OpenInExplorer(string folder, string? select)
    {
        try
        {
            // If the file was not written, for example because it was skipped or the transfer was
            // stopped, Explorer opens the folder rather than selecting it. Both forms are quoted
            // to allow spaces.
            var args = select is not null && File.Exists(select)
                ? "/select,\"" + select + "\""
                : "\"" + folder + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error("Could not open Explorer.", e);
        }
    }

    /// <summary>Runs an upload/download/delete with a cancellable progress strip, then reports the result.</summary>
    private async Task RunTransferAsync(string title, Func<IProgress<TransferProgress>, CancellationToken, Task<TransferResult>> work,
        Func<TransferResult, string> summary, string? actionText = null, Action? openFolder = null, IReadOnlyList<string>? selectAfter = null)
    {
        // Only one transfer runs at a time; a second request is refused with a notice, not queued.
        if (_transferCts is not null) { ShowNotice("Another transfer is running. Wait for it to finish, or cancel it first."); return; }
        var cts = new CancellationTokenSource();
        _transferCts = cts;
        HideNotice();
        ProgressText.Text = title;
        ProgressBar.IsIndeterminate = true;
        ProgressStrip.Visibility = Visibility.Visible;
        CancelTransferButton.IsEnabled = true;

        // Progress arrives on the worker's thread far faster than the window needs to know; a
        // fast local copy of many small files reports thousands of times a second, and each one
        // would otherwise queue a paint.
        var progress = new ThrottledProgress(Dispatcher, ShowProgress);
        var folder = _currentPath;
        try
        {
            // The work runs on the thread pool; the await resumes on the window's thread, so the
            // finally block and the notices may touch controls.
            TransferResult result = await Task.Run(() => work(progress, cts.Token));
            ShowNotice(summary(result), actionText, openFolder);
        }
        catch (OperationCanceledException)
        {
            ShowNotice("Stopped. Files that were already done are kept; a file that was half done was removed.");
        }
        catch (Exception e)
        {
            Log.Error("SFTP operation failed.", e);
            ShowNotice(SftpBrowser.Describe(e));
        }
        finally
        {
            // Stopping comes before the strip is hidden, so reports still queued on the Dispatcher
            // do not write into it.
            progress.Stop();
            // Cleared before the relist below, so a new transfer may start while the folder is
            // being listed again.
            _transferCts = null;
            cts.Dispose();
            ProgressStrip.Visibility = Visibility.Collapsed;
        }

        // Only if the listing is still the folder it started in; otherwise the selection belongs to another.
        if (Connected && folder is not null && folder == _currentPath)
            await NavigateKeepingSelection(folder, selectAfter ?? SelectedEntries().Select(e => e.Name).ToList());
    }

    private void ShowProgress(TransferProgress p)
    {
        if (ProgressStrip.Visibility != Visibility.Visible) return;
        // This shows the number of the item being worked on, capped at the total. For example, 2
        // done of 5 gives "(3 of 5)", and 5 done of 5 gives "(5 of 5)".
        var what = p.ItemsTotal > 0 ? $" ({Math.Min(p.ItemsDone + 1, p.ItemsTotal)} of {p.ItemsTotal})" : "";
        var size = p.BytesTotal > 0 ? " · " + FileSize.Format(p.BytesDone) + " of " + FileSize.Format(p.BytesTotal) : "";
        ProgressText.Text = $"{p.Operation} {p.CurrentName}{what}{size}".Trim();
        ProgressBar.IsIndeterminate = p.BytesTotal == 0 && p.ItemsTotal == 0;
        // Fraction is drawn against the bar's range of 0 to 1.
        ProgressBar.Value = p.Fraction;
    }

    /// <summary>Hands progress to the window's thread no more often than every <see cref="IntervalMs"/> milliseconds.</summary>
    private sealed class ThrottledProgress : IProgress<TransferProgress>
    {
        private const long IntervalMs = 100;

        private readonly Dispatcher _dispatcher;
        private readonly Action<TransferProgress> _show;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Both start at -1, so the first report, with a count of zero or more, always passes.
        /// </summary>
        private long _lastTicks = -1;
        private int _lastItem = -1;
        private volatile bool _stopped;

        public ThrottledProgress(Dispatcher dispatcher, Action<TransferProgress> show)
        {
            _dispatcher = dispatcher;
            _show = show;
        }

        public void Report(TransferProgress value)
        {
            if (_stopped) return;
            long now = _clock.ElapsedMilliseconds;
            // A report passes when it is about a new item or at least 100 ms have gone since the
            // last one that passed. For example, reports for one item at 0, 30, 90 and 120 ms let
            // through only 0 and 120; a report for the next item at 30 ms passes.
            if (value.ItemsDone == _lastItem && now - Interlocked.Read(ref _lastTicks) < IntervalMs) return;
            _lastItem = value.ItemsDone;
            Interlocked.Exchange(ref _lastTicks, now);
            // InvokeAsync does not block the worker. _stopped is checked again when the callback
            // runs, because it may have been queued before Stop.
            _dispatcher.InvokeAsync(() => { if (!_stopped) _show(value); });
        }

        /// <summary>Reports still queued when the transfer stops must not show; the strip is gone by then.</summary>
        public void Stop() => _stopped = true;
    }

    private void OnCancelTransferClick(object sender, RoutedEventArgs e)
    {
        // The strip stays up until the work notices the cancel; disabling the button keeps
        // repeated clicks from changing anything.
        _transferCts?.Cancel();
        CancelTransferButton.IsEnabled = false;
        ProgressText.Text = "Stopping…";
    }

    // ------------------------------------------------------------------
    //  Drag and drop (from Explorer)
    // ------------------------------------------------------------------

    /// <summary>The folder dropped on: the folder a file is dropped onto, else the one being shown.</summary>
    private string? DropTarget(DragEventArgs e)
    {
        // Only folder rows, symlinks to folders included, become drop targets; a drop on a file
        // row goes to the shown folder.
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is ListViewItem { DataContext: Item { IsFolder: true } item })
            return item.Entry.FullPath;
        return _currentPath;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drags that carry no files, such as text, are refused.
        var target = Connected && e.Data.GetDataPresent(DataFormats.FileDrop) ? DropTarget(e) : null;
        if (target is null)
        {
            e.Effects = DragDropEffects.None;
            DropOverlay.Visibility = Visibility.Collapsed;
        }
        else
        {
            e.Effects = DragDropEffects.Copy;
            DropText.Text = "Upload to " + target;
            DropOverlay.Visibility = Visibility.Visible;
        }
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => DropOverlay.Visibility = Visibility.Collapsed;

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        var target = Connected ? DropTarget(e) : null;
        if (target is null) return;
        // FileDrop data is an array of local paths.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        e.Handled = true;
        _ = UploadAsync(paths, target);
    }

    // ------------------------------------------------------------------
    //  The bars
    // ------------------------------------------------------------------

    private void ShowNotice(string text, string? actionText = null, Action? action = null)
    {
        NoticeText.Text = text;
        _noticeAction = action;
        NoticeActionButton.Content = actionText;
        NoticeActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeBar.Visibility = Visibility.Visible;
    }

    private void HideNotice()
    {
        NoticeBar.Visibility = Visibility.Collapsed;
        _noticeAction = null;
    }

    private void OnNoticeCloseClick(object sender, RoutedEventArgs e) => HideNotice();

    private void OnNoticeActionClick(object sender, RoutedEventArgs e)
    {
        // The action is read before HideNotice clears it.
        Action? action = _noticeAction;
        HideNotice();
        action?.Invoke();
    }

    private void ShowPlaceholder(string glyph, string text, string? buttonText = null, Action? action = null)
    {
        PlaceholderGlyph.Text = glyph;
        PlaceholderText.Text = text;
        _placeholderAction = action;
        PlaceholderButton.Content = buttonText;
        PlaceholderButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        Placeholder.Visibility = Visibility.Visible;
    }

    private void OnPlaceholderButtonClick(object sender, RoutedEventArgs e) => _placeholderAction?.Invoke();

    // ------------------------------------------------------------------
    //  Hooks for the test project.
    // ------------------------------------------------------------------

    /// <summary>Shows a fixed listing; for the test project only.</summary>
    internal void ShowListingForTest(string path, IReadOnlyList<RemoteEntry> entries)
    {
        // Connected stays false, which keeps the transfer, rename and navigation actions inert.
        _demo = true;  // no SFTP channel behind this
        _currentPath = path;
        _entries = entries.ToList();
        PathBox.Text = path;
        Render(null);
        UpdateButtons();
    }

    /// <summary>How many items are listed; for the test project only.</summary>
    internal int ItemCountForTest => (List.ItemsSource as List<Item>)?.Count ?? 0;

    /// <summary>The listed items' names, in the order shown; for the test project only.</summary>
    internal IReadOnlyList<string> ItemNamesForTest
        => (List.ItemsSource as List<Item>)?.Select(i => i.Name).ToList() ?? new List<string>();

    /// <summary>The menu the list's right-click shows for an empty spot or an item; for the test project.</summary>
    internal ContextMenu OpenItemMenuForTest(bool onItem)
    {
        List.SelectedItems.Clear();
        // The first item that is not a folder is selected.
        if (onItem && List.ItemsSource is List<Item> listed && listed.FirstOrDefault(i => !i.IsFolder) is { } first)
            List.SelectedItems.Add(first);
        BuildItemMenu();
        ItemMenu.PlacementTarget = List;
        ItemMenu.Placement = PlacementMode.MousePoint;
        ItemMenu.IsOpen = true;
        return ItemMenu;
    }

    /// <summary>The ⋮ button's menu; for the test project.</summary>
    internal ContextMenu OpenMoreMenuForTest()
    {
        OnMoreClick(this, new RoutedEventArgs());
        return MoreMenu;
    }

    /// <summary>Shows the transfer strip with the given progress; for the test project only.</summary>
    internal void ShowProgressForTest(TransferProgress progress)
    {
        ProgressStrip.Visibility = Visibility.Visible;
        ShowProgress(progress);
    }

    /// <summary>Hides the transfer strip, as on completion; for the test project only.</summary>
    internal void HideProgressForTest() => ProgressStrip.Visibility = Visibility.Collapsed;

    /// <summary>Shows the notice bar; for the test project only.</summary>
    internal void ShowNoticeForTest(string text, string? action) => ShowNotice(text, action, action is null ? null : () => { });

    /// <summary>The placeholder's text while it is shown, else empty; for the test project only.</summary>
    internal string PlaceholderTextForTest => Placeholder.Visibility == Visibility.Visible ? PlaceholderText.Text : "";

    public void Dispose()
    {
        // Dispose may be called more than once; ConnectAsync checks _disposed after its await.
        if (_disposed) return;
        _disposed = true;
        _transferCts?.Cancel();
        _listCts?.Cancel();
        DropBrowser();
    }

    /// <summary>A remote entry for the list, with how it should be drawn.</summary>
    public sealed class Item
    {
        public Item(RemoteEntry entry) => Entry = entry;

        public RemoteEntry Entry { get; }

        public string Name => Entry.Name;
        public bool IsFolder => Entry.IsDirectoryLike;

        /// <summary>The glyph for the row's image.</summary>
        public string Glyph => Entry.Kind switch
        {
            RemoteEntryKind.Directory => GlyphFolder,
            RemoteEntryKind.SymbolicLink => Entry.LinkTargetIsDirectory ? GlyphFolder : GlyphLink,
            RemoteEntryKind.Other => GlyphUnknown,
            _ => GlyphDocument,
        };

        /// <summary>Hidden names drawn quieter.</summary>
        public double NameOpacity => Entry.Name.StartsWith('.') ? 0.65 : 1;

        /// <summary>Everything the columns have no room for, for the row's tooltip.</summary>
        public string ToolTip
        {
            get
            {
                var lines = new List<string> { Entry.Name, Entry.TypeText };
                // Folders show no size.
                if (!Entry.IsDirectoryLike) lines.Add(Entry.SizeText);
                if (Entry.ModifiedText.Length > 0) lines.Add("Modified " + Entry.ModifiedText);
                lines.Add(Entry.PermissionsText + " (" + Convert.ToString(Entry.Permissions & 0xFFF, 8).PadLeft(3, '0') + ")");
                return string.Join("\n", lines);
            }
        }
    }
}
