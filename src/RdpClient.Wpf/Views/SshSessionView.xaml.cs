using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Settings;
using RdpClient.Core.Ssh;
using RdpClient.Wpf.Services;
using Renci.SshNet.Common;

namespace RdpClient.Wpf.Views;

/// <summary>
/// A tab showing an SSH session: a terminal page hosted in a <see cref="WebView2"/>,
/// wired to an <see cref="SshTerminalSession"/>. The page is loaded from a virtual host mapped
/// to the Assets\Terminal folder next to the executable.
/// </summary>
public partial class SshSessionView : UserControl, ISessionView, IDisposable
{
    private const string VirtualHost = "terminal.rdpclient.local";

    /// <summary>
    /// When the vault was locked for this connection's key or password, the status panel offers
    /// "Unlock" instead of "Reconnect".
    /// </summary>
    private bool _vaultLockedNotice;

    private SshTerminalSession? _session;
    private bool _webViewReady;
    private bool _terminalReady;
    private bool _connectRequested;
    private bool _initializing;
    private bool _disposed;
    private SessionLogWriter? _sessionLog;
    private SshCredentials? _lastCredentials;
    private bool _hostKeyRejected;

    internal static Func<ConnectionEntry, (string, string)>? TestCredentials { get; set; }

    internal SftpPanel FilesPanelForTest => FilesPanel;

    internal string StatusTextForTest => StatusText.Text;

    internal bool VaultLockedNoticeVisibleForTest => _vaultLockedNotice
        && StatusBar.Visibility == Visibility.Visible
        && CloseTabButton.Visibility == Visibility.Visible;

    internal bool StartedAutomatically { get; set; }

    /// <summary>
    /// The open session log, or <c>null</c> while logging is off (see
    /// <see cref="ConnectionOptions.SessionLog"/>).
    /// </summary>
    public string? SessionLogPath => _sessionLog?.FilePath;

    /// <summary>
    /// Returns null when logging is off or the file cannot be opened; the failure is only logged,
    /// and the session goes ahead without a log.
    /// </summary>
    private SessionLogWriter? StartSessionLog()
    {
        ConnectionOptions options = Options;
        if (!options.SessionLog)
        {
            return null;
        }
        try
        {
            SessionLogWriter writer = SessionLogWriter.Start(options.SessionLogFolder, Entry.Host, DateTime.Now);
            Log.Info($"SSH session log started: {System.IO.Path.GetFileName(writer.FilePath)}");
            return writer;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            Log.Error($"Could not start the SSH session log for {Entry.Host}.", ex);
            return null; // the session proceeds without a log
        }
    }

    private void StopSessionLog(SessionLogWriter? writer, bool deleteIfEmpty = false)
    {
        if (writer is null)
        {
            return;
        }
        // Only clear the field if it still holds this writer. A late close from an older session
        // then leaves the newer session's log and its indicator alone.
        if (_sessionLog == writer)
        {
            _sessionLog = null;
            StateChanged?.Invoke(this, EventArgs.Empty);   // the log indicator hides
        }
        // The writer is disposed off the UI thread so flushing and closing the file never blocks
        // the tab.
        _ = Task.Run(async () =>
        {
            await writer.DisposeAsync();
            if (writer.Error is { } writeIssue)
            {
                Log.Info($"SSH session log {System.IO.Path.GetFileName(writer.FilePath)} stopped early: {writeIssue}");
            }
            try
            {
                // An empty log is not worth keeping.
                if (deleteIfEmpty && new FileInfo(writer.FilePath).Length == 0)
                {
                    File.Delete(writer.FilePath);
                }
            }
            catch (IOException) { }
        });
    }

    public string? ReconnectStatus { get; private set; }
    private TerminalHighlighter _highlighter = new(TerminalHighlight.Standard);
    private uint _cols = 120;
    private uint _rows = 30;

    public string ConnectionLabel { get; private set; } = "";

    public SshSessionView(ConnectionEntry entry)
    {
        Entry = entry;
        InitializeComponent();
        Loaded += OnLoaded;
        AppServices.Settings.Changed += OnSettingsChanged;
        AppServices.Connections.Changed += OnSettingsChanged;
        ApplyTerminalBackground();
        // Closing from the panel's own button counts as a user choice and is saved.
        FilesPanel.CloseRequested += (_, _) => SetFilesPanel(false, save: true);
        ConnectionLabel = string.IsNullOrWhiteSpace(entry.Username)
            ? $"{entry.Host}:{entry.EffectivePort}"
            : $"{entry.Username}@{entry.Host}:{entry.EffectivePort}";
        // save: false, so opening a tab with the per-connection option does not overwrite the
        // global SftpPanelOpen preference.
        SetFilesPanel(Options.OpenFileManager, save: false);
    }

    // SFTP side panel

    public event EventHandler? FilesPanelChanged;

    public bool IsFilesPanelOpen => FilesPanel.Visibility == Visibility.Visible;

    public void ToggleFilesPanel() => SetFilesPanel(!IsFilesPanelOpen, save: true);

    private void SetFilesPanel(bool open, bool save)
    {
        double width = AppServices.Settings.Current.SftpPanelWidth;
        FilesPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        FilesSplitter.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // An open panel is clamped to 220–1200 pixels. A closed one gets width 0 and an unbounded
        // MaxWidth so the stored width has no effect.
        FilesColumn.MinWidth = open ? 220 : 0;
        FilesColumn.MaxWidth = open ? 1200 : double.PositiveInfinity;
        FilesColumn.Width = open ? new GridLength(width) : new GridLength(0);

        // Settings are written only on an actual change, so toggling to the current state raises
        // no Settings.Changed.
        if (save && AppServices.Settings.Current.SftpPanelOpen != open)
        {
            AppServices.Settings.Update(s => s.SftpPanelOpen = open);
        }
        FilesPanelChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnFilesSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Rounded, and saved only when it moves by at least one pixel. Sub-pixel drags (e.g. 412.4
        // to 412) and a collapsed column (0) are not written.
        double width = Math.Round(FilesColumn.ActualWidth);
        if (width > 0 && Math.Abs(width - AppServices.Settings.Current.SftpPanelWidth) >= 1)
        {
            AppServices.Settings.Update(s => s.SftpPanelWidth = width);
        }
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Applied on the tab's dispatcher, since the settings and connection stores may raise
        // Changed from another thread.
        _ = Dispatcher.InvokeAsync(ApplyTerminalSettings);
    }

    /// <summary>
    /// The entry is looked up again by Id so edits saved since the tab opened apply. A connection
    /// not in the store falls back to the entry the tab was created with.
    /// </summary>
    private ConnectionOptions Options => AppServices.Settings.Current.OptionsFor(AppServices.Connections.Find(Entry.Id) ?? Entry);
    private bool LightTerminal => Options.TerminalColors == TerminalColorScheme.Light;

    /// <summary>
    /// Sets the background under the terminal too, so the strip the terminal does not cover
    /// — the scrollbar, any remainder after fitting whole rows — is not black on a light tab.
    /// </summary>
    private void ApplyTerminalBackground()
    {
        // Same colors as the terminal page's schemes, so the uncovered strip matches it.
        System.Drawing.Color color = LightTerminal
            ? System.Drawing.Color.FromArgb(0xFA, 0xFA, 0xFA)
            : System.Drawing.Color.FromArgb(0x0C, 0x0C, 0x0C);
        Terminal.DefaultBackgroundColor = color;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
    }

    /// <summary>
    /// Relays every preference that affects an open session: the font and color scheme to the
    /// terminal page, the highlight preset to the output filter and the keep-alive to the
    /// session. Saving settings with this tab open applies all of them with no reconnect.
    /// </summary>
    private void ApplyTerminalSettings()
    {
        if (_disposed)
        {
            return;
        }
        ApplyTerminalBackground();
        ConnectionOptions options = Options;
        _highlighter.Preset = options.TerminalHighlight;
        if (_session is { } session)
        {
            session.KeepAlive = SshKeepAlive.Interval(options.SshKeepAliveSeconds);
        }
        // Dropped by Post until the page is ready; the "ready" handler calls this again so the
        // page still gets the settings.
        Post(new
        {
            type = "settings",
            fontFamily = options.TerminalFontFamily,
            fontSize = options.TerminalFontSize,
            scheme = options.TerminalColors == TerminalColorScheme.Light ? "light" : "dark",
        });
    }

    /// <summary>
    /// Output passes through the highlighter, which can hold back an incomplete last line until
    /// more text or the flush timer completes it.
    /// </summary>
    private void WriteOutput(string text)
    {
        if (_disposed)
        {
            return;
        }
        string highlighted = _highlighter.Process(text);
        if (highlighted.Length > 0)   // a pending partial line emits nothing yet
        {
            Post(new { type = "output", data = highlighted });
        }
        if (_highlighter.HasPending)
        {
            // Nothing follows to complete the partial line, so emit it once the output
            // it is waiting on has stopped arriving.
            _highlightFlush ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(30), DispatcherPriority.Normal,
                (_, _) => FlushHighlighter(), Dispatcher);
            // Stop then Start restarts the countdown, so the flush fires 30 ms after the last
            // chunk, not after the first. Chunks at 0, 20 and 40 ms flush at about 70 ms.
            _highlightFlush.Stop();
            _highlightFlush.Start();
        }
    }

    private DispatcherTimer? _highlightFlush;

    private void FlushHighlighter()
    {
        _highlightFlush?.Stop();
        string rest = _highlighter.Flush();
        if (rest.Length > 0 && !_disposed)
        {
            Post(new { type = "output", data = rest });
        }
    }

    internal TerminalHighlight HighlightPresetForTest => _highlighter.Preset;

    internal void FeedOutputForTest(string text)
    {
        WriteOutput(text);
        FlushHighlighter();
    }

    public ConnectionEntry Entry { get; }
    public SessionState State { get; private set; } = SessionState.Idle;

    // ISessionView

    public event EventHandler? StateChanged;

    /// <summary>
    /// Before the page reports its size, the request is only remembered, so the shell never opens
    /// at the default 120×30 by mistake.
    /// </summary>
    public void Connect()
    {
        if (_disposed)
        {
            return;
        }
        if (!_terminalReady)
        {
            _connectRequested = true;   // wait for the terminal page to report its size
            return;
        }
        _connectRequested = false;
        _ = ConnectCoreAsync();
    }

    public void Disconnect()
    {
        StopAutoReconnect();
        SshTerminalSession? session = _session;
        _session = null;
        session?.Dispose();            // ends the shell channel and closes the socket
        StopSessionLog(_sessionLog);   // closes the file without waiting on the UI thread
        FilesPanel.SessionClosed();

        // Only an active session turns into Disconnected. A Failed or Idle message already on
        // screen stays.
        if (State is SessionState.Connecting or SessionState.Connected)
        {
            SetState(SessionState.Disconnected, "Disconnected.");
        }
    }

    public void Reconnect()
    {
        if (_disposed)
        {
            return;
        }
        Log.Info($"SSH reconnect to {Entry.Host}:{Entry.EffectivePort} requested.");
        // Disconnect cancels any automatic reconnect and leaves Connecting, so ConnectCoreAsync's
        // Connecting guard does not swallow this connect.
        Disconnect();
        Connect();
    }

    public void OnActivated()
    {
        if (_terminalReady)
        {
            Terminal.Focus();
            Post(new { type = "focus" });
        }
    }

    public void OnDeactivated()
    {
    }

    // WebView2

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires each time the tab is shown again; the flags keep the WebView2 from being
        // set up twice or while it is starting.
        if (_webViewReady || _initializing || _disposed)
        {
            return;
        }
        _initializing = true;
        try
        {
            await Terminal.EnsureCoreWebView2Async();
            Terminal.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            CoreWebView2 core = Terminal.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // Only clipboard reads are granted, for pasting; every other permission request keeps
            // its default state.
            core.PermissionRequested += (_, args) =>
            {
                if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                {
                    args.State = CoreWebView2PermissionState.Allow;
                }
            };
            core.WebMessageReceived += OnWebMessage;
            string root = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Terminal");
            // The host name here must match the one in the Navigate URL, or the page does not
            // load.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, root, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate($"https://{VirtualHost}/terminal.html");
            // Set only after Navigate, so Post sends nothing to a WebView2 that is still starting.
            _webViewReady = true;
        }
        catch (Exception ex)
        {
            Log.Error("WebView2 terminal failed to start.", ex);
            SetState(SessionState.Failed, "The terminal could not start. Is the Microsoft Edge WebView2 Runtime installed? " + ex.Message);
        }
        finally
        {
            _initializing = false;
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        JsonElement msg;
        try
        {
            // Clone detaches the element from the document, which is disposed at the end of this
            // block.
            using (JsonDocument doc = JsonDocument.Parse(args.WebMessageAsJson))
            {
                msg = doc.RootElement.Clone();
            }
        }
        catch (JsonException)
        {
            return;
        }
        if (!msg.TryGetProperty("type", out JsonElement type))
        {
            return;
        }

        switch (type.GetString())
        {
            case "ready":
                // The size is read before _terminalReady is set, so the connect below opens the
                // shell at the page's real size.
                ReadSize(msg);
                _terminalReady = true;
                ApplyTerminalSettings();
                // The first "ready" of a fresh tab (Idle) starts the connection. A later one while
                // connected only resends size and settings.
                if (_connectRequested || State == SessionState.Idle)
                {
                    Connect();
                }
                break;

            case "input":
                if (msg.TryGetProperty("data", out JsonElement data) && data.GetString() is { } text)
                {
                    // Keystrokes typed while connecting or after a close are dropped, not queued.
                    if (_session is { IsConnected: true } session)
                    {
                        session.Send(text);
                    }
                    else if ((State == SessionState.Disconnected || State == SessionState.Failed || State == SessionState.Idle)
                             && text == "\r")
                    {
                        // A closed session keeps the terminal readable; pressing Enter reconnects.
                        Connect();
                    }
                }
                break;

            case "resize":
                ReadSize(msg);
                _session?.Resize(_cols, _rows);
                break;

            case "openLink":
                // Clickable terminal links: scheme-filtered, then handed to the user's browser.
                if (msg.TryGetProperty("url", out JsonElement url))
                {
                    // A non-string url is passed on as null.
                    OpenLink(url.ValueKind == JsonValueKind.String ? url.GetString() : null);
                }
                break;
        }
    }

    private static void OpenLink(string? text)
    {
        if (!TerminalLinks.TryGetOpenableUrl(text, out Uri? uri) || uri is null)
        {
            Log.Warn("Terminal link not opened: only http and https addresses are allowed.");
            return;
        }
        try
        {
            // With UseShellExecute, Start may return null; any returned process handle is disposed
            // right away.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,   // the default browser
            })?.Dispose();
            Log.Info("Terminal link opened: " + TerminalLinks.ForLog(uri) + ".");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn("Terminal link " + TerminalLinks.ForLog(uri) + " could not be opened: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing, zero or non-integer value keeps the previous size, so the session never gets 0
    /// columns or rows.
    /// </summary>
    private void ReadSize(JsonElement msg)
    {
        if (msg.TryGetProperty("cols", out JsonElement cols) && cols.TryGetUInt32(out uint c) && c > 0)
        {
            _cols = c;
        }
        if (msg.TryGetProperty("rows", out JsonElement rows) && rows.TryGetUInt32(out uint r) && r > 0)
        {
            _rows = r;
        }
    }

    private async Task ConnectCoreAsync()
    {
        // Stops a second user connect while one is in flight. The automatic reconnect calls
        // StartSessionAsync directly and is not affected.
        if (State == SessionState.Connecting)
        {
            return;
        }
        // The old session's close callback, if still queued, is ignored by OnSessionClosed once
        // _session no longer points to it.
        _session?.Dispose();
        _session = null;
        // The test hook skips the vault, the prompts and the host-key retry.
        if (TestCredentials is { } stub)
        {
            (string user, string pass) = stub(Entry);
            await StartSessionAsync(new SshCredentials(user, pass, null, null), retryOnPassphrase: false);
            return;
        }

        VaultUi.EnsureUnlockedForConnect(StartedAutomatically);
        // Cleared after the first attempt, so later connects from this tab count as started by the
        // user.
        StartedAutomatically = false;
        // A vault that exists but stays locked fails with the Unlock notice; without a vault,
        // stored secrets are simply absent.
        if (AppServices.Vault.Exists && !AppServices.Vault.IsUnlocked)
        {
            SetState(SessionState.Failed, Entry.UsePrivateKey
                ? "The password vault is locked. Unlock it to use this connection's stored key."
                : "The password vault is locked. Unlock it to use this connection's saved password.", vaultLocked: true);
            return;
        }
        // The current stored entry is used so edits made since the tab opened apply.
        var stored = AppServices.Connections.Find(Entry.Id) ?? Entry;
        ConnectionLogin login = AppServices.Vault.LoginFor(stored);
        string? userName = login.UserName;
        string? secret = login.Password;   // password, or the key passphrase for a key login
        string? privateKey = null;

        if (stored.UsePrivateKey)
        {
            privateKey = AppServices.Vault.PrivateKeyFor(stored);
            if (privateKey is null)
            {
                SetState(SessionState.Failed, "This connection uses a private key, but none is stored in the vault. Edit the connection and import the key again.");
                return;
            }
        }

        // A key login may legitimately have no passphrase; a password login needs its password.
        bool needsCredentials = (privateKey is null && secret is null)
            || string.IsNullOrWhiteSpace(userName);

        if (needsCredentials)
        {
            // Offered as managed only for a stored connection that does not use a shared login.
            bool managed = AppServices.Connections.Find(Entry.Id) is not null && login.SharedName is null;
            CredentialPromptResult? prompt = Dialogs.PromptCredentials(
                "Connect to " + Entry.DisplayName, Entry.Host,
                userName, managed,
                privateKey is not null ? "Key passphrase (leave empty if none)" : "Password");
            if (prompt is null)
            {
                // Idle rather than Failed: the status bar stays hidden and only a terminal line is
                // shown.
                SetState(SessionState.Idle, "Connection cancelled. Press Enter to try again.");
                return;
            }
            userName = prompt.UserName;
            secret = prompt.Password;
            if (prompt.Save)
            {
                SaveCredentials(userName, secret);
            }
        }
        if (string.IsNullOrWhiteSpace(userName))
        {
            SetState(SessionState.Failed, "A user name is required for SSH.");
            return;
        }

        // For a key login the secret is the key's passphrase and may be null; otherwise it is the
        // password.
        SshCredentials credentials = privateKey is not null
            ? new SshCredentials(userName, null, privateKey, secret)
            : new SshCredentials(userName, secret, null, null);
        await StartSessionAsync(credentials, retryOnPassphrase: true);
    }

    /// <summary>
    /// Opens a session with the given credentials and returns the connect failure, if any.
    /// Separated from the prompting so the automatic reconnect can retry with the SAME
    /// credentials without asking again; an automatic attempt never asks about a host key.
    /// </summary>
    private async Task<Exception?> StartSessionAsync(SshCredentials credentials, bool retryOnPassphrase,
        bool automatic = false)
    {
        if (!automatic)
        {
            // Shows the attempt and arms ConnectCoreAsync's guard against a second connect.
            SetState(SessionState.Connecting, $"Connecting to {Entry.Host}…");
        }
        // Each attempt opens its own log. The writer is captured per attempt, so closes and
        // failures stop only the file they opened.
        SessionLogWriter? sessionLog = StartSessionLog();   // null when logging is off / the file can't be opened
        Action stopSessionLog = () => StopSessionLog(sessionLog);
        Func<HostKeyPrompt, bool> hostKeyDecision = automatic
            ? _ =>
            {
                // Nobody is there to answer; AutoReconnect stops on this.
                _hostKeyRejected = true;
                return false;
            }
            : ConfirmHostKey;
        // The shared known-hosts store: a second instance would drop hosts trusted through the other.
        var session = new SshTerminalSession(Entry, credentials, AppServices.KnownHosts, hostKeyDecision)
            { KeepAlive = SshKeepAlive.Interval(Options.SshKeepAliveSeconds) };
        session.OutputReceived += text =>
        {
            // Raw channel text, optionally mirrored to the session log file.
            sessionLog?.Write(text);
            // Runs on the backend's thread. The log gets text in arrival order; the
            // terminal gets it through the dispatcher.
            _ = Dispatcher.InvokeAsync(() => WriteOutput(text));
        };
        session.Closed += error =>
        {
            // Both are queued at the same priority and run in this order, so the log stops
            // before the close is handled.
            _ = Dispatcher.InvokeAsync(stopSessionLog);
            _ = Dispatcher.InvokeAsync(() => OnSessionClosed(session, error));
        };
        _session = session;
        _sessionLog = sessionLog;
        try
        {
            await session.ConnectAsync(_cols, _rows);
            // Disconnect or a newer connect replaced this attempt while it ran (disposing does not
            // abort ConnectAsync): its late result must not touch the newer session or the state.
            if (_session != session)
            {
                return null;
            }
            // Set only after a successful connect, so the automatic reconnect reuses credentials
            // that actually worked.
            _lastCredentials = credentials;
            SetState(SessionState.Connected, $"Connected to {Entry.Host}.");
            FilesPanel.SessionConnected(session.CreateSftpBrowser);
            return null;
        }
        catch (Exception ex) when (_session != session)
        {
            // Replaced while it ran, as above.
            session.Dispose();
            StopSessionLog(sessionLog, deleteIfEmpty: true);
            return ex;
        }
        // A protected key with no passphrase stored gets the same passphrase prompt.
        catch (Exception e) when (e is SshAuthenticationException or SshPassPhraseNullOrEmptyException)
        {
            session.Dispose();
            _session = null;
            StopSessionLog(sessionLog, deleteIfEmpty: true);
            bool keyLogin = credentials.PrivateKey is not null;
            // The retry passes retryOnPassphrase: false, so at most one extra prompt follows a
            // rejection. Automatic attempts never prompt.
            if (retryOnPassphrase)
            {
                // A rejected password or key passphrase gets one more prompt before the attempt ends.
                CredentialPromptResult? prompt = Dialogs.PromptCredentials(
                    "Authentication failed", Entry.Host, credentials.UserName,
                    // As for the first prompt: a shared login would never read a secret saved here.
                    AppServices.Connections.Find(Entry.Id) is { } stored && AppServices.Vault.LoginFor(stored).SharedName is null,
                    keyLogin ? "Key passphrase" : "Password");
                if (prompt is not null)
                {
                    if (prompt.Save)
                    {
                        SaveCredentials(prompt.UserName, prompt.Password);
                    }
                    string secretName = keyLogin ? "passphrase" : "password";
                    Log.Info($"SSH {secretName} retry for {Entry.Host} after authentication failed.");
                    SshCredentials retried = keyLogin
                        ? new SshCredentials(prompt.UserName, null, credentials.PrivateKey, prompt.Password)
                        : new SshCredentials(prompt.UserName, prompt.Password, null, null);
                    return await StartSessionAsync(retried, retryOnPassphrase: false, automatic: automatic);
                }
            }
            // The server's message is replaced by a fixed one. AutoReconnect checks this exception
            // type to stop retrying.
            SshAuthenticationException ex = new(
                keyLogin
                    ? "The server rejected the user name or private key."
                    : "The server rejected the user name or password.");
            SetState(SessionState.Failed, ex.Message);
            return ex;
        }
        catch (Exception ex)
        {
            session.Dispose();
            _session = null;
            StopSessionLog(sessionLog, deleteIfEmpty: true);
            SetState(SessionState.Failed, ex.Message);
            return ex;
        }
    }

    private CancellationTokenSource? _autoReconnect;

    /// <summary>
    /// Retries a session whose connection dropped on its own, with the credentials that last
    /// connected. A reconnect gets a fresh shell, not the old one.
    /// </summary>
    private async void AutoReconnect(string error)
    {
        // The RDP reconnect-attempts setting also governs SSH. Zero disables automatic reconnects.
        int max = AppServices.Settings.Current.RdpAutoReconnectAttempts;
        SshCredentials? credentials = _lastCredentials;
        if (max <= 0 || credentials is null || _disposed)
        {
            SetState(SessionState.Failed, error + " Press Enter to reconnect.");
            return;
        }
        // Cancels any loop still running from an earlier drop, so only one runs at a time.
        StopAutoReconnect();
        _hostKeyRejected = false;   // only a refusal in this loop stops it
        CancellationTokenSource cts = new();
        _autoReconnect = cts;
        Log.Info($"SSH connection to {Entry.Host}:{Entry.EffectivePort} dropped ({error}); "
                 + $"reconnecting automatically (up to {max} attempts).");
        Post(new { type = "status", text = "Connection lost: " + error });

        Exception? last = null;
        for (int attempt = 1; attempt <= max; attempt++)
        {
            ReconnectStatus = $"Reconnecting (attempt {attempt} of {max})…";
            SetState(SessionState.Connecting, ReconnectStatus);
            Post(new { type = "status", text = ReconnectStatus });

            try
            {
                // The first attempt also waits, using ReconnectSchedule's delay for attempt 1.
                await Task.Delay(ReconnectSchedule.DelayBefore(attempt), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (cts.IsCancellationRequested || _disposed)
            {
                return;
            }

            last = await StartSessionAsync(credentials, retryOnPassphrase: false, automatic: true);
            // Disconnect or Dispose cancelled the loop during the attempt. Cancelling does not
            // abort the attempt itself, only stops the loop afterwards.
            if (cts.IsCancellationRequested)
            {
                return;   // the tab was closed/Disconnect while connecting; leave its state alone
            }
            // Both checks are needed: a null result alone does not show that the session is still
            // connected.
            if (last is null && State == SessionState.Connected)
            {
                Log.Info($"SSH reconnected to {Entry.Host}:{Entry.EffectivePort} (attempt {attempt}).");
                _autoReconnect = null;
                ReconnectStatus = null;
                return;
            }
            // No point hammering with the same credentials, or past a host key that needs a
            // human decision.
            if (last is SshAuthenticationException || _hostKeyRejected)
            {
                break;
            }
        }
        _autoReconnect = null;
        ReconnectStatus = null;
        string detail = _hostKeyRejected ? "the server's host key is no longer the trusted one"
            : last is SshAuthenticationException ? "sign-in was refused"
            : last?.Message ?? "no connection";
        SetState(SessionState.Failed,
            error + " Reconnecting didn't work (" + detail + "). Press Enter to try again.");
    }

    private void StopAutoReconnect()
    {
        // Cancel only takes effect at the loop's next check.
        _autoReconnect?.Cancel();
        _autoReconnect = null;
        ReconnectStatus = null;
    }

    /// <summary>
    /// Test-only entry into the drop reconnect path (production triggers it from
    /// OnSessionClosed). The credentials stand in for "a login that connected once".
    /// </summary>
    internal void SimulateDropForTest(string error, SshCredentials credentials)
    {
        _lastCredentials = credentials;
        AutoReconnect(error);
    }

    private void SaveCredentials(string userName, string secret)
    {
        // The stored copy: this tab's own is stale once the connection was saved again (edited, its key moved).
        var stored = AppServices.Connections.Find(Entry.Id) ?? Entry;
        if (string.IsNullOrWhiteSpace(stored.Username) && !string.IsNullOrWhiteSpace(userName))
        {
            stored.Username = userName;
            AppServices.Connections.Upsert(stored);
        }
        VaultUi.TrySave(Entry.Id, secret);
    }

    /// <summary>
    /// Asks the human to decide about an unrecognized or changed host key. Runs on the
    /// backend's thread, so it hops to the UI thread and blocks until answered.
    /// An unknown host gets a fingerprint-confirmation dialog; a changed key is a warning.
    /// </summary>
    private bool ConfirmHostKey(HostKeyPrompt prompt)
    {
        try
        {
            // Dispatcher.Invoke blocks the backend's thread until the dialog is answered. Any
            // failure counts as a refusal, so the key is not trusted.
            return Dispatcher.Invoke(() => ShowHostKeyDialog(prompt));
        }
        catch (Exception ex)
        {
            Log.Error("Host key prompt failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// The host-key modal, kept separate from <see cref="ConfirmHostKey"/>'s Dispatcher
    /// bridge so tests can call it directly.
    /// </summary>
    internal static bool ShowHostKeyDialog(HostKeyPrompt prompt)
    {
        bool changed = prompt.Status == HostKeyStatus.Changed;
        string message = changed
            ? $"WARNING: the host key for {prompt.Host}:{prompt.Port} has CHANGED.\n\n"
              + "This can mean someone is intercepting the connection, or the server was reinstalled.\n\n"
              + $"{prompt.KeyType}\n{prompt.FingerprintSha256}\n\n"
              + "Only continue if you know why the key changed."
            : $"This is the first connection to {prompt.Host}:{prompt.Port}. "
              + "Check that the fingerprint matches the server before trusting it.\n\n"
              + $"{prompt.KeyType}\n{prompt.FingerprintSha256}";
        return Dialogs.Confirm(
            changed ? "Host key changed" : "Trust this host?",
            message,
            changed ? "Replace key and connect" : "Trust and connect",
            "Cancel",
            changed);
    }

    /// <summary>
    /// Runs on the UI thread when the session's channel ends.
    /// </summary>
    private void OnSessionClosed(SshTerminalSession session, string? error)
    {
        // The callback is queued through the dispatcher and can arrive after a reconnect or
        // Dispose has set _session to another value.
        // A refused host key raises Closed before ConnectAsync throws; that attempt never connected
        // and is left to StartSessionAsync's catch, not reconnected here.
        if (_session != session || State != SessionState.Connected)
        {
            return; // a newer session already replaced this one
        }
        _session = null;
        session.Dispose();
        FilesPanel.SessionClosed();
        Log.Info($"SSH session to {Entry.Host} closed: {error ?? "clean exit"}");
        if (error is null)
        {
            SetState(SessionState.Disconnected, "Session closed. Press Enter to reconnect.");
            return;
        }
        // Only a close with an error reconnects automatically. A clean exit, such as the remote
        // shell ending, waits for Enter.
        AutoReconnect(error);
    }

    public event EventHandler? CloseRequested;

    private void OnCloseTabClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void OnReconnectClick(object sender, RoutedEventArgs e)
    {
        // With the vault notice showing, the vault is unlocked first; Reconnect then reads the
        // now-available secrets.
        if (_vaultLockedNotice && !VaultUi.EnsureUnlocked(false))
        {
            return; // the prompt was cancelled; the button still says Unlock
        }
        Reconnect();
    }

    private void SetState(SessionState state, string? message, bool vaultLocked = false)
    {
        SessionState before = State;
        State = state;
        _vaultLockedNotice = vaultLocked;
        // Connecting with a ReconnectStatus means an automatic retry. The bar then shows in
        // caution colors with "Reconnect now". A first connect keeps the bar hidden.
        bool reconnecting = state == SessionState.Connecting && ReconnectStatus is not null;
        StatusBar.Visibility = state is SessionState.Disconnected or SessionState.Failed || reconnecting
            ? Visibility.Visible : Visibility.Collapsed;
        // A vault-lock failure gets "Unlock" instead of "Reconnect".
        StatusText.Text = (state == SessionState.Failed && !vaultLocked ? "Connection failed: " : "")
            + message;
        ReconnectButtonText.Text = vaultLocked ? "Unlock"
            : reconnecting ? "Reconnect now" : "Reconnect";
        CloseTabButton.Visibility = vaultLocked ? Visibility.Visible : Visibility.Collapsed;
        StatusBar.SetResourceReference(Border.BackgroundProperty,
            reconnecting ? "SystemFillColorCautionBackgroundBrush" : "SystemFillColorCriticalBackgroundBrush");
        StatusIcon.SetResourceReference(TextBlock.ForegroundProperty,
            reconnecting ? "SystemFillColorCautionBrush" : "SystemFillColorCriticalBrush");
        StatusIcon.Text = vaultLocked ? "\uE72E" : reconnecting ? "\uE7BA" : "\uEA39";
        // The pattern binds before &&: the line is posted only for Idle, Disconnected or Failed
        // with a message, and only on a change of state. Repeated updates in the same state do not
        // repeat lines in the terminal.
        if (state is SessionState.Idle or SessionState.Disconnected or SessionState.Failed && !string.IsNullOrEmpty(message) && before != state)
        {
            Post(new { type = "status", text = message });
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Post(object message)
    {
        // Messages before the page is up are dropped, not queued.
        if (_disposed || !_webViewReady || Terminal.CoreWebView2 is null)
        {
            return;
        }
        try
        {
            Terminal.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// _disposed is set only after cleanup.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        AppServices.Settings.Changed -= OnSettingsChanged;
        AppServices.Connections.Changed -= OnSettingsChanged;
        _highlightFlush?.Stop();
        StopAutoReconnect();
        // The last working credentials are not kept after the tab closes.
        _lastCredentials = null;
        FilesPanel.Dispose();
        _session?.Dispose();
        // Cleared so the close callback queued by disposing this session is ignored by
        // OnSessionClosed's identity check.
        _session = null;
        SessionLogWriter? sessionLog = _sessionLog;
        if (sessionLog is not null)
        {
            _sessionLog = null;
            // Closed here directly, not through StopSessionLog, so the closing tab raises no
            // StateChanged.
            sessionLog.Dispose();
        }
        _disposed = true;
        try
        {
            Terminal.Dispose();    // shuts down the WebView2 process
        }
        catch (Exception)
        {
        }
    }
}
