using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RdpClient.Core.Models;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Checks run in a fixed order on one window, and the connect-log counts they expect (1 to 4)
    /// add up across the whole run, so reordering or dropping a step shifts every later threshold.
    /// </summary>
    private async Task TestReconnect(MainWindow window)
    {
        // Open RDP tab #1 against a host that never answers (TEST-NET-1, RFC 5737):
        // the attempt stays in Connecting until it times out, which is the window we need
        // to prove Connecting -> Connecting (Reconnect) -> Failed -> Reconnect.
        var entry = new ConnectionEntry { Name = "Self-test (TEST-NET)", Host = TestHost, Protocol = ConnectionProtocol.Rdp };
        window.OpenSession(entry, false);

        await WaitFor(() => CountLog($"RDP connect to {TestHost}") == 1, 15);
        Check("first connect attempt starts", CountLog($"RDP connect to {TestHost}") == 1);
        var firstTab = (window.FindName("Tabs") as TabControl ?? throw new InvalidOperationException("No tabs")).Items.OfType<TabItem>().First();
        var firstView = (RdpSessionView)firstTab.Tag;
        // Waits a while and counts again, so a second connect fired late by opening the tab is
        // caught and not just missed by the first wait.
        await Task.Delay(TimeSpan.FromMilliseconds(1500));
        Check("opening a tab connects exactly once", CountLog($"RDP connect to {TestHost}") == 1 && CountLog("RDP control created") == 1);
        Capture(window, "main-connecting.png");

        window.ReconnectTab(firstTab);
        await WaitFor(() => CountLog($"RDP connect to {TestHost}") == 2, 15);
        Check("Reconnect while connecting starts a new attempt", CountLog($"RDP connect to {TestHost}") == 2);
        Check("Reconnect created a fresh RDP control", CountLog("RDP control created") >= 2);
        Check("state is Connecting after Reconnect", firstView.State == SessionState.Connecting);

        // The message carries the actual state, so a wait that runs out still shows where the
        // session got stuck.
        await WaitFor(() => firstView.State == SessionState.Failed, 120);
        Check($"unreachable host ends in Failed (was {firstView.State})", firstView.State == SessionState.Failed);
        window.ReconnectTab(firstTab);
        await WaitFor(() => CountLog($"RDP connect to {TestHost}") == 3, 15);
        Check("Reconnect after failure starts a new attempt", CountLog($"RDP connect to {TestHost}") == 3);

        // Opening the same machine again - the same entry a second time, or a *different*
        // entry that resolves to the same host - replaces the tab: one connect per open,
        // never a duplicate session.
        window.OpenSession(entry, false);
        Check("opening the same RDP entry again keeps one tab", window.TabCount == 1);
        // The host is padded with spaces and upper-cased, so this only passes if host matching
        // ignores surrounding whitespace and case.
        var twin = new ConnectionEntry { Name = "Same machine, other entry", Host = " " + TestHost.ToUpperInvariant() + " ", Protocol = ConnectionProtocol.Rdp };
        window.OpenSession(twin, false);
        Check("a second entry for the same RDP machine replaces the tab", window.TabCount == 1);
        // The replaced tab holds a new view, so later checks must follow it rather than firstView.
        var current = window.FindName("Tabs") is TabControl tabs ? (RdpSessionView)tabs.Items.OfType<TabItem>().First().Tag : firstView;
        await WaitFor(() => CountLog($"RDP connect to {TestHost}") == 4 && current.State == SessionState.Failed, 120);
        Check($"one connect per open/reconnect action (4 expected, got {CountLog($"RDP connect to {TestHost}")})", CountLog($"RDP connect to {TestHost}") == 4);
        // The count is at least 4 because every connect line so far should carry the setting.
        Check("connect line carries the auto-reconnect setting", CountLog($"autoReconnect={AppServices.Settings.Current.RdpAutoReconnectAttempts}") >= 4);

        // Takeover detection (reason 3/5) on the replaced session.
        await TestTakeover(window, current, twin);

        // Send Ctrl+Alt+Del: these checks confirm it's wired into the tab menu and refuses,
        // without throwing, on a session that isn't connected.
        var tab = window.FindName("Tabs") is TabControl menuTabs ? menuTabs.Items.OfType<TabItem>().First() : null;
        var cadItem = tab?.ContextMenu?.Items.OfType<MenuItem>()
            .FirstOrDefault(i => i.Name == "SendCtrlAltDelItem");
        Check("tab menu has Send Ctrl+Alt+Del", cadItem is not null && (string)cadItem.Header == "Send Ctrl+Alt+Del");
        Check($"Send Ctrl+Alt+Del is disabled while not connected (state {current.State})", cadItem is not null && cadItem.IsEnabled == false && current.CanSendCtrlAltDel == false);
        bool result = true, threw = false;
        // result starts true, so the check passes only if the call really returns false.
        try { result = current.SendCtrlAltDel(); } catch (Exception) { threw = true; }
        Check("Send Ctrl+Alt+Del on a session that isn't connected does nothing and doesn't throw", result == false && threw == false);
        Check("no unhandled exceptions logged", CountLog("Unhandled") == 0);

        // The classifier must be specific: a takeover (3/5) and an idle timeout (3/3) are
        // shown with their reason, while a remote logoff / our own disconnect stay normal.
        Check("replaced by another connection (3/5) is shown with its reason", RdpClient.Rdp.RdpSessionControl.IsUserInitiated(3, 5, false) == false);
        Check("server idle timeout (3/3) is shown with its reason", RdpClient.Rdp.RdpSessionControl.IsUserInitiated(3, 3, false) == false);
        // 3/12 counts as a normal end while 3/3 and 3/5 do not, so reason 3 alone doesn't decide
        // the outcome; the subcode does.
        Check("remote logoff (2) and our own disconnect (1) are normal ends", RdpClient.Rdp.RdpSessionControl.IsUserInitiated(2, 0, false) && RdpClient.Rdp.RdpSessionControl.IsUserInitiated(1, 0, true) && RdpClient.Rdp.RdpSessionControl.IsUserInitiated(3, 12, false));
    }
}
