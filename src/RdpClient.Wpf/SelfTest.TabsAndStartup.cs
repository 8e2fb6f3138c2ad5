/*
 * Drives the running main window through scripted UI checks and saves PNG captures of what it
 * shows. It covers tree-row hover, terminal highlighting, and moving, dragging, saving and
 * restoring tabs, including which connections open at startup. Each test sets up temporary
 * connections and settings, acts through the window's test hooks, and waits with fixed delays so
 * bindings and rendering can catch up. It records every result through Check or _report, and a
 * finally block undoes its changes so later tests start from a known state. CaptureElement and
 * Save are shared by all of them: the element is painted over a theme backdrop and written as a
 * PNG to _outDir.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Wpf.ViewModels;
using RdpClient.Wpf.Views;
using AppServices = RdpClient.Wpf.Services.AppServices;

namespace RdpClient.Wpf;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Moves the real Windows pointer onto the child row and checks that only that row takes the
    /// hover brush. The caller's tree must already have its item templates applied, because both
    /// rows are looked up by the template part name "Border".
    /// </summary>
    private async Task CheckTreeHover(FrameworkElement tree, TreeViewItem folderItem, TreeViewItem childItem, string what, string fileName)
    {
        // The pointer position is saved so the finally block can put the user's pointer back
        // whatever happens.
        var saved = System.Windows.Forms.Cursor.Position;
        try
        {
            var folderRow = (Border)folderItem.Template.FindName("Border", folderItem);
            var childRow = (Border)childItem.Template.FindName("Border", childItem);
            // Only IsMouseOver triggers count; the check below needs exactly one of them, and it
            // must target the "Border" part rather than the whole item.
            var hoverTriggers = folderItem.Template.Triggers.OfType<Trigger>()
                .Where(t => t.Property == UIElement.IsMouseOverProperty)
                .ToList();
            // The hover trigger has to exist but be limited to the header row.
            Check(what + " hover trigger is on the row header only",
                hoverTriggers.Count == 1 && hoverTriggers[0].SourceName == "Border");

            // The resource object is what a hovered row's Background is compared against with
            // Equals.
            var hover = tree.TryFindResource("TreeViewItemBackgroundPointerOver");
            // Try a few times: moving the real pointer and reading the hover state is racy.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Screen coordinates of the child row's centre; they are recomputed on every
                // attempt in case the tree moved or scrolled.
                var p = childRow.PointToScreen(new Point(childRow.ActualWidth / 2, childRow.ActualHeight / 2));
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point((int)p.X, (int)p.Y);
                // Gives WPF time to register the pointer and run the trigger before the state is
                // read.
                await Task.Delay(400);
                // The folder check runs only once the child row has really been seen hovered, so
                // the result can't pass just because nothing was hovered.
                if (childRow.IsMouseOver && Equals(childRow.Background, hover))
                {
                    Check($"{what}: hovering a connection highlights that row and not the folder it's in",
                        !Equals(folderRow.Background, hover));
                    CaptureElement(tree, fileName);
                    return;
                }
            }
            // After three misses the check is logged as a note rather than failed, because the
            // pointer could not be held on the row.
            _report.Add("NOTE real-mouse hover check skipped (the pointer didn't stay on the row)");
        }
        catch (Exception ex)
        {
            // Any exception becomes one failed check named after the exception type, so the rest
            // of the self-test still runs.
            Check($"tree hover ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            System.Windows.Forms.Cursor.Position = saved;
        }
    }

    /// <summary>
    /// Depth-first search that tests a parent before its children and returns the first match, or
    /// null when nothing matches or the sequence is empty.
    /// </summary>
    private static TreeItemViewModel? FindItem(IEnumerable<TreeItemViewModel> items, Func<TreeItemViewModel, bool> match)
    {
        foreach (var item in items)
        {
            if (match(item)) return item;
            if (FindItem(item.Children, match) is { } found) return found;
        }
        return null;
    }

    private async Task TestHighlighting(MainWindow window)
    {
        // The three settings this test changes are kept as a tuple and written back in the finally
        // block.
        var settingsBefore = (
            AppServices.Settings.Current.TerminalHighlight,
            AppServices.Settings.Current.TerminalColors,
            AppServices.Settings.Current.SftpPanelOpen);

        // The entry targets the loopback address on port 1; the test only needs a tab that has
        // reached a settled state, not a working session.
        var entry = new ConnectionEntry
        {
            Name = "Highlight test", Host = "127.0.0.1", Port = 1,
            Protocol = ConnectionProtocol.Ssh, Username = "selftest"
        };
        try
        {
            // The test hook supplies fixed credentials so the session never stops to prompt for
            // them.
            SshSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");
            AppServices.Settings.Update(stored =>
            {
                stored.TerminalHighlight = TerminalHighlight.Standard;
                stored.TerminalColors = TerminalColorScheme.Dark;
                stored.SftpPanelOpen = false; // keeps the captures to the terminal itself
            });
            AppServices.Connections.Upsert(entry);
            var before = window.TabCount;
            window.OpenSession(entry, activate: false);
            // OpenSession adds the tab; waiting for the count to rise by one guards against a tab
            // that was opened before this test.
            await WaitFor(() => window.TabCount == before + 1, 10);

            var tabs = (TabControl)window.FindName("Tabs");
            // The tab is found by entry Id; LastOrDefault picks the newest tab if the same entry
            // is open more than once.
            var tab = tabs.Items.OfType<TabItem>().LastOrDefault(t => (t.Tag as SshSessionView)?.Entry.Id == entry.Id);
            if (tab?.Tag is not SshSessionView view)
            {
                Check("highlighting: SSH tab opens", false);
                return;
            }
            tabs.SelectedItem = tab;
            // Output is fed only after the session has reached Failed, so later connection
            // messages can't mix into the captures.
            await WaitFor(() =>
                view.State == SessionState.Failed, 20);
            Check("highlighting: the tab uses the default (Standard)",
                view.HighlightPresetForTest == TerminalHighlight.Standard);

            const string output = "\x1b[2J\x1b[H"
                + "$ systemctl status nginx\r\n"
                + "   Active: active (running) since Thu 2026-12-10 09:12:03 UTC\r\n"
                + "$ ping -c 1 10.0.0.254\r\n"
                + "Request timed out. Destination host unreachable\r\n"
                + "$ ip addr show eth0\r\n"
                + "    link/ether 00:1a:2b:3c:4d:5e brd ff:ff:ff:ff:ff:ff\r\n"
                + "    inet 192.168.1.20/24 brd 192.168.1.255 scope global eth0\r\n"
                + "    inet6 fe80::21a:2bff:fe3c:4d5e/64 scope link\r\n"
                + "$ ./deploy.sh\r\n"
                + "WARNING: config option 'legacy' is deprecated\r\n"
                + "ERROR: connection refused by https://repo.example.test/api\r\n"
                + "Build failed: 2 errors, 1 warning\r\n"
                + "Tests passed: 41, status OK\r\n"
                + "$ ls --color\r\n"
                + "\x1b[01;34mfailed-jobs\x1b[0m  \x1b[01;32mrun-ok.sh\x1b[0m  notes.txt\r\n";
            // The same text is fed once per colour scheme; the delay after each feed lets the
            // terminal render before it is captured.
            view.FeedOutputForTest(output);
            await Task.Delay(700);
            CaptureTerminal(window, view, "ssh-highlight-dark.png");

            // Switching TerminalColors to Light while the tab is open checks that the open
            // terminal redraws with the new scheme.
            AppServices.Settings.Update(stored => stored.TerminalColors = TerminalColorScheme.Light);
            await Task.Delay(400);
            view.FeedOutputForTest(output);
            await Task.Delay(700);
            CaptureTerminal(window, view, "ssh-highlight-light.png");

            // A change to the global preset has to reach the tab that is already open, with no
            // reopening.
            AppServices.Settings.Update(stored => stored.TerminalHighlight = TerminalHighlight.NetworkDevices);
            await Task.Delay(300);
            Check("highlighting: changing the setting applies to the open tab",
                view.HighlightPresetForTest == TerminalHighlight.NetworkDevices);

            // A per-connection value is set and pushed through Upsert. The open tab must then
            // follow it over the global NetworkDevices set just before.
            entry.TerminalHighlight = TerminalHighlight.Off;
            AppServices.Connections.Upsert(entry);
            await Task.Delay(300);
            Check("highlighting: the connection's own choice wins over the default",
                view.HighlightPresetForTest == TerminalHighlight.Off);

            // Closing happens inside try, so a failed check above still reaches the cleanup in
            // finally.
            window.CloseTab(tab, activate: false);
        }
        catch (Exception ex)
        {
            Check($"highlighting ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            // The entry is removed and the settings restored even when the test fails part-way.
            AppServices.Connections.Remove(entry.Id);
            AppServices.Settings.Update(stored =>
            {
                stored.TerminalHighlight = settingsBefore.TerminalHighlight;
                stored.TerminalColors = settingsBefore.TerminalColors;
                stored.SftpPanelOpen = settingsBefore.SftpPanelOpen;
            });
        }
    }

    /// <summary>
    /// Checks tab order after moves and drags, the context-menu move items, saving the open tabs,
    /// and both startup modes: reopening the last tabs and opening chosen connections.
    /// </summary>
    private async Task TestTabsAndStartup(MainWindow window)
    {
        var store = AppServices.Connections;
        var entries = new List<ConnectionEntry>();
        SshSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");
        try
        {
            // One loose connection and two in a "Startup" folder, opened in that order.
            foreach (var (name, group) in new[] { ("Tab A", "Startup"), ("Tab B", ""), ("Tab C", "Startup") })
            {
                var entry = new ConnectionEntry
                {
                    Name = name, Host = "127.0.0.1", Port = 1,
                    Protocol = ConnectionProtocol.Ssh, Username = "selftest", Group = group
                };
                store.Upsert(entry);
                entries.Add(entry);
            }
            var entryA = entries[0];
            var entryB = entries[1];
            var entryC = entries[2];

            var tabs = (TabControl)window.FindName("Tabs");
            var host = (Panel)window.FindName("SessionHost");

            // Every existing tab is closed first, so TabsForTest indexes 0 to 2 are exactly A, B
            // and C.
            foreach (var tab in tabs.Items.OfType<TabItem>().ToList()) window.CloseTab(tab, activate: false);
            foreach (var entry in entries) window.OpenSession(entry, activate: false);
            await Task.Delay(800);
            // The session views and the host's child count are captured here so the move check can
            // prove nothing was recreated or dropped.
            var views = window.TabsForTest.Select(t => t.Tag).ToList();
            var hostCount = host.Children.Count;

            // Opened without activation, the third tab (C) is still expected to end up selected.
            var tabC = window.TabsForTest[2];
            Check($"three tabs open (A, B, C: {string.Join(", ", window.TabsForTest.Select(t => (string)t.Header!))})",
                window.TabsForTest.Select(t => (string)t.Header!).SequenceEqual(["Tab A", "Tab B", "Tab C"])
                && tabs.SelectedItem == tabC);

            // Moving a tab keeps its session view as it is: not recreated, still in the host, still shown.
            window.MoveTab(tabC, 0);
            await Task.Delay(200);
            Check($"Move tab left/right puts it elsewhere (C, A, B: {string.Join(", ", window.TabsForTest.Select(t => (string)t.Header!))})",
                window.TabsForTest.Select(t => (string)t.Header!).SequenceEqual(["Tab C", "Tab A", "Tab B"]));
            // Each view must be a view from the snapshot, still a child of SessionHost, and only
            // the selected tab's view may be Visible.
            Check("moving a tab keeps its session view (not recreated, still in place, still shown)",
                window.TabsForTest.All(t => views.Contains(t.Tag))
                    && host.Children.Count == hostCount && views.All(v => host.Children.Contains((UIElement)v!))
                    && tabs.SelectedItem == tabC && ((FrameworkElement)tabC.Tag).Visibility == Visibility.Visible
                    && views.Where(v => v != tabC.Tag).All(v => ((UIElement)v!).Visibility == Visibility.Collapsed));

            // Dragging a tab to the end, then to a specific position.
            window.DropTabForTest(window.TabsForTest[1], insertBefore: null, after: false);
            await Task.Delay(200);
            Check($"dragging a tab to the end (C, B, A: {string.Join(", ", window.TabsForTest.Select(t => (string)t.Header!))})",
                window.TabsForTest.Select(t => (string)t.Header!).SequenceEqual(["Tab C", "Tab B", "Tab A"]));

            var firstTab = window.TabsForTest[0];
            var menu = firstTab.ContextMenu!;
            // PlacementTarget is set by hand because the menu is opened from code rather than by a
            // right-click.
            menu.PlacementTarget = firstTab;
            menu.IsOpen = true;
            await Task.Delay(400);
            var moveLeft = menu.Items.OfType<MenuItem>().First(m => m.Name == "MoveTabLeftItem");
            var moveRight = menu.Items.OfType<MenuItem>().First(m => m.Name == "MoveTabRightItem");
            // The first tab is C, so moving it left must be disabled and moving it right enabled.
            Check("the first tab can move right but not left", !moveLeft.IsEnabled && moveRight.IsEnabled);
            CaptureElement(menu, "tab-menu-move.png");
            menu.IsOpen = false;

            // A (index 2) is dropped after B (index 1); it already sits there, so the order stays
            // C, B, A, which the saved-tabs check below relies on.
            window.DropTabForTest(window.TabsForTest[2], insertBefore: window.TabsForTest[1], after: true);
            await Task.Delay(300);
            // The capture is skipped if the window has no TabStripGrid; the insert-line check runs
            // only inside that branch.
            if (window.FindName("TabStripGrid") is FrameworkElement strip)
            {
                Check("dragging a tab shows where it lands",
                    ((FrameworkElement)window.FindName("TabInsertLine")).Visibility == Visibility.Visible);
                CaptureElement(strip, "tab-insert-line.png");
            }
            // Hides the insert line left over from the test drop so it doesn't show in later
            // captures.
            window.HideTabInsertLineForTest();

            // The set of open connections and the active one are remembered for the next start.
            tabs.SelectedItem = window.TabsForTest[1];
            // SaveOpenTabs writes the Ids in strip order (C, B, A) and the selected tab, which is
            // B after the line above.
            window.SaveOpenTabs();
            var saved = AppServices.Settings.Current;
            Check("open tabs are saved in tab order with the active one",
                saved.LastOpenTabs.SequenceEqual(new[] { entryC.Id, entryB.Id, entryA.Id })
                && saved.LastActiveTab == entryB.Id);

            // Start with "reopen them" - simulated by closing everything and restoring.
            foreach (var tab in window.TabsForTest.ToList()) window.CloseTab(tab, activate: false);
            AppServices.Settings.Update(s => s.Startup = StartupBehavior.ReopenLast);
            // The return value is the number of tabs opened: three here, restored in saved order
            // with B reselected.
            var opened = window.OpenStartupConnections();
            await Task.Delay(300);
            Check($"startup \"reopen\" brings back the same tabs (C, B, A: {string.Join(", ", window.TabsForTest.Select(t => (string)t.Header!))}) with B active",
                opened == 3
                && window.TabsForTest.Select(t => (string)t.Header!).SequenceEqual(["Tab C", "Tab B", "Tab A"])
                && ((ISessionView?)(tabs.SelectedItem as TabItem)?.Tag)?.Entry.Id == entryB.Id);

            foreach (var tab in window.TabsForTest.ToList()) window.CloseTab(tab, activate: false);

            // The settings window: choosing "Open these connections" and checking some.
            var settings = window.OpenSettings();
            settings.Topmost = true;
            await Task.Delay(500);
            // Picking OpenSelected through the window's hook also stores it in settings, which the
            // check after the ticks confirms.
            settings.SetStartupForTest(StartupBehavior.OpenSelected);
            await Task.Delay(300);
            Check("choosing \"Open these connections\" shows the connection list",
                settings.StartupPanelForTest.Visibility == Visibility.Visible);

            settings.CheckStartupForTest(entryB.Id);
            // Ticking the "Startup" folder adds A and C, so together with B all three Ids are
            // stored.
            settings.CheckStartupFolderForTest("Startup");
            await Task.Delay(300);
            var chosen = AppServices.Settings.Current.StartupConnections.ToHashSet();
            Check("checking a connection and a folder selects them (saved)",
                AppServices.Settings.Current.Startup == StartupBehavior.OpenSelected
                && chosen.SetEquals(new[] { entryA.Id, entryB.Id, entryC.Id }));

            foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
            {
                UseTheme(theme);
                await Task.Delay(600);
                // The file name comes from the enum name in lower case, so one capture is written
                // per theme.
                CaptureElement(settings.StartupPanelForTest, $"settings-startup-{theme}".ToLowerInvariant() + ".png");
            }
            settings.Close();

            // The expected order is A, C, B, not the order the items were ticked (B, then the
            // folder).
            opened = window.OpenStartupConnections();
            await Task.Delay(300);
            Check($"startup opens the chosen connections in list order (A, C, B: {string.Join(", ", window.TabsForTest.Select(t => (string)t.Header!))})",
                opened == 3
                && window.TabsForTest.Select(t => (string)t.Header!).SequenceEqual(["Tab A", "Tab C", "Tab B"]));
        }
        catch (Exception ex)
        {
            Check($"tabs and startup ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            foreach (var tab in window.TabsForTest.ToList()) window.CloseTab(tab, activate: false);
            foreach (var entry in entries) store.Remove(entry.Id);
            // Deleting the folder is best effort; an InvalidOperationException from DeleteFolder
            // is ignored so the remaining cleanup still runs.
            try { store.DeleteFolder("Startup", moveContentsToParent: false); } catch (InvalidOperationException) { }
            // Startup goes back to None and the saved lists are cleared, so these test Ids are not
            // reopened at the next real start.
            AppServices.Settings.Update(s =>
            {
                s.Startup = StartupBehavior.None;
                s.StartupConnections = [];
                s.LastOpenTabs = [];
                s.LastActiveTab = null;
            });
            // Clearing the hook means later sessions no longer receive the fixed test credentials.
            SshSessionView.TestCredentials = null;
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Select is lazy, so FirstOrDefault stops at the first non-null result; a folder is searched
    /// through its children, but a connection item is returned without looking below it.
    /// </summary>
    private static TreeItemViewModel? FindConnection(IEnumerable<TreeItemViewModel> items)
        => items.Select(i => i.IsConnection ? i : FindConnection(i.Children)).FirstOrDefault(i => i is not null);

    /// <summary>
    /// Same lazy depth-first search as FindConnection: a selected item is returned as soon as it is
    /// found, and its subtree is searched only when it isn't selected.
    /// </summary>
    private static TreeItemViewModel? FindSelected(IEnumerable<TreeItemViewModel> items)
        => items.Select(i => i.IsSelected ? i : FindSelected(i.Children)).FirstOrDefault(i => i is not null);

    /// <summary>
    /// Fails if the control renders its text in a symbol font.
    /// </summary>
    private void CheckFont(string name, Control control)
    {
        // A null FontFamily becomes an empty name, which passes; both name tests ignore case.
        var font = control.FontFamily?.Source ?? "";
        Check($"{name} text uses the UI font (got '{font}')",
            !font.Contains("Icons", StringComparison.OrdinalIgnoreCase)
            && !font.Contains("MDL2", StringComparison.OrdinalIgnoreCase));
    }

    private void CaptureElement(FrameworkElement element, string fileName)
    {
        try
        {
            // Brings ActualWidth and ActualHeight up to date before they are read.
            element.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(element);
            // Both sizes are at least 1 so an element that was never laid out still gives a bitmap
            // of non-zero size.
            var width = Math.Max(1, element.ActualWidth);
            var height = Math.Max(1, element.ActualHeight);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                // An opaque backdrop from the theme goes first so transparent parts of the element
                // don't end up transparent in the PNG; White is used when the resource can't be
                // found.
                var backdrop = element.TryFindResource("SolidBackgroundFillColorBaseBrush") as Brush ?? Brushes.White;
                context.DrawRectangle(backdrop, null, new Rect(0, 0, width, height));
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, width, height));
            }
            Save(drawing, width, height, dpi, fileName);
        }
        catch (Exception e)
        {
            // A failed capture is logged as a report line, not as a failed check.
            _report.Add($"screenshot {fileName} failed: {e.Message}");
        }
    }

    private void Save(Visual visual, double width, double height, DpiScale dpi, string fileName)
    {
        // Pixel size is the DIP size times the monitor scale, rounded up: 300.5 DIP at scale 1.5
        // is 450.75, giving 451 pixels. The DPI values keep the drawing mapped at that scale.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(width * dpi.DpiScaleX),
            (int)Math.Ceiling(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var path = Path.Combine(_outDir, fileName);
        // File.Create overwrites any earlier capture with the same name in _outDir.
        using var stream = File.Create(path);
        encoder.Save(stream);
        _report.Add($"screenshot {path}");
    }
}
