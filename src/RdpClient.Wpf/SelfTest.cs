using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf;

/// <summary>
/// The windows-test mode behind `RubyRemote.exe --selftest [folder]`. It runs in the real application, over
/// the real window, and covers what the unit tests cannot see.
///
/// It opens the window, the settings window, the connection dialog and the master-password window in both
/// themes. It writes one screenshot of each to the given folder, checks what it can and writes the result to
/// selftest.txt. Afterwards it always shuts down, so it does not depend on anyone watching.
///
/// <para>The result and a screenshot say how things look on this installation; they cannot say how things will
/// look on someone else's.</para>
/// </summary>
internal sealed partial class SelfTest
{
    /// <summary>
    /// The host the dialogs are filled in with. A place that cannot answer, ever - 192.0.2.0/24 is reserved for
    /// documentation. The connection tests here want the attempt to go nowhere.
    /// </summary>
    private const string TestHost = "192.0.2.1";
    private readonly string _outDir;
    private readonly List<string> _report = [];
    private readonly List<string> _unknownAreas = [];
    private bool _failed;
    private long _logStart;
    /// <summary>The areas to test, or null for all of them.</summary>
    private readonly HashSet<string>? _areas;
    /// <summary>
    /// With no list, every area is wanted.
    /// </summary>
    private bool Want(string area) => _areas is null || _areas.Contains(area);
    /// <summary>
    /// Exactly the areas Run asks <see cref="Want"/> about: a name that ran nothing would hide a mistyped one.
    /// </summary>
    private static readonly string[] Areas = ["keys", "layout", "window", "folders", "dialogs", "tree", "rdp", "ssh", "settings", "startup", "vault", "transfer"];
    /// <summary>Other words for an area, each mapped to a name in <see cref="Areas"/>. None so far.</summary>
    private static readonly Dictionary<string, string> AreaAliases = new(StringComparer.OrdinalIgnoreCase);
    private SelfTest(string outDir, string? only)
    {
        _outDir = outDir;
        if (!string.IsNullOrWhiteSpace(only))
        {
            _areas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names may be separated by commas, semicolons or spaces, and empty pieces are
            // dropped, so "keys,, vault" is two areas.
            foreach (var part in only.Split([',', ';', ' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // An alias is looked up with the name as typed; anything else is lower-cased, so
                // "Vault" and "vault" pick the same area.
                var name = AreaAliases.TryGetValue(part, out var renamed) ? renamed : part.ToLowerInvariant();
                // The word "all" anywhere in the list widens the run to every area and ends
                // parsing there, so any names after it are never looked at.
                if (part.Equals("all", StringComparison.OrdinalIgnoreCase)) { _areas = null; return; }
                if (Areas.Contains(name)) _areas.Add(name);
                else _unknownAreas.Add(part);
            }
        }
    }

    private const byte VkControl = 0x11, VkShift = 0x10, VkN = 0x4E, VkF = 0x46, VkComma = 0xBC, VkF11 = 0x7A;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, nint extra);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, [System.Runtime.InteropServices.Out] int[] rect, int size);

    /// <summary>One line in the report per check, in run order. A failed one makes the run exit with 2.</summary>
    private void Check(string name, bool ok)
    {
        _report.Add((ok ? "PASS " : "FAIL ") + name);
        if (!ok) _failed = true;
    }

    /// <summary>
    /// A screen grab of the window as it shows, title bar and all: a render would leave out the remote desktop and the
    /// terminal page, which draw in windows of their own. Hence the main window kept above the others.
    /// </summary>
    private void Capture(Window window, string fileName)
    {
        window.UpdateLayout();
        // DWMWA_EXTENDED_FRAME_BOUNDS: the visible frame in screen pixels, left, top, right and bottom, without the
        // invisible resize border. It fails for a window that is not shown, which has no handle.
        var r = new int[4];
        if (DwmGetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(window).Handle, 9, r, 16) != 0)
            _report.Add($"screenshot {fileName} failed: the window is not shown");
        else
            CaptureScreen(new Rect(r[0], r[1], r[2] - r[0], r[3] - r[1]), fileName);
    }

    /// <summary>
    /// The lines written to the log since the run started that contain the text; the counts add up over the run.
    /// </summary>
    private int CountLog(string text)
    {
        try
        {
            // The log is appended to while this reads.
            using var stream = new FileStream(Log.CurrentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(_logStart, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var count = 0;
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                if (line.Contains(text, StringComparison.Ordinal)) count++;
            return count;
        }
        catch (IOException) { return 0; }
    }

    /// <summary>The folder `--selftest` writes to, whether or not it was given one.</summary>
    private static string OutputFolder(string[] args, int index) =>
        index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1] : Path.Combine(Path.GetTempPath(), "RubyRemote-selftest");

    /// <summary>
    /// The self-test keeps its diagnostic log in a folder of its own, out of the way of the real log.
    /// </summary>
    public static void UseOwnLogFolder(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase));
        // Made absolute here, so a relative folder is fixed against the current directory at
        // startup.
        if (i >= 0) Log.DirectoryOverride = Path.GetFullPath(Path.Combine(OutputFolder(args, i), "logs"));
    }

    /// <summary>Returns a self-test if `--selftest` was given, and gives it its own data folder.</summary>
    public static SelfTest? TryParse(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        var outDir = OutputFolder(args, i);
        Directory.CreateDirectory(outDir);
        // Nothing it does may reach the real data: no saved connections, and no known-host fingerprints.
        AppPaths.DataDirectoryOverride = Path.GetFullPath(Path.Combine(outDir, "data"));
        Directory.CreateDirectory(AppPaths.DataDirectoryOverride);
        // These files are removed on every run so each one starts with no connections, settings,
        // vault or known hosts. File.Delete does not throw when a file is already absent.
        foreach (var file in new[] { "connections.json", "known_hosts.json", "settings.json", "vault.json", "vault.state" })
            File.Delete(Path.Combine(AppPaths.DataDirectoryOverride, file));
        var onlyIndex = Array.FindIndex(args, a => string.Equals(a, "--only", StringComparison.OrdinalIgnoreCase));
        // The value after `--only` is taken even when it starts with "--".
        return new SelfTest(outDir, onlyIndex >= 0 && onlyIndex + 1 < args.Length ? args[onlyIndex + 1].ToLowerInvariant() : null);
    }

    /// <summary>
    /// The screenshots are meaningless with no connections at all, so one is put in. Only when there are none,
    /// and only with a fake host.
    /// </summary>
    public static void SeedData()
    {
        if (AppServices.Connections.Items.Count == 0) AppServices.Connections.Upsert(new ConnectionEntry
        {
            Name = "Sample server", Host = "192.0.2.10", Group = "Self-test",
        });
    }
    public async void Run(MainWindow window)
    {
        // Stays 1 unless the run gets to its end, so a crash or an unknown area exits with 1. A
        // run with a failed check exits with 2, and a clean run with 0.
        var exitCode = 1;
        try
        {
            // Sessions get fixed test credentials rather than asking for them.
            RdpSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");

            // The log's length before the run starts, or 0 when there is no log file yet.
            _logStart = new FileInfo(Log.CurrentFile).Exists ? new FileInfo(Log.CurrentFile).Length : 0;
            Log.Info(
                $"Self-test started (data folder {AppPaths.DataDirectory}).");
            var folder = AppPaths.DataDirectoryOverride ?? "?";
            Check("self-test uses its own data folder",
                Path.GetFullPath(AppServices.Connections.FilePath).StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && Path.GetFullPath(AppServices.Settings.FilePath).StartsWith(folder, StringComparison.OrdinalIgnoreCase));
            // Kept above other windows so that they do not end up in the screenshots.
            window.Topmost = true;
            await Task.Delay(1500);
            if (_unknownAreas.Count > 0)
            {
                // Silently running nothing rather than the requested area would hide a mistyped name.
                Check($"known self-test areas (unknown: {string.Join(", ", _unknownAreas)}; known: {string.Join(", ", Areas)})", false);
                // Returning still goes through the finally block, so FAIL is written and the
                // application still closes.
                return;
            }
            Log.Info($"Self-test areas: {(_areas is null ? "all" : string.Join(", ", _areas))}.");
            if (Want("keys")) await TestShortcuts(window);
            if (Want("layout"))
            foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
            {
                UseTheme(theme);
                await Task.Delay(800);
                // File names are lower-cased, as in "main-empty-dark.png".
                Capture(window, $"main-empty-{theme}.png".ToLowerInvariant());
                CheckContrast(window, theme.ToString());
            }
            if (Want("window"))
            {
                // Only when areas were chosen by name. The SSH attempt to port 1 on loopback goes
                // nowhere, but it leaves a tab for the window tests.
                if (_areas is not null)
                {
                    UseTheme(ThemePreference.Dark);
                    SshSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");
                    window.OpenSession(new ConnectionEntry
                    {
                        Name = "Window test", Host = "127.0.0.1", Port = 1, Protocol = ConnectionProtocol.Ssh, Username = "selftest",
                    }, activate: false);
                    await Task.Delay(2500);
                }
                await TestWindowStates(window);
                await TestCaptionGhosting(window);
            }
            if (Want("folders") || Want("dialogs")) TestFolders(window);
            if (Want("tree"))
            {
                await TestOrdering(window);
            }
            if (Want("rdp")) await TestReconnect(window);
            if (Want("ssh"))
            {
                await TestFileManager(window);
                await TestHighlighting(window);
            }
            // The check on TabCount keeps a second tab from being opened when an earlier area
            // already left one.
            if (Want("layout") && window.TabCount == 0)
            {
                // The tab strip only shows when there is a tab at all.
                SshSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");
                window.OpenSession(new ConnectionEntry
                {
                    Name = "Layout test", Host = "127.0.0.1", Port = 1, Protocol = ConnectionProtocol.Ssh, Username = "selftest",
                }, activate: false);
                await Task.Delay(2500);
            }
            if (Want("layout") || Want("dialogs")) foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
            {
                UseTheme(theme);
                await Task.Delay(800);
                if (Want("layout"))
                {
                    Capture(window, $"main-tabs-{theme}.png".ToLowerInvariant());
                    await CaptureMenus(window, theme.ToString().ToLowerInvariant());
                    var settings = window.OpenSettings();
                    settings.Topmost = true;
                    settings.Height = 1180;
                    await Task.Delay(900);
                    Capture(settings, $"settings-{theme}.png".ToLowerInvariant());
                    settings.Close();
                }
                if (Want("dialogs")) await TestDialogs(theme);
            }
            if (Want("settings")) await TestStartupList(window);
            if (Want("settings")) await TestConnectionOptions();
            if (Want("settings")) await TestAccentColours();
            if (Want("startup")) await TestTabsAndStartup(window);
            if (Want("vault"))
            {
                TestVault();
                await TestSessionVaultPrompts(window);
                await TestUnlockLimit();
                await TestSshKeys(window);
                await TestCredentialsAndBackup();
            }
            if (Want("transfer")) await TestTransfer();
            // A crash anywhere above is not allowed to look like a pass, or to stop the application closing.
            exitCode = _failed ? 2 : 0;
        }
        catch (Exception ex)
        {
            Log.Error("Self-test crashed.", ex);
            _report.Add($"CRASH: {ex}");
        }
        finally
        {
            // Cleared whatever the outcome, before the application is shut down.
            RdpSessionView.TestCredentials = null;
            SshSessionView.TestCredentials = null;
            // First, so the verdict is the first line of selftest.txt, ahead of every check.
            _report.Insert(0, exitCode == 0 ? "RESULT: PASS" : "RESULT: FAIL");
            File.WriteAllLines(Path.Combine(_outDir, "selftest.txt"), _report);
            Log.Info($"Self-test finished with exit code {exitCode}.");
            // Always, so that no caller has to wait for someone to read the result.
            Application.Current.Shutdown(exitCode);
        }
    }
    private async Task TestDialogs(ThemePreference theme)
    {
        var dialog = new ConnectionDialog(
            AppServices.Settings.Current.NewConnection("Clients/Contoso", ConnectionProtocol.Rdp),
            false, false, AppServices.Connections.Groups());
        dialog.Show();
        await Task.Delay(700);
        Capture(dialog, $"connection-dialog-{theme}.png".ToLowerInvariant());
        // Folders are chosen from a list: a path has to be one that exists.
        var folders = dialog.FolderOptionsForTest.Select(o => o.Path).ToList();
        Check("folder field is a list, not a typeable path", !dialog.FolderBoxIsEditableForTest);
        // Every top-level folder comes first - the order in the tree - and every folder within a
        // top-level folder follows the folder above it, parents before children.
        Check($"folder list: top level first, parents before children ({string.Join(" | ", folders)})",
            folders.Count >= 3 && folders[0] == "" && folders.IndexOf("Clients") >= 0 && folders.IndexOf("Clients") < folders.IndexOf("Clients/Contoso"));
        Check("the folder the connection is created in is pre-selected", dialog.SelectedFolder == "Clients/Contoso");
        CheckFont("folder list", dialog.FolderBoxForTest);
        dialog.OpenFolderListForTest(true);
        await Task.Delay(500);
        // The list is the dialog's own popup, so a capture of the window does not show it.
        if (dialog.FolderListPopupForTest is { } list)
            CaptureElement(list, $"connection-dialog-folders-{theme}.png".ToLowerInvariant());
        dialog.OpenFolderListForTest(false);
        dialog.Close();
        // The key-based settings, with and without a key: the remove button only applies to the one that has one.
        foreach (var withKey in new[] { false, true })
        {
            var ssh = new ConnectionEntry
            {
                Name = "Key layout", Host = "192.0.2.20", Protocol = ConnectionProtocol.Ssh, Username = "tester",
                UsePrivateKey = withKey, SshKeyId = withKey ? Guid.NewGuid() : null,
            };
            var sshDialog = new ConnectionDialog(ssh, true, false, AppServices.Connections.Groups());
            sshDialog.Show();
            await Task.Delay(600);
            // When the panel is not found, none of the key checks run and nothing fails.
            if (sshDialog.FindName("SshPanel") is System.Windows.FrameworkElement keyPanel)
            {
                // The whole key section, so its y coordinates are section-relative rather than window-relative.
                CaptureElement(keyPanel, $"connection-dialog-key-{(withKey ? "set" : "none")}-{theme}.png".ToLowerInvariant());
                var remove = sshDialog.FindName("RemoveKeyButton") as System.Windows.FrameworkElement;
                Check($"key section ({(withKey ? "with" : "without")} a key): the remove button shows only with a key",
                    remove is not null && remove.IsVisible == withKey);
                var keyButtons = Descendants<System.Windows.Controls.Button>(keyPanel).Where(b => b.IsVisible && !ReferenceEquals(b, remove)).ToList();
                Check("key section: the three key buttons share one row",
                    keyButtons.Count == 3 && keyButtons.Select(b => Math.Round(b.TranslatePoint(new System.Windows.Point(0, 0), keyPanel).Y)).Distinct().Count() == 1);
            }
            // Checked only for the dialog without a key. The entry's own keepalive has to resolve
            // to the global default as well as read "Default (...)".
            if (!withKey && sshDialog.FindName("KeepAliveOption") is System.Windows.Controls.ComboBox keepAlive)
                Check($"SSH dialog: keepalive follows the default (got '{keepAlive.Text}')",
                    keepAlive.Text == $"Default ({AppSettings.KeepAliveLabel(AppServices.Settings.Current.SshKeepAliveSeconds)})"
                    && AppServices.Settings.Current.OptionsFor(ssh).SshKeepAliveSeconds == AppServices.Settings.Current.SshKeepAliveSeconds);
            sshDialog.Close();
        }
        // The master-password window, once with a weak and once with a strong password.
        foreach (var (pw, label) in new[] { ("abc", "weak"), ("tulip-river-cloud-42", "strong") })
        {
            var dlg = Services.Dialogs.CreateNewPasswordDialog("Create a password vault", "Choose a master password.",
                "Create vault", Core.Security.PasswordPolicy.Evaluate, "Not now");
            dlg.Window.Topmost = true;
            dlg.Window.Show();
            dlg.First.Password = pw;
            await Task.Delay(500);
            Capture(dlg.Window, $"master-password-{label}-{theme}.png".ToLowerInvariant());
            dlg.Window.Close();
        }
    }
    private async Task TestStartupList(MainWindow window)
    {
        // Two of its own, so that it does not depend on which connections happen to exist.
        var added = new List<Guid>();
        foreach (var item in new[]
        {
            new ConnectionEntry { Name = "Sample server", Host = "192.0.2.10", Group = "Self-test" },
            new ConnectionEntry { Name = "Shell box", Host = "192.0.2.11", Group = "Self-test", Protocol = ConnectionProtocol.Ssh, Username = "selftest" },
        })
            if (!AppServices.Connections.Items.Any(i => i.Name == item.Name)) { AppServices.Connections.Upsert(item); added.Add(item.Id); }
        // A copy of the settings from before the startup choice is changed, saved back once the
        // captures are done.
        var saved = AppServices.Settings.Current.Clone();
        var settings = window.OpenSettings();
        settings.Topmost = true;
        await Task.Delay(500);
        settings.SetStartupForTest(StartupBehavior.OpenSelected);
        await Task.Delay(300);
        settings.CheckStartupFolderForTest("Self-test");
        Check("startup list shows the connections", settings.StartupPanelForTest.Visibility == Visibility.Visible);
        // The first top-level item that has children, so that it can be expanded and its first
        // child hovered.
        var folder = settings.StartupTreeForTest.Items.OfType<System.Windows.Controls.TreeViewItem>()
            .FirstOrDefault(i => i.Items.Count > 0);
        if (folder is not null)
        {
            folder.IsExpanded = true;
            settings.Activate();
            await Task.Delay(400);
            await CheckTreeHover(settings.StartupTreeForTest, folder, (System.Windows.Controls.TreeViewItem)folder.Items[0],
                "startup list", "settings-startup-hover.png");
        }
        // Dark comes last, so later tests run in the dark theme.
        foreach (var theme in new[] { ThemePreference.Light, ThemePreference.Dark })
        {
            UseTheme(theme);
            await Task.Delay(1200);
            CaptureElement(settings.StartupPanelForTest, $"settings-startup-list-{theme}.png".ToLowerInvariant());
        }
        settings.Close();
        AppServices.Settings.Save(saved);
        foreach (var id in added) AppServices.Connections.Remove(id);
    }
    private async Task TestTakeover(MainWindow window, RdpSessionView view, ConnectionEntry entry)
    {
        // The server kicked this one connection out because the account connected from somewhere else.
        // Reconnecting would only take the other session out in turn, so the tab stays where it is and waits.
        window.OpenSession(entry, activate: false);
        await WaitFor(() => view.State == Views.SessionState.Connecting, seconds: 15);
        // Both counts are taken before the disconnect, so the checks below compare with them
        // instead of with absolute numbers.
        var connects = CountLog($"RDP connect to {TestHost}");
        var reconnects = CountLog("RDP reconnect to");
        view.SimulateDisconnectForTest(reason: 3, extendedCode: 5);
        Check("takeover shows the takeover panel",
            view.IsTakenOver && view.State == Views.SessionState.Disconnected
            && view.MainButtonTextForTest == "Take session back" && view.CloseTabButtonVisibleForTest);
        // Nothing is reconnecting in the background: no local activation scheduled one, and none did.
        window.OpenSession(entry, activate: false);
        view.OnActivated();
        view.OnDeactivated();
        view.OnActivated();
        // Long enough for a reconnect set off by the activation calls above to show up in the log.
        await Task.Delay(5000);
        Check("no automatic reconnect after reason 3/ext 5",
            CountLog($"RDP connect to {TestHost}") == connects
            && CountLog("RDP reconnect to") == reconnects
            && view.IsTakenOver && window.TabCount == 1);
        Capture(window, "main-taken-over.png");
        // Taking the session back throws the other one out again, so it happens on request, once.
        view.ClickMainButtonForTest();
        await WaitFor(() => CountLog($"RDP connect to {TestHost}") > connects, seconds: 15);
        Check("Take session back connects once",
            CountLog($"RDP connect to {TestHost}") == connects + 1 && !view.IsTakenOver);
        await Task.Delay(500);
        // An idle timeout is not a takeover.
        view.SimulateDisconnectForTest(reason: 3, extendedCode: 3);
        Check("idle timeout (3/3) is not treated as a takeover",
            !view.IsTakenOver && view.State == Views.SessionState.Failed && !view.CloseTabButtonVisibleForTest);
    }
    /// <summary>A point of the window on the screen in DIPs, the unit of SystemParameters.PrimaryScreenWidth.</summary>
    private static Point PointToScreen(Window window, Point point)
    {
        var pixels = window.PointToScreen(point);
        var dpi = VisualTreeHelper.GetDpi(window);
        return new(pixels.X / dpi.DpiScaleX, pixels.Y / dpi.DpiScaleY);
    }
    private static async Task Press(params byte[] keys)
    {
        // Flag 0 presses a key and flag 2 (KEYEVENTF_KEYUP) releases it. Keys are released in
        // reverse order, so the modifiers are still held when the last key goes up.
        foreach (var key in keys) keybd_event(key, 0, 0, nint.Zero);
        foreach (var key in Enumerable.Reverse(keys)) keybd_event(key, 0, 2, nint.Zero);
        await Task.Delay(700);
    }
    private async Task TestShortcuts(MainWindow window)
    {
        async Task ToTree(bool click)
        {
            // keybd_event types into whichever window is in the foreground, so the main window has
            // to be brought there first.
            SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(window).Handle);
            if (click)
            {
                var elementPoint = window.Tree.TranslatePoint(new Point(60, 10), window);
                var point = PointToScreen(window, elementPoint);
                // 0x8003 is an absolute move (0x8001) with the left button going down (0x0002), so the
                // press lands on the point rather than wherever the cursor is; 0x0004 lets it go.
                mouse_event(0x8003, (int)(point.X * 65535 / System.Windows.SystemParameters.PrimaryScreenWidth), (int)(point.Y * 65535 / System.Windows.SystemParameters.PrimaryScreenHeight), 0, 0);
                mouse_event(0x0004, 0, 0, 0, 0);
            }
            await Task.Delay(900);
        }
        // With no match given, the first owned window of type T is taken.
        Window? Owned<T>(Func<Window, bool>? match) where T : Window =>
            window.OwnedWindows.OfType<T>().FirstOrDefault(w => match?.Invoke(w) ?? true);
        // Whatever focus was left with, on the start screen and with no dialog at all, so that none of this
        // depends on an earlier test having happened to touch this.
        await ToTree(false);
        Log.Info($"Shortcut test: focus after startup is {System.Windows.Input.Keyboard.FocusedElement?.GetType().Name ?? "nowhere"}.");
        // And again after a dialog has closed: focus then has to be taken back, once the window is active again.
        foreach (var afterDialog in new[] { false, true })
        {
            var when = afterDialog ? "after a dialog closed" : "on the start screen";
            if (afterDialog)
            {
                // Queued before the message is shown, so it can still close the message if showing it
                // does not return until its window is closed.
                _ = window.Dispatcher.BeginInvoke(async () => { await Task.Delay(300); Owned<Window>(null)?.Close(); });
                Services.Dialogs.Message("Shortcut test", "Closes by itself.");
                await Task.Delay(500);
                SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(window).Handle);
                await Task.Delay(300);
            }
            else await ToTree(true);
            // The shortcut has to open its own dialog; nothing in this test builds one.
            await Press(VkControl, VkN);
            var dialog = Owned<ConnectionDialog>(null);
            Check($"Ctrl+N opens a new connection {when}", dialog is not null);
            dialog?.Close();
            await Task.Delay(400);
            await ToTree(!afterDialog);
            await Press(VkControl, VkShift, VkN);
            // Found by type name instead of by type.
            var folderDialog = Owned<Window>(w => w.GetType().Name == "FolderDialog");
            Check($"Ctrl+Shift+N opens a new folder {when}", folderDialog is not null);
            folderDialog?.Close();
            await Task.Delay(400);
            await ToTree(!afterDialog);
            await Press(VkControl, VkComma);
            var settingsWindow = Owned<SettingsWindow>(null);
            Check($"Ctrl+, opens Settings {when}", settingsWindow is not null);
            settingsWindow?.Close();
            await Task.Delay(400);
            await ToTree(!afterDialog);
            await Press(VkControl, VkF);
            Check($"Ctrl+F goes to the search box {when}", window.SearchBoxForTest.IsKeyboardFocusWithin);
            await ToTree(true);
            await Press(VkF11);
            // Read between the two presses, so one check covers switching on and switching off.
            var full = window.IsFullScreen;
            await Press(VkF11);
            Check($"F11 switches full screen on and off {when}", full && !window.IsFullScreen);
        }
        await ToTree(false);
    }
    private void TestVault()
    {
        var vault = AppServices.Vault;
        try
        {
            Check("vault lives in the self-test data folder", Path.GetFullPath(vault.FilePath).StartsWith(AppPaths.DataDirectoryOverride ?? "?", StringComparison.OrdinalIgnoreCase));
            // A new vault is made inside the self-test's own data folder.
            if (vault.Exists) File.Delete(vault.FilePath);
            // 18 random bytes encode to 24 Base64 characters with no padding, and the password
            // differs on every run.
            var master = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            var secretId = Guid.NewGuid();
            var swCreate = System.Diagnostics.Stopwatch.StartNew();
            vault.Create(master);
            var createMs = swCreate.ElapsedMilliseconds;
            vault.Save(secretId, "self-test-secret");
            vault.Lock();
            var swUnlock = System.Diagnostics.Stopwatch.StartNew();
            var ok = vault.Unlock(master);
            var unlockMs = swUnlock.ElapsedMilliseconds;
            // The times are put in the report line as information only; they are not checked
            // against a limit.
            Check($"vault v2 create/unlock round trip (Argon2id, create {createMs} ms, unlock {unlockMs} ms)", ok && vault.Get(secretId) == "self-test-secret" && !vault.RollbackDetected);
            // The encrypted file must not contain the secret.
            var json = File.ReadAllText(vault.FilePath);
            // These are text matches, so the format check depends on the exact spacing written,
            // such as one space after the colon in "version".
            Check("vault file is format 2 and holds no plain text", json.Contains("\"argon2id\"") && json.Contains("\"version\": 2") && !json.Contains("self-test-secret"));
            vault.Lock();
            // One character more than the real password.
            Check("wrong master password is refused", !vault.Unlock(master + "x"));
            // "short-pass" has 10 characters and has to be refused, while the 20-character
            // passphrase has to be accepted.
            Check("new master password rule refuses short ones", !Core.Security.PasswordPolicy.Evaluate("short-pass").IsAcceptable && Core.Security.PasswordPolicy.Evaluate("tulip-river-cloud-42").IsAcceptable);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed check instead of ending the run, so the vault tests
            // after this one still run.
            Check($"vault ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            // Locked whatever happened, so the next vault test starts from a locked vault.
            vault.Lock();
        }
    }
}
