using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RdpClient.Core.Models;
using RdpClient.Core.Settings;
using RdpClient.Core.Sftp;
using RdpClient.Core.Ssh;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Runs the SSH file manager scenario on an open window and records each result through Check.
    /// Any exception becomes one failed check, and the finally block always clears the credentials
    /// hook, even on the early return.
    /// </summary>
    private async Task TestFileManager(MainWindow window)
    {
        try
        {
            // Supply credentials so the SSH session never asks for them during the run.
            SshSessionView.TestCredentials = _ => ("selftest", "not-a-real-password");
            // The tab count from before the run is used twice: to wait for the new tab, and to
            // confirm that closing it brings the count back.
            var before = window.TabCount;
            var entry = new ConnectionEntry
            {
                Name = "Self-test SSH",
                Host = "127.0.0.1",
                Port = 1, // nothing listens on 127.0.0.1:1; the attempt fails fast
                Protocol = ConnectionProtocol.Ssh,
                Username = "selftest"
            };
            window.OpenSession(entry, remember: false);

            // Wait for the new tab to appear.
            await WaitFor(() => window.TabCount > before, seconds: 10);

            // The file manager: a button next to the tab close one, resizable sidebar, and an
            // empty state until the shell reaches (needs a shell, which this server lacks).
            var tabs = (TabControl)window.FindName("Tabs");
            var sshTab = tabs.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Tag is SshSessionView);
            // The SSH view is carried in the tab's Tag, so finding no view means the tab never
            // opened.
            var view = sshTab?.Tag as SshSessionView;
            if (view is null)
            {
                Check("SSH tab opens", false);
                return;
            }
            tabs.SelectedItem = sshTab;
            // The pause lets layout run, so ActualWidth below holds a measured value rather than
            // zero.
            await Task.Delay(500);
            var panel = view.FilesPanelForTest;
            Check("status bar shows the Files button for the SSH tab",
                window.FilesButtonVisibleForTest);
            Check("SSH tabs have no footer bar of their own",
                view.FindName("Footer") is null);
            Check("file manager starts hidden (setting off)",
                !view.IsFilesPanelOpen && !AppServices.Settings.Current.SftpPanelOpen);

            var fileManager = sshTab?.ContextMenu?.Items.OfType<MenuItem>()
                .FirstOrDefault(m => m.Name == "FileManagerItem");
            Check("tab menu has File manager",
                fileManager is not null && (string?)fileManager.Header == "File manager");
            // The Click event is raised directly, so no mouse input is involved.
            fileManager?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Task.Delay(300);
            Check("tab menu opens the file manager and remembers it",
                view.IsFilesPanelOpen && AppServices.Settings.Current.SftpPanelOpen &&
                (string?)fileManager?.Header == "Hide file manager");

            // A tolerance of 2 allows for layout rounding against the stored width.
            Check($"panel width comes from the settings ({panel.ActualWidth:0})",
                Math.Abs(panel.ActualWidth - AppServices.Settings.Current.SftpPanelWidth) < 2);
            await WaitFor(() => panel.PlaceholderTextForTest.Contains(
                "Connect", StringComparison.Ordinal), 20);
            Check($"without a connection the panel says so (\"{panel.PlaceholderTextForTest}\")",
                panel.PlaceholderTextForTest.Contains("Connect", StringComparison.Ordinal));
            Check("no SFTP connection is attempted while SSH isn't connected",
                CountLog("SFTP connected") == 0 && CountLog("SFTP connect failed") == 0);

            // A dropped SSH connection reconnects by itself (the same "Auto-reconnect" setting as
            // RDP), showing "Reconnecting (attempt N of M)…" instead of a plain failure, then
            // giving up once the attempts are used — here 127.0.0.1:1 never answers, so the
            // tab ends up like an ordinary lost connection.
            var attemptsBefore = AppServices.Settings.Current.RdpAutoReconnectAttempts;
            // With one attempt, the status reads "attempt 1 of 1" and the tab gives up after a
            // single failed try. The old value is put back after the reconnect checks.
            AppServices.Settings.Update(s => s.RdpAutoReconnectAttempts = 1);
            view.SimulateDropForTest("The connection was lost.",
                new SshCredentials("selftest", "not-a-real-password"));
            Check(
                $"a dropped SSH connection reconnects by itself (\"{view.ReconnectStatus}\")",
                view.ReconnectStatus == "Reconnecting (attempt 1 of 1)…" &&
                view.State == SessionState.Connecting);
            Check("the tab title shows it",
                MainWindow.TabTitleForTest(sshTab).Contains("Reconnecting (attempt 1 of 1)",
                    StringComparison.Ordinal));
            await Task.Delay(400);
            Capture(window, "ssh-reconnecting.png");
            // Waits up to 20 seconds for the single attempt against the closed port to end in
            // Failed.
            await WaitFor(() => view.State == SessionState.Failed, 20);
            Check($"... and gives up after the set number of attempts ({view.StatusTextForTest})",
                view.State == SessionState.Failed && view.ReconnectStatus == null &&
                view.StatusTextForTest.Contains("Reconnecting didn't work",
                    StringComparison.Ordinal));
            // Exactly one log line is expected, since only one reconnect round was started.
            Check("the reconnect attempt is logged",
                CountLog("reconnecting automatically (up to 1 attempts)") == 1);
            AppServices.Settings.Update(s => s.RdpAutoReconnectAttempts = attemptsBefore);

            // A fixed timestamp keeps the listing and its screenshots the same on every run.
            var mtime = new DateTime(2026, 12, 1, 9, 30, 0);
            panel.ShowListingForTest("/home/selftest", new List<RemoteEntry>
            {
                new("notes.txt", "/home/selftest/notes.txt", RemoteEntryKind.File, 2150, mtime, 0x1A4, false),
                new("backup-2026-12.tar.gz", "/home/selftest/backup-2026-12.tar.gz", RemoteEntryKind.File,
                    734_003_200, mtime.AddDays(-3), 0x1A4, false),
                new("deploy.sh", "/home/selftest/deploy.sh", RemoteEntryKind.File, 4_812,
                    mtime.AddDays(-1), 0x1ED, false),
                new("logs", "/home/selftest/logs", RemoteEntryKind.Directory, 4096, mtime, 0x1ED, false),
                new("www", "/home/selftest/www", RemoteEntryKind.SymbolicLink, 12, mtime, 0x1FF, true),
                new("projects", "/home/selftest/projects", RemoteEntryKind.Directory, 4096, mtime.AddDays(-10), 0x1C0, false),
                new(".bashrc", "/home/selftest/.bashrc", RemoteEntryKind.File, 3771,
                    mtime.AddDays(-90), 0x1A4, false),
                new("current", "/home/selftest/current", RemoteEntryKind.SymbolicLink, 9, mtime, 0x1FF, false)
            });
            await Task.Delay(300);
            // Eight entries go in, and only ".bashrc" starts with a dot, so 7 remain.
            Check("hidden files are left out by default",
                panel.ItemCountForTest == 7 && !panel.ItemNamesForTest.Contains(".bashrc"));
            // "www" is a symlink with the last flag true and is expected among the folders.
            // "current" has the flag false and is not.
            Check($"folders first, then files ({string.Join(", ", panel.ItemNamesForTest)})",
                panel.ItemNamesForTest.Take(3).SequenceEqual(new[] { "logs", "projects", "www" }));

            // Type a prefix into the path bar: folders whose names start with it are offered
            // (here right under /home/selftest), Down + Tab picks one.
            window.Activate();
            // A bare prefix is matched against folders of the listed directory. Only "projects"
            // starts with "pr", and files never count.
            var typed = await panel.TypePathForTest("pr");
            Check($"typing in the path bar offers matching folders ({string.Join(", ", typed)})",
                typed.SequenceEqual(new[] { "projects" }));
            typed = await panel.TypePathForTest("/home/selftest/");
            // Files such as "notes.txt" and "deploy.sh" must be left out, while the flagged
            // symlink "www" is offered.
            Check($"after a slash it offers that folder's subfolders, not files ({string.Join(", ", typed)})",
                typed.SequenceEqual(new[] { "logs", "projects", "www" }));
            // The first Down lands on "logs" and the second on "projects". Tab then accepts it and
            // appends a trailing slash.
            panel.PressPathKeyForTest(Key.Down);
            panel.PressPathKeyForTest(Key.Down);
            panel.PressPathKeyForTest(Key.Tab);
            Check($"Down, Down, Tab picks the second one (\"{panel.PathTextForTest}\")",
                panel.PathTextForTest == "/home/selftest/projects/");
            // Escape closes the completion popup so it doesn't cover later captures.
            panel.PressPathKeyForTest(Key.Escape);

            // Light and dark: the files panel and its context menu follow the theme, so both
            // are checked on the same items.
            foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
            {
                // The lowercase theme name goes into every screenshot file name.
                var name = theme.ToString().ToLowerInvariant();
                UseTheme(theme);
                await Task.Delay(800);
                Capture(window, $"ssh-files-{name}.png");
                CaptureElement(panel, $"files-panel-{name}.png");

                // The completion popup over the path bar.
                await panel.TypePathForTest("/home/selftest/");
                await Task.Delay(300);
                // The popup child can be absent, and then that capture is skipped.
                if (panel.CompletionPopupChildForTest is { } completion)
                    CaptureElement(completion, $"files-path-completion-{name}.png");
                panel.PressPathKeyForTest(Key.Escape);

                // Activate first: MenuItem skips its own mouse hover while another control
                // still has capture, which would leave a headless capture with no highlighted
                // item.
                window.Activate();
                foreach (var (file, open) in new (string, Func<ContextMenu?>)[]
                    {
                         ("files-menu-item", () => panel.OpenItemMenuForTest(true)),
                         ("files-menu-folder", () => panel.OpenItemMenuForTest(false)),
                         ("files-menu-more", panel.OpenMoreMenuForTest)
                    })
                {
                    var menu = open();
                    await Task.Delay(500);
                    CaptureElement(menu!, $"{file}-{name}.png");
                    CheckFont(file, menu!);
                    if (file == "files-menu-item")
                        Check("file menu has Download, Rename, Delete, Copy path, Upload, New folder",
                            new[]
                            {
                                "Download…", "Rename", "Delete", "Copy path", "Upload here…", "New folder"
                            }.All(header => menu!.Items.OfType<MenuItem>()
                                .Any(m => (m.Header as string) == header)));
                    // Each menu is closed before the next one opens, so only one shows in each
                    // capture.
                    menu!.IsOpen = false;
                    await Task.Delay(200);
                }

                // Progress + notice strips (a synthetic upload and a finished download).
                panel.ShowProgressForTest(new TransferProgress("Uploading",
                    "backup-2026-12.tar.gz", 300L << 20, 700L << 20, 0, 2));
                panel.ShowNoticeForTest("Downloaded 3 files (1.2 MB). Saved in C:\\Users\\you\\Downloads.",
                    "Open folder");
                await Task.Delay(400);
                CaptureElement(panel, $"files-panel-progress-{name}.png");
                // The strip is hidden so the next theme pass and the later checks start without
                // it.
                panel.HideProgressForTest();
            }

            // The status-bar Files button toggles it.
            window.ClickFilesButtonForTest();
            await Task.Delay(300);
            Check("status bar Files button hides the file manager and remembers it",
                !view.IsFilesPanelOpen && !AppServices.Settings.Current.SftpPanelOpen);
            window.ClickFilesButtonForTest();
            await Task.Delay(300);
            Check("status bar Files button shows it again", view.IsFilesPanelOpen);

            // An RDP tab has no files panel, so the Files button hides while one is active.
            window.ClickFilesButtonForTest();
            await Task.Delay(200);
            var rdpTab = tabs.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Tag is not SshSessionView);
            if (rdpTab is not null)
            {
                tabs.SelectedItem = rdpTab;
                await Task.Delay(300);
                Check("Files button is hidden for an RDP tab", !window.FilesButtonVisibleForTest);
                tabs.SelectedItem = sshTab; // back to the (never-connected) SSH tab for teardown
                await Task.Delay(300);
            }

            window.CloseTab(sshTab!, remember: false);
            await Task.Delay(300);
            Check("SSH tab closes cleanly", window.TabCount == before && CountLog("Unhandled") == 0);
            // This is only asserted when no tab is left or an RDP tab remains active, since
            // another SSH tab would keep the button visible.
            if (window.TabCount == 0 || rdpTab is not null)
                Check("Files button is hidden once no SSH tab is active",
                    !window.FilesButtonVisibleForTest);

            // "Always open file manager" with a fresh tab: the new SSH tab brings it up on its
            // own.
            AppServices.Settings.Update(s => s.SftpAlwaysOpen = true);
            window.OpenSession(entry, remember: false);
            // Waits on the connect log rather than TabCount. A count above two is taken as the new
            // tab's own attempt.
            await WaitFor(() => CountLog("SSH connect to 127.0.0.1") > 2, seconds: 10);
            var freshTab = tabs.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Tag is SshSessionView);
            await Task.Delay(300);
            // An automatic open must not change the remembered SftpPanelOpen setting.
            Check("with \"always open\" on, a new SSH tab shows the file manager",
                (freshTab?.Tag as SshSessionView)?.IsFilesPanelOpen == true &&
                !AppServices.Settings.Current.SftpPanelOpen); // auto, not remembered
            if (freshTab is not null)
                window.CloseTab(freshTab, remember: false);
            // The "always open" setting is turned off again so later runs start with it off.
            AppServices.Settings.Update(s => s.SftpAlwaysOpen = false);
            await Task.Delay(500);
        }
        catch (Exception ex)
        {
            // The exception type and message go into the check text so the failure shows its
            // cause.
            Check($"file manager ({ex.GetType().Name}: {ex.Message})", false);
        }
        finally
        {
            // Don't leave the credentials hook around after the scenario.
            SshSessionView.TestCredentials = null;
        }
    }
}
