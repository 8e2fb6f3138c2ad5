using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Rdp;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf.Views;

/// <summary>
/// A connection tab: a win forms host that docks the <see cref="RdpSessionControl"/> ActiveX and a status panel that is
/// shown while no session is connecting or connected.
/// </summary>
public partial class RdpSessionView : UserControl, ISessionView
{
    private RdpSessionControl? _rdp;
    private bool _active;
    private bool _connectRequested;
    private bool _disposed;
    private bool _takenOver;
    /// <summary>True while the opening attempt is waiting for the password vault to be unlocked.</summary>
    private bool _vaultLocked;

    public RdpSessionView(ConnectionEntry entry)
    {
        Entry = entry;
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += (_, _) => SyncControlSize();
        // The status panel shows the Idle labels before any event arrives.
        UpdateStatusUi();
    }

    /// <summary>Test hook: supplies the login without showing the vault unlock or password prompts.</summary>
    internal static Func<ConnectionEntry, (string User, string Password)>? TestCredentials { get; set; }

    public ConnectionEntry Entry { get; }
    public SessionState State { get; private set; } = SessionState.Idle;
    public bool IsTakenOver => _takenOver;

    /// <summary>
    /// Automatic reconnect progress, e.g. "Reconnecting (attempt 2 of 5)…", or <c>null</c> when not reconnecting.
    /// </summary>
    public string? ReconnectStatus { get; private set; }

    public event EventHandler? StateChanged;
    /// <summary>Raised when the user asks to close this tab (the Close button shown for taken-over sessions).</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Keeps the hosted RDP client area in whole device pixels: round(WPF DIPs × DPI scale).
    /// </summary>
    private void SyncControlSize()
    {
        if (_rdp is null || _disposed)
            return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // For example, 801.5 DIPs at a 125% scale is 1001.875, which rounds to 1002 pixels.
        var widthPixels = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        var heightPixels = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
        // Before layout, or while the tab has no size, the actual size is 0. The control keeps its
        // previous size rather than being set to zero.
        if (widthPixels <= 0 || heightPixels <= 0)
            return;
        // The size is assigned only when it differs, so repeated SizeChanged events do not resize
        // the control again.
        if (_rdp.Width != widthPixels || _rdp.Height != heightPixels)
            _rdp.Size = new System.Drawing.Size(widthPixels, heightPixels);
    }

    /// <summary>
    /// Opens this tab's connection. Until the tab is loaded and active and its ActiveX control exists, the request is remembered
    /// and carried out later.
    /// </summary>
    public void Connect()
    {
        if (_disposed)
            return;
        // The request is remembered, and OnLoaded or OnActivated runs it once all three conditions
        // hold.
        if (!IsLoaded || !_active || _rdp is null)
        {
            _connectRequested = true;
            return;
        }

        // The flag is cleared first so that a queued Connect from OnLoaded or OnActivated does not
        // open the connection a second time.
        _connectRequested = false;
        ConnectCore();
    }

    public void Disconnect() => _rdp?.Disconnect();

    /// <summary>True while a logged on remote session can receive Ctrl+Alt+Del.</summary>
    public bool CanSendCtrlAltDel => !_disposed && State == SessionState.Connected && _rdp is not null;

    /// <summary>
    /// Sends Ctrl+Alt+Del to the remote machine (see <see cref="RdpSessionControl.SendCtrlAltDel"/>). Returns false when there is nothing to send to.
    /// </summary>
    public bool SendCtrlAltDel()
    {
        if (!CanSendCtrlAltDel)
            return false;

        var rdp = _rdp;
        _ = Dispatcher.InvokeAsync(() =>
        {
            // The send runs later, so by then the control may have been replaced or the session
            // may have left Connected. Checking the captured control against the current one drops
            // a send aimed at a control that is gone.
            if (!ReferenceEquals(rdp, _rdp) || !CanSendCtrlAltDel)
                return;
            try
            {
                if (rdp!.SendCtrlAltDel())
                    Log.Info($"Sent Ctrl+Alt+Del to {Entry.Host}:{Entry.EffectivePort}.");
                else
                    Log.Warn($"Could not send Ctrl+Alt+Del to {Entry.Host}:{Entry.EffectivePort}.");
            }
            catch (Exception ex)
            {
                Log.Error("Sending Ctrl+Alt+Del failed.", ex);
            }
        }, DispatcherPriority.Background);
        // True only means the send was queued. Whether it reached the remote machine is only
        // logged.
        return true;
    }

    /// <summary>Drops this tab's connection and the ActiveX control behind it and opens the connection again.</summary>
    public void Reconnect()
    {
        if (_disposed)
            return;

        Log.Info($"RDP reconnect to {Entry.Host}:{Entry.EffectivePort} requested (state {State}{(_takenOver ? ", taken over" : "")}).");
        // A manual reconnect is the "Take session back" action, so the taken-over labels and Close
        // button are removed.
        _takenOver = false;
        try
        {
            CreateControl();
        }
        catch (Exception ex)
        {
            Log.Error("Could not recreate the RDP control.", ex);
            SetState(SessionState.Failed, ex.Message);
            return;
        }

        SetState(SessionState.Idle, "");
        _connectRequested = true;
        // Connecting waits until layout has run on the new control. The flag check makes it do
        // nothing if Dispose or another Connect has cleared the request meanwhile.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_connectRequested)
                Connect();
        }, DispatcherPriority.Loaded);
    }

    public void OnActivated()
    {
        _active = true;
        if (State == SessionState.Connected)
            _rdp?.FocusSession();
        if (_connectRequested)
            _ = Dispatcher.InvokeAsync(Connect, DispatcherPriority.Loaded);
    }

    public void OnDeactivated()
    {
        _active = false;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_rdp is null && !_disposed)
        {
            try
            {
                CreateControl();
            }
            catch (Exception ex)
            {
                Log.Error("Could not create the RDP control.", ex);
                SetState(SessionState.Failed, ex.Message);
                return;
            }
        }

        if (_connectRequested && _active)
            _ = Dispatcher.InvokeAsync(Connect, DispatcherPriority.Loaded);
    }

    /// <summary>(Re)creates the ActiveX control, retiring the previous one.</summary>
    private void CreateControl()
    {
        DisposeControl();
        var rdp = new RdpSessionControl();
        rdp.Connected += (_, _) =>
            Dispatcher.InvokeAsync(() =>
            {
                // Events are queued to the dispatcher, so they can arrive after this control was
                // replaced. Only the current control may change the tab's state.
                if (ReferenceEquals(rdp, _rdp))
                {
                    ReconnectStatus = null;
                    SetState(SessionState.Connected, "");
                }
            });
        rdp.AutoReconnecting += (_, args) =>
            Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(rdp, _rdp))
                    return;
                ReconnectStatus = $"Reconnecting (attempt {args.Attempt} of {args.MaxAttempts})…";
                SetState(SessionState.Connecting, ReconnectStatus);
            });
        rdp.AutoReconnected += (_, _) =>
            Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(rdp, _rdp))
                    return;
                ReconnectStatus = null;
                SetState(SessionState.Connected, "");
            });
        rdp.Disconnected += (_, args) => Dispatcher.InvokeAsync(() => OnRdpDisconnected(rdp, args));
        _rdp = rdp;
        Host.Child = rdp;
        SyncControlSize();
    }

    private void OnRdpDisconnected(RdpSessionControl rdp, RdpDisconnectedEventArgs args)
    {
        // A disconnect from a retired control, or one arriving after Dispose, must not overwrite
        // the state of the newer attempt.
        if (_disposed || !ReferenceEquals(rdp, _rdp))
            return;
        ReconnectStatus = null;

        if (args.TakenOver)
        {
            // Windows dropped this session because its user signed in again from another machine/client. Reconnecting now would just knock that other client out
            // again (and, if the active session can't be reached either, start another login on top of it).
            _takenOver = true;
            _connectRequested = false;
            // The taken-over control is dropped, so only Reconnect, which creates a new one, can
            // connect this tab again.
            DisposeControl();
            Log.Info($"RDP session to {Entry.Host}:{Entry.EffectivePort} was taken over by another connection; not reconnecting automatically.");
            SetState(
                SessionState.Disconnected,
                "Someone (or another app) signed in to this computer with the same account, so Windows moved the session there. RubyRemote won't take it back by itself.");
            return;
        }

        // Only a disconnect the user asked for counts as a plain Disconnect. Every other one is
        // shown as a failure.
        SetState(args.UserInitiated ? SessionState.Disconnected : SessionState.Failed, args.Message);
    }

    private void DisposeControl()
    {
        var old = _rdp;
        // _rdp is cleared before Retire so that any event the old control still raises fails the
        // ReferenceEquals checks in the handlers below.
        _rdp = null;
        if (old is null)
            return;
        Host.Child = null;
        try
        {
            old.Retire();
        }
        catch (Exception ex)
        {
            Log.Warn("Retiring the previous RDP control failed: " + ex.Message);
        }
    }

    /// <summary>Test hook: drives this tab the same way the RDP control's events do.</summary>
    internal void SimulateDisconnectForTest(int reason, int extendedCode) => OnRdpDisconnected(_rdp!, new RdpDisconnectedEventArgs(reason, "Simulated by the self-test.", false, extendedCode));

    internal void ClickMainButtonForTest() => OnConnectClick(this, new RoutedEventArgs());
    internal string MainButtonTextForTest => ConnectButtonText.Text;
    internal bool CloseTabButtonVisibleForTest => CloseTabButton.Visibility == Visibility.Visible;

    /// <summary>True when this tab's next attempt was opened automatically rather than asked for by the user.</summary>
    internal bool StartedAutomatically { get; set; }

    /// <summary>The actual connection, including the vault unlock and the password prompt.</summary>
    private void ConnectCore()
    {
        if (_rdp is null)
            return;

        string user, password, domain = Entry.Domain;
        ConnectionLogin login;
        if (TestCredentials is not null)
        {
            (user, password) = TestCredentials(Entry);
        }
        else
        {
            // A manually started connection finds the locked vault already open (the connect action opened it) and only asks again if it turned out to be locked after all.
            VaultUi.EnsureUnlockedForConnect(StartedAutomatically);
            // The flag applies only to the attempt that was started automatically.
            StartedAutomatically = false;

            // When no vault exists, the code goes on to the password prompt. Only a vault that
            // exists and is still locked stops here.
            if (AppServices.Vault.Exists && !AppServices.Vault.IsUnlocked)
            {
                // The prompt was cancelled. Unlock becomes the thing this tab's button does (so the tab does not sit there as if it had stopped working), and the tab closes from its close button.
                _vaultLocked = true;
                SetState(SessionState.Idle, "The password vault is locked. Unlock it to use this connection's saved password.");
                return;
            }

            // The saved copy of the connection is preferred. This tab's entry is used when the
            // connection is not in the store.
            login = AppServices.Vault.LoginFor(AppServices.Connections.Find(Entry.Id) ?? Entry);
            user = login.UserName;
            domain = login.Domain;
            if (login.Password is null)
            {
                var savedConnection = AppServices.Connections.Find(Entry.Id) is not null;
                // Saving the password is offered only for a saved connection that does not use a
                // shared login (the shared login would be used instead of it).
                var prompt = Dialogs.PromptCredentials("Connect to " + Entry.DisplayName, Entry.Host, user, canSave: savedConnection && login.SharedName is null, passwordLabel: "Password");
                if (prompt is null)
                {
                    SetState(SessionState.Idle, "Connection cancelled.");
                    return;
                }
                user = prompt.UserName;
                password = prompt.Password;
                if (prompt.Save)
                {
                    // A user name from the prompt is stored only when the entry had none, so an
                    // existing user name is never overwritten.
                    // The stored copy: this tab's own is stale once the connection was saved again (edited).
                    var stored = AppServices.Connections.Find(Entry.Id) ?? Entry;
                    if (String.IsNullOrWhiteSpace(stored.Username) && !String.IsNullOrWhiteSpace(user))
                    {
                        stored.Username = user;
                        AppServices.Connections.Upsert(stored);
                    }
                    VaultUi.TrySave(Entry.Id, password);
                }
            }
            else
                password = login.Password;
        }

        // The vault and password prompts are modal, and the tab can be disposed or its control
        // recreated while they are open.
        if (_rdp is null || _disposed)
            return;

        if (String.IsNullOrEmpty(domain) && user.Contains('\\'))
        {
            var split = user.IndexOf('\\');
            domain = user[..split];
            user = user[(split + 1)..];
        }

        SetState(SessionState.Connecting, "Connecting to " + Entry.Host + "…");

        // Make the hosted control the exact size of the display area before connecting: the RDP protocol reports the client area to the remote session as its desktop resolution.
        Host.UpdateLayout();
        SyncControlSize();

        // The remote session reads the DPI scale while it comes up, so it is set before connecting.
        var dpi = VisualTreeHelper.GetDpi(this);
        var rdp = _rdp;
        try
        {
            rdp.ScaleFactor = dpi.DpiScaleX;
            var options = AppServices.Settings.Current.OptionsFor(AppServices.Connections.Find(Entry.Id) ?? Entry);
            rdp.Connect(new RdpConnectOptions
            {
                Host = Entry.Host.Trim(),
                Port = Entry.EffectivePort,
                UserName = user,
                Domain = domain,
                Password = password,
                EnableNla = options.EnableNla,
                RedirectClipboard = options.RedirectClipboard,
                RedirectDrives = options.RedirectDrives,
                RedirectPrinters = options.RedirectPrinters,
                DynamicResolution = options.DynamicResolution,
                ScaleFactor = dpi.DpiScaleX,
                AutoReconnectAttempts = AppServices.Settings.Current.RdpAutoReconnectAttempts
            });
        }
        catch (Exception ex) when (!ReferenceEquals(rdp, _rdp) || _disposed)
        {
            Log.Info($"Connecting a replaced RDP control to {Entry.Host} stopped ({ex.GetType().Name}).");
        }
        catch (Exception ex)
        {
            Log.Error("Connecting to " + Entry.Host + " over RDP failed.", ex);
            SetState(SessionState.Failed, ex.Message);
        }
    }

    private void OnConnectClick(object sender, RoutedEventArgs e)
    {
        if (_vaultLocked)
        {
            // Asks for the vault on the spot, then connects.
            if (!VaultUi.EnsureUnlocked(false))
                return;
            // The flag is cleared before connecting. If the vault is still locked, ConnectCore
            // sets it again through the Idle state.
            _vaultLocked = false;
            Connect();
        }
        else if (State == SessionState.Idle)
            Connect();
        else
            Reconnect();
    }

    private void OnCloseTabClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    internal bool VaultLockedPanelVisibleForTest => _vaultLocked && StatusPanel.Visibility == Visibility.Visible && CloseTabButton.Visibility == Visibility.Visible;

    private void SetState(SessionState state, string message)
    {
        // Any state other than Idle ends the vault-locked mode, so the button goes back to Connect
        // or Reconnect.
        if (state != SessionState.Idle)
            _vaultLocked = false;
        State = state;
        StatusText.Text = message;
        UpdateStatusUi();
        // Focus moves into the session only when this tab is the active one.
        if (state == SessionState.Connected && _active)
            _rdp?.FocusSession();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateStatusUi()
    {
        // The ActiveX host and the status panel are never visible at the same time.
        var showSession = State is SessionState.Connecting or SessionState.Connected;
        Host.Visibility = showSession ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = showSession ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Visibility = String.IsNullOrWhiteSpace(StatusText.Text) ? Visibility.Collapsed : Visibility.Visible;

        // An error explanation wraps onto several lines, and a centred block that wide would look oddly stranded under the icon.
        StatusText.TextAlignment = StatusText.Text.Contains('\n') ? TextAlignment.Left : TextAlignment.Center;
        StatusIcon.Text = State switch
        {
            SessionState.Disconnected => "\uE8CD",
            SessionState.Failed => "\uEA39",
            _ => "\uE7F4"
        };
        StatusIcon.SetResourceReference(TextBlock.ForegroundProperty, State == SessionState.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");

        // The taken-over and vault-locked labels apply only in the state that set them. Any later
        // state shows the normal labels again.
        var takenOver = _takenOver && State == SessionState.Disconnected;
        var vaultLocked = _vaultLocked && State == SessionState.Idle;
        ConnectButtonText.Text = vaultLocked
            ? "Unlock"
            : takenOver
                ? "Take session back"
                : State == SessionState.Idle
                    ? "Connect"
                    : "Reconnect";
        CloseTabButton.Visibility = takenOver || vaultLocked ? Visibility.Visible : Visibility.Collapsed;
        ConnectButtonIcon.Text = vaultLocked ? "\uE785" : State == SessionState.Idle ? "\uE768" : "\uE72C";
        if (vaultLocked)
            StatusIcon.Text = "\uE72E";
        StatusTitle.Text = vaultLocked
            ? "Password vault is locked"
            : takenOver
                ? "Another client took over"
                : State switch
                {
                    SessionState.Idle => Entry.DisplayName,
                    SessionState.Disconnected => "Disconnected",
                    SessionState.Failed => "Connection failed",
                    _ => Entry.DisplayName
                };
        StatusSubtitle.Text = $"{Entry.Host}:{Entry.EffectivePort}";
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Clearing the request makes any queued Connect do nothing. The control is detached from
        // the host before it and the host are disposed.
        _connectRequested = false;
        Host.Child = null;
        _rdp?.Dispose();
        _rdp = null;
        Host.Dispose();
    }
}
