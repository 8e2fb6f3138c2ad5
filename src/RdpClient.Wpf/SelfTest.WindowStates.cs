using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.ViewModels;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Maximize, full screen and restore on each screen, with the content checked against
    /// the screen it is on, taking a screenshot of the top edge so the result can be seen.
    /// </summary>
    private async Task TestWindowStates(MainWindow window)
    {
        // Topmost is switched off for the run and always put back in the finally, even when a
        // check throws.
        var kept = window.Topmost;
        window.Topmost = false;
        try
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            var normalBounds = new Rect(window.Left, window.Top, window.Width, window.Height);
            var normalTitle = default((double Top, double Height, Size Buttons));
            // A window that is maximized, full screen and back has to end up on the same
            // screen it started on (it has to restore where it was, not on the primary
            // screen), and that has to be true per screen.
            var cases = screens.SelectMany(screen => new[]
            {
                ($"maximized{(screen.Primary ? "" : " (2nd screen)")}", false, screen),
                ($"full screen{(screen.Primary ? "" : " (2nd screen)")}", true, screen),
            });
            foreach (var (label, fullScreen, screen) in cases)
            {
                // WPF positions are in device-independent units but the working area is in screen
                // pixels, so the target is divided by the scale read from where the window is now.
                // For example, a working area at left 1920 with a scale of 1.5 gives (1920 + 40) /
                // 1.5 ≈ 1306.7.
                var dpiScale = VisualTreeHelper.GetDpi(window).DpiScaleX;
                window.Left = (screen.WorkingArea.Left + 40) / dpiScale;
                window.Top = (screen.WorkingArea.Top + 40) / dpiScale;
                await Task.Delay(300);
                if (fullScreen)
                {
                    // Full screen, then the state is put back so the next one starts from
                    // the same place.
                    window.ToggleFullScreenForTest();
                }
                else
                {
                    CaptureScreen(new Rect(screen.WorkingArea.Left + 30, screen.WorkingArea.Top + 30, 400, 150),
                        $"window-top-normal{(screen.Primary ? "" : "-2")}.png");
                    var normalCaption = window.TitleBarForTest();
                    // Converted back to screen pixels, because CopyFromScreen takes pixels and not
                    // the window's units.
                    var right = (window.Left + window.Width) * dpiScale;
                    CaptureScreen(new Rect(right - 200, normalCaption.Top - 4, 200, 44),
                        $"window-buttons-normal{(screen.Primary ? "" : "-2")}.png");
                    // Each screen yields its maximized case before its full screen case, so the
                    // maximized title bar is always compared with the normal one taken on the same
                    // screen. Until that first capture the value is all zeros.
                    normalTitle = normalCaption;
                    window.MaximizeLikeUserForTest();
                }
                await Task.Delay(900);
                var content = window.ContentOnScreenForTest();
                if (content is { } bounds)
                {
                    // One pixel of slack on each edge absorbs rounding between units.
                    var onTheScreen = bounds.content.Left >= bounds.screen.Left - 1 &&
                                      bounds.content.Top >= bounds.screen.Top - 1 &&
                                      bounds.content.Right <= bounds.screen.Right + 1 &&
                                      bounds.content.Bottom <= bounds.screen.Bottom + 1;
                    Check($"{label}: content stays on the screen (content {bounds.content}, screen area {bounds.screen})",
                        onTheScreen);
                    if (!fullScreen)
                    {
                        var title = window.TitleBarForTest();
                        // The title bar has to be at the top of the screen, the same height
                        // and with the same buttons as in a normal window, on whichever
                        // screen the window is on.
                        Check($"{label}: title bar at the top of the screen, same height and buttons as in a normal window (top {title.Top}, {title.Height} px, buttons {title.Buttons}; normal {normalTitle.Height} px, {normalTitle.Buttons})",
                            Math.Abs(title.Top - bounds.screen.Top) <= 1 &&
                            Math.Abs(title.Height - normalTitle.Height) < 0.5 &&
                            title.Buttons == normalTitle.Buttons &&
                            title.Buttons == new Size(46, 32));
                        // The caption buttons themselves, taken from the screen right
                        // after the maximize, so the look of them can be checked.
                        CaptureScreen(new Rect(bounds.screen.Right - 200, bounds.screen.Top, 200, 44),
                            $"window-buttons-{label.Replace(" (2nd screen)", "-2").Replace(' ', '-')}.png");
                        // The hover and click test runs once, on the primary screen only.
                        if (screen.Primary)
                            await TestCaptionButtons(window, bounds.screen);
                    }
                    else
                        Check(label + ": no title bar in full screen", window.TitleBar.Visibility != Visibility.Visible);
                    CaptureScreen(new Rect(bounds.screen.Left, bounds.screen.Top, 400, 150),
                        $"window-top-{label.Replace(" (2nd screen)", "-2").Replace(' ', '-')}.png");
                    if (!fullScreen)
                    {
                        // F11 in and out of a maximized window, and the top edge taken again
                        // afterwards.
                        window.ToggleFullScreenForTest();
                        await Task.Delay(700);
                        window.ToggleFullScreenForTest();
                        await Task.Delay(900);
                        CaptureScreen(new Rect(bounds.screen.Left, bounds.screen.Top, 400, 150),
                            $"window-top-{label.Replace(" (2nd screen)", "-2").Replace(' ', '-')}-after-f11.png");
                        // The dark theme too.
                        UseTheme(ThemePreference.Dark);
                        await Task.Delay(900);
                        CaptureScreen(new Rect(bounds.screen.Left, bounds.screen.Top, 400, 150),
                            $"window-top-{label.Replace(" (2nd screen)", "-2").Replace(' ', '-')}-dark.png");
                        UseTheme(ThemePreference.Light);
                        await Task.Delay(600);
                    }
                }
                else
                    Check(label + ": window geometry", false);
                // Full screen is left before the state is set to normal, so each case starts again
                // from a plain normal window.
                if (fullScreen)
                    window.ToggleFullScreenForTest();
                window.WindowState = WindowState.Normal;
                await Task.Delay(600);
            }
            // Only the position is put back. The width and height were never changed here.
            window.Left = normalBounds.Left;
            window.Top = normalBounds.Top;
            Check($"normal: no padding ({window.WindowFrame.Margin}), title bar shown",
                window.WindowFrame.Margin == new Thickness(0) && window.TitleBar.Visibility == Visibility.Visible);
        }
        catch (Exception ex)
        {
            Check($"window states ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            window.Topmost = kept;
        }
    }

    /// <summary>
    /// The caption buttons: the minimize/close/maximize hover looks, with the cursor moved
    /// over each, and a real click on the maximize button that restores and maximizes again.
    /// </summary>
    private async Task TestCaptionButtons(MainWindow window, Rect area)
    {
        // The user's cursor position is kept and put back in the finally.
        var cursor = System.Windows.Forms.Cursor.Position;
        try
        {
            // Hover over each button in turn: minimize, close and (already maximized)
            // maximize, each shown for a moment over the right side of the title bar.
            foreach (var which in new[] { "min", "close", "max" })
            {
                var point = window.CaptionButtonCentreForTest(which);
                // Cursor.Position takes whole screen pixels, so the centre is truncated.
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point((int)point.X, (int)point.Y);
                // The maximize button waits longer before its screenshot is taken.
                await Task.Delay(which == "max" ? 2200 : 500);
                CaptureScreen(new Rect(area.Right - 200, area.Top, 200, 44), $"window-hover-{which}.png");
                if (which == "max")
                {
                    CaptureScreen(new Rect(area.Right - 420, area.Top, 420, 260), "window-snap-layouts.png");
                    Check("maximize button: hover state while the mouse is over it",
                        Equals(window.MaximizeButton.Tag, "hover"));
                }
            }
            // Clicking the maximized window's button puts it back where it was; clicking
            // the restored one maximizes it again. The click is a real one, through the
            // input.
            var center = window.CaptionButtonCentreForTest("max");
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point((int)center.X, (int)center.Y);
            await Task.Delay(200);
            // With no move flag and zero offsets, the press lands wherever the cursor already is,
            // so the cursor has to be placed and settled first.
            mouse_event(0x2 /* LEFTDOWN */, 0, 0, 0, 0);
            await Task.Delay(80);
            mouse_event(0x4 /* LEFTUP */, 0, 0, 0, 0);
            await Task.Delay(800);
            // Read after the first click and before the second, which is expected to maximize
            // again.
            var restored = window.WindowState == WindowState.Normal;
            // The centre is read again because the button sits somewhere else once the window is
            // restored.
            center = window.CaptionButtonCentreForTest("max");
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point((int)center.X, (int)center.Y);
            await Task.Delay(300);
            mouse_event(0x2, 0, 0, 0, 0);
            await Task.Delay(80);
            mouse_event(0x4, 0, 0, 0, 0);
            await Task.Delay(800);
            Check($"maximize button click restores, and maximizes again (restored {restored}, now {window.WindowState})",
                restored && window.WindowState == WindowState.Maximized);
        }
        catch (Exception ex)
        {
            Check($"caption buttons ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            // The short wait lets the restored cursor settle before the next step.
            System.Windows.Forms.Cursor.Position = cursor;
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// The primary and secondary text colours over the base background and over the layer
    /// fill laid on it, each needing a contrast of at least 4.5:1. The colours are read from
    /// the theme that has been applied, so this holds in dark as well.
    /// </summary>
    private void CheckContrast(Window window, string theme)
    {
        // A key that is not found gives magenta instead of throwing, so the check still runs and
        // its ratio still shows in the report.
        Color ColorOf(string key) => window.TryFindResource(key) is SolidColorBrush b
            ? b.Color : Colors.Magenta;
        Color Over(Color top, Color bottom)
        {
            // Alpha blending of one colour over another. For example, a top alpha of 128 gives
            // 0.502, so 255 over 0 mixes to 128.
            var alpha = top.A / 255.0;
            byte Mix(byte t, byte u) => (byte)Math.Round(t * alpha + u * (1 - alpha));
            return Color.FromRgb(Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
        }
        double Luminance(Color c)
        {
            static double Channel(byte v)
            {
                var x = v / 255.0;
                // Turns an sRGB channel into linear light before the channels are weighted by how
                // bright each looks.
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }
        double Ratio(Color a, Color b)
        {
            var (one, two) = (Luminance(a), Luminance(b));
            // The ratio runs from 1 for identical colours to 21 for white on black, which is (1 +
            // 0.05) / (0 + 0.05). The 0.05 keeps black from dividing by zero.
            return (Math.Max(one, two) + 0.05) / (Math.Min(one, two) + 0.05);
        }

        var surface = ColorOf("SolidBackgroundFillColorBaseBrush");
        var card = Over(ColorOf("LayerFillColorDefaultBrush"), surface);
        foreach (var brush in new[] { "TextFillColorPrimaryBrush", "TextFillColorSecondaryBrush" })
        {
            var text = ColorOf(brush);
            // The text brush may be translucent, so it is blended over each background before
            // comparing. The lower of the two ratios is the one checked.
            var worst = Math.Min(Ratio(Over(text, surface), surface), Ratio(Over(text, card), card));
            Check($"{theme}: {brush.Replace("Brush", "")} contrast {worst:0.0}:1 (needs 4.5)", worst >= 4.5);
        }
    }

    /// <summary>A screenshot of the screen area a view takes up in the window.</summary>
    private void CaptureTerminal(MainWindow window, FrameworkElement view, string fileName)
    {
        window.Activate();
        view.UpdateLayout();
        // PointToScreen gives screen pixels, which is what CaptureScreen copies.
        var topLeft = view.PointToScreen(new Point(0, 0));
        var bottomRight = view.PointToScreen(new Point(view.ActualWidth, view.ActualHeight));
        CaptureScreen(new Rect(topLeft, bottomRight), fileName);
    }

    /// <summary>Saves an area of the screen as a PNG in the output folder and notes it in the report.</summary>
    private void CaptureScreen(Rect area, string fileName)
    {
        try
        {
            // Fractional sizes are truncated. A zero or negative size throws here, and the failure
            // is noted in the report instead of stopping the run.
            using var bitmap = new System.Drawing.Bitmap((int)area.Width, (int)area.Height);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.CopyFromScreen((int)area.Left, (int)area.Top, 0, 0, bitmap.Size);
            var path = System.IO.Path.Combine(_outDir, fileName);
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            _report.Add("screenshot " + path);
        }
        catch (Exception ex)
        {
            _report.Add("screenshot " + fileName + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Manual ordering of folders and connections: Move up/down, drops, the order saved to
    /// the file and shown in the tree, and Sort A–Z.
    /// </summary>
    private async Task TestOrdering(MainWindow window)
    {
        var store = AppServices.Connections;
        // The ids of the connections added here, so the finally removes exactly these even if the
        // test stops partway.
        var added = new List<Guid>();
        try
        {
            // A group with three folders and three connections.
            store.AddFolder("", "Order");
            foreach (var name in new[] { "A", "B", "C" })
                store.AddFolder("Order", name);
            foreach (var name in new[] { "c1", "c2", "c3" })
            {
                var entry = new ConnectionEntry { Name = name, Host = name + ".example", Group = "Order", Protocol = ConnectionProtocol.Ssh };
                store.Upsert(entry);
                added.Add(entry.Id);
            }
            await Task.Delay(200);

            // Move up on a folder, then the drops: a folder below another and a connection
            // above another, and Move down on a connection.
            window.MoveByForTest(Item("Order", "C"), -1);
            Check("Move up on a folder (A, C, B: " + string.Join(", ", FolderNames()) + ")",
                FolderNames().SequenceEqual(["A", "C", "B"]));
            Check("the moved folder stays selected", FindSelected(window.TreeItems)?.Path == "Order/C");
            // The last argument picks below (true) or above (false), as the expected orders of
            // these two drops show.
            window.ApplyDropForTest(Item("Order", "A"), MainWindow.MakeDropPlanForTest("Order", Item("Order", "B"), true));
            Check("drag a folder below another (C, B, A: " + string.Join(", ", FolderNames()) + ")",
                FolderNames().SequenceEqual(["C", "B", "A"]));
            window.ApplyDropForTest(Item("Order", "c3"), MainWindow.MakeDropPlanForTest("Order", Item("Order", "c1"), false));
            Check("drag a connection above another (c3, c1, c2: " + string.Join(", ", ConnectionNames()) + ")",
                ConnectionNames().SequenceEqual(["c3", "c1", "c2"]));
            window.MoveByForTest(Item("Order", "c1"), 1);
            Check("Move down on a connection (c3, c2, c1: " + string.Join(", ", ConnectionNames()) + ")",
                ConnectionNames().SequenceEqual(["c3", "c2", "c1"]));
            // The moved connection stays selected.
            Check("the moved connection stays selected", FindSelected(window.TreeItems)?.Connection?.Name == "c1");

            // The order went to the file and reads back, both as listed and as a tree.
            var reread = new ConnectionStore(store.FilePath);
            reread.Load();
            Check("the order is saved and read back",
                reread.ChildFolders("Order").Select(ConnectionStore.NameOf).SequenceEqual(["C", "B", "A"]) &&
                reread.ChildEntries("Order").Select(e => e.Name).SequenceEqual(["c3", "c2", "c1"]));
            var group = FindItem(window.TreeItems, i => i.IsFolder && i.Path == "Order");
            Check("the tree shows the saved order",
                group is not null && group.Children.Select(i => i.Name).SequenceEqual(["C", "B", "A", "c3", "c2", "c1"]));

            // The drop line on the actual tree, below a row, with the group expanded first
            // so its rows are rendered.
            if (group is not null && window.FindName("ConnectionTree") is FrameworkElement tree)
            {
                // Rows of a collapsed folder have no containers, so the insert line and the hover
                // lookup need the group expanded and laid out first.
                group.IsExpanded = true;
                await Task.Delay(300);
                var target = group.Children.First(i => i.Name == "B");
                target.InsertMark = "After";
                await Task.Delay(300);
                CaptureElement(tree, "tree-insert-line.png");
                target.InsertMark = "";
                // The highlight on the row the mouse is over.
                await CheckTreeHover((TreeView)tree, group, group.Children.First(i => i.Name == "c2"));
            }

            // Sort puts the level back in alphabetical order, and that too is saved.
            window.SortForTest("Order");
            reread = new ConnectionStore(store.FilePath);
            reread.Load();
            Check("Sort A–Z puts that level back in alphabetical order (and saves it)",
                FolderNames().SequenceEqual(["A", "B", "C"]) &&
                ConnectionNames().SequenceEqual(["c1", "c2", "c3"]) &&
                reread.ChildFolders("Order").Select(ConnectionStore.NameOf).SequenceEqual(["A", "B", "C"]));
        }
        catch (Exception ex)
        {
            Check($"ordering ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            foreach (var id in added)
                store.Remove(id);
            // Children are deleted before their parent. A failing delete is swallowed, so the
            // remaining folders are still attempted.
            foreach (var folder in new[] { "Order/A", "Order/B", "Order/C", "Order" })
            {
                try { store.DeleteFolder(folder, false); }
                catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>The folders and the connections directly in "Order", in the order the store keeps.</summary>
    private static IEnumerable<string> FolderNames() => AppServices.Connections.ChildFolders("Order").Select(ConnectionStore.NameOf);
    private static IEnumerable<string> ConnectionNames() => AppServices.Connections.ChildEntries("Order").Select(e => e.Name);

    /// <summary>The main window's row called name directly in folder; looked up afresh, as each change rebuilds the rows.</summary>
    private static TreeItemViewModel Item(string folder, string name) =>
        FindItem(((MainWindow)Application.Current.MainWindow).TreeItems, i => i.IsFolder && i.Path == folder)!.Children.First(c => c.Name == name);

    /// <summary>Finds the rows of a folder and of one of its children, and checks the hover on them.</summary>
    private Task CheckTreeHover(TreeView tree, TreeItemViewModel folder, TreeItemViewModel child)
    {
        // ContainerFromItem gives null for a row that has not been rendered. The caller expands
        // the folder before calling this.
        var folderContainer = (TreeViewItem)tree.ItemContainerGenerator.ContainerFromItem(folder);
        var childContainer = (TreeViewItem)folderContainer.ItemContainerGenerator.ContainerFromItem(child);
        return CheckTreeHover(tree, folderContainer, childContainer, "tree", "tree-hover.png");
    }

    /// <summary>
    /// Per connection options: the settings window lays out, a connection that shows the
    /// defaults, one that overrides them, the change of a default reaching only the
    /// options a connection left alone, and the reset button.
    /// </summary>
    private async Task TestConnectionOptions()
    {
        var store = AppServices.Connections;
        // A copy taken before the defaults are changed below. It is saved back in the finally
        // whatever the outcome.
        var saved = AppServices.Settings.Current.Clone();
        // RedirectDrives is set on the entry and disagrees with the default set below, so it acts
        // as an override. Everything left unset inherits.
        var rdp = new ConnectionEntry { Name = "Options RDP", Host = "192.0.2.30", Group = "Options", Protocol = ConnectionProtocol.Rdp, RedirectDrives = true };
        var ssh = new ConnectionEntry { Name = "Options SSH", Host = "192.0.2.31", Group = "Options", Protocol = ConnectionProtocol.Ssh, Username = "selftest" };
        try
        {
            AppServices.Settings.Update(settings =>
            {
                settings.RdpRedirectClipboard = true;
                settings.RdpRedirectDrives = false;
                settings.RdpEnableNla = true;
                settings.TerminalFontFamily = "Consolas";
                settings.TerminalFontSize = 14;
                settings.TerminalColors = TerminalColorScheme.Dark;
                settings.SftpAlwaysOpen = false;
            });
            store.Upsert(rdp);
            store.Upsert(ssh);

            // The settings window and both connection dialogs, in both themes, saved as
            // screenshots.
            foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
            {
                UseTheme(theme);
                await Task.Delay(1200);
                var settings = new SettingsWindow { Owner = Application.Current.MainWindow, Topmost = true, Height = 900 };
                settings.Show();
                await Task.Delay(700);
                // Lower-cased so the theme name appears as, for example, "settings-top-dark.png".
                Capture(settings, $"settings-top-{theme}.png".ToLowerInvariant());
                settings.ScrollToSectionForTest("Security");
                await Task.Delay(400);
                Capture(settings, $"settings-security-{theme}.png".ToLowerInvariant());
                settings.ScrollToSectionForTest("RDP defaults");
                await Task.Delay(400);
                Capture(settings, $"settings-defaults-{theme}.png".ToLowerInvariant());
                settings.Close();
                foreach (var entry in (IEnumerable<ConnectionEntry>)[rdp, ssh])
                {
                    var dialog = new ConnectionDialog(store.Find(entry.Id)!, false, false, store.Groups()) { Topmost = true, MaxHeight = 1200 };
                    dialog.ExpandOptionsForTest();
                    dialog.Show();
                    await Task.Delay(700);
                    Capture(dialog, $"connection-options-{entry.Protocol}-{theme}.png".ToLowerInvariant());
                    dialog.Close();
                }
            }
            UseTheme(ThemePreference.Light);

            // A connection showing the defaults at first, one with its own values (which
            // carry over), the font kept, and the reset button.
            var openRdp = new ConnectionDialog(store.Find(rdp.Id)!, false, false, store.Groups());
            var clipboardBox = openRdp.OptionBoxForTest("ClipboardOption");
            var drivesBox = openRdp.OptionBoxForTest("DrivesOption");
            // By this check, index 0 is the entry that follows the default and shows its value.
            // Drives was set on the entry, so it shows the override at index 1.
            Check($"RDP dialog: inherited option shows the default ({clipboardBox.SelectedItem}); override shows its value ({drivesBox.SelectedItem})",
                clipboardBox.SelectedIndex == 0 && (string?)clipboardBox.SelectedItem == "Default (On)" &&
                drivesBox.SelectedIndex == 1);
            openRdp.OptionBoxForTest("NlaOption").SelectedIndex = 2;
            ReadFieldsIntoEntry(openRdp);
            store.Upsert(openRdp.Entry);
            var storedRdp = store.Find(rdp.Id)!;
            // Index 2 of the NLA box stores an explicit false. The clipboard, never touched, stays
            // null, which means it follows the default.
            Check($"RDP override persists, other options keep following the defaults (NLA {storedRdp.EnableNla}, drives {storedRdp.RedirectDrives}, clipboard {storedRdp.RedirectClipboard})",
                storedRdp.EnableNla == false && storedRdp.RedirectDrives == true && storedRdp.RedirectClipboard is null);

            var openSsh = new ConnectionDialog(store.Find(ssh.Id)!, false, false, store.Groups());
            var fontBox = openSsh.OptionBoxForTest("FontOption");
            Check($"SSH dialog: font shows the default ({fontBox.Text})", fontBox.Text == "Default (Consolas)");
            openSsh.OptionBoxForTest("FontSizeOption").Text = "18";
            openSsh.OptionBoxForTest("SchemeOption").SelectedIndex = 2;
            ReadFieldsIntoEntry(openSsh);
            store.Upsert(openSsh.Entry);
            var storedSsh = store.Find(ssh.Id)!;
            Check($"SSH overrides persist (size {storedSsh.TerminalFontSize}, scheme {storedSsh.TerminalColors}, font {storedSsh.TerminalFontFamily ?? "default"})",
                storedSsh.TerminalFontSize == 18 && storedSsh.TerminalColors == TerminalColorScheme.Light &&
                storedSsh.TerminalFontFamily is null);

            // A change of a default reaches only the connections that left it alone.
            AppServices.Settings.Update(settings =>
            {
                settings.TerminalFontFamily = "Lucida Console";
                settings.TerminalFontSize = 12;
                settings.RdpRedirectClipboard = false;
                settings.RdpRedirectDrives = false;
            });
            var effectiveSsh = AppServices.Settings.Current.OptionsFor(store.Find(ssh.Id)!);
            var effectiveRdp = AppServices.Settings.Current.OptionsFor(store.Find(rdp.Id)!);
            // Expected results: the SSH font follows the new default, while its size keeps the
            // override of 18. The RDP clipboard follows the new default, now off, while drives
            // keeps its own On even though the default is off.
            Check($"changed defaults reach inheriting options only (SSH font {effectiveSsh.TerminalFontFamily}, size {effectiveSsh.TerminalFontSize}; RDP clipboard {effectiveRdp.RedirectClipboard}, drives {effectiveRdp.RedirectDrives})",
                effectiveSsh.TerminalFontFamily == "Lucida Console" && effectiveSsh.TerminalFontSize == 18 &&
                !effectiveRdp.RedirectClipboard && effectiveRdp.RedirectDrives);

            var reset = new ConnectionDialog(store.Find(ssh.Id)!, false, false, store.Groups());
            reset.ResetOptionsForTest();
            ReadFieldsIntoEntry(reset);
            Check("Reset to defaults makes every option follow the defaults", reset.Entry.UsesDefaultOptions);
        }
        catch (Exception ex)
        {
            Check($"connection options ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            store.Remove(rdp.Id);
            store.Remove(ssh.Id);
            AppServices.Settings.Save(saved);
        }
    }

    /// <summary>
    /// Has the dialog read its fields into Entry, as its Save button does. Save ends by setting DialogResult, which
    /// throws on a dialog not shown with ShowDialog; the fields are read by then.
    /// </summary>
    private static void ReadFieldsIntoEntry(ConnectionDialog dialog)
    {
        try { dialog.SaveForTest(); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Accent colours: each preset chosen in the settings gives the accent brushes a colour of its own, and "System"
    /// brings back the Windows one. The accent from before is put back at the end.
    /// </summary>
    private async Task TestAccentColours()
    {
        var before = AppServices.Settings.Current.Accent;
        var settings = new SettingsWindow { Owner = Application.Current.MainWindow, Topmost = true, Height = 900 };
        // Applied now as well as through the settings, as UseTheme does.
        void UseAccent(string accent)
        {
            AppServices.Settings.Update(s => s.Accent = accent);
            AccentService.Apply(accent);
        }
        // A key that is not found reads as magenta, the same for every accent, so the check fails.
        Color Accent() => settings.TryFindResource("AccentFillColorDefaultBrush") is SolidColorBrush b ? b.Color : Colors.Magenta;
        try
        {
            settings.Show();
            UseAccent(AccentPresets.System);
            var system = Accent();
            var colours = new List<Color>();
            foreach (var (name, _) in AccentPresets.All)
            {
                UseAccent(name);
                await Task.Delay(500);
                colours.Add(Accent());
                Capture(settings, $"settings-accent-{name}.png".ToLowerInvariant());
            }
            Check($"accent colours: each preset colours the accent brushes ({string.Join(", ", colours)})",
                colours.Distinct().Count() == AccentPresets.All.Count);
            UseAccent(AccentPresets.System);
            Check($"accent colours: \"System\" brings back the Windows accent ({Accent()}, was {system})", Accent() == system);
        }
        catch (Exception ex)
        {
            Check($"accent colours ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            settings.Close();
            UseAccent(before);
        }
    }
}
