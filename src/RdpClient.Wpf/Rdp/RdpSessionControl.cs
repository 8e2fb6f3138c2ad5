/*
 * Embeds the Windows Remote Desktop ActiveX control in a WinForms user control, sets it up from
 * RdpConnectOptions and turns its state changes into .NET events. The constructor creates the
 * window handle, hosts the control, then tries to attach a COM event sink. Connect pushes settings
 * into the control and starts a 400 ms poll. Disconnects reach RaiseDisconnected from the sink,
 * from the poll, or from a 3-second fallback, and the _disconnectRaised flag lets each session
 * report only once. Retire and Dispose stop timers, disconnect and dispose later on the
 * dispatcher; either one called during Connect is deferred through _retireRequested until Connect
 * returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RdpClient.Core.Diagnostics;

namespace RdpClient.Rdp;

/// <summary>
/// Hosts the Remote Desktop ActiveX control. Connected, Disconnected and the
/// auto-reconnect events are raised on the UI thread.
/// </summary>
public sealed class RdpSessionControl : System.Windows.Forms.UserControl, IRdpEventTarget
{
    // Remote Desktop ActiveX class ids, tried in order.
    private static readonly string[] ControlClsids =
    {
        "8b918b82-7985-4c24-89df-c33ad2bbfbcd",
        "a9d7038d-b5ed-472e-9c47-94bea90a5910",
    };

    /// <summary>
    /// Holds each control that is waiting for its disconnect to finish, so the control stays
    /// reachable until its wait timer removes it.
    /// </summary>
    private static readonly HashSet<RdpSessionControl> Retiring = new HashSet<RdpSessionControl>();

    /// <summary>
    /// Created once in the constructor and docked to fill this control; all access to the remote
    /// desktop object goes through it.
    /// </summary>
    private readonly RdpAxHost _ax;
    /// <summary>
    /// Polls the control's Connected value every 400 ms from Connect until a disconnect is raised.
    /// </summary>
    private readonly System.Windows.Forms.Timer _stateTimer;
    /// <summary>
    /// Debounces resizes and retries display updates; its interval is 600 ms normally, 1500 ms
    /// after login and 2000 ms between failed attempts.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resizeTimer;
    /// <summary>
    /// Null when no event sink could be attached; several checks use that to choose between
    /// sink-driven and poll-driven handling.
    /// </summary>
    private System.Windows.Forms.AxHost.ConnectionPointCookie? _eventCookie;

    private RdpConnectOptions? _options;
    /// <summary>
    /// Last known desktop size, used for DesktopWidth/Height on Connect and for dynamic resolution
    /// updates.
    /// </summary>
    private int _width = 800;
    private int _height = 600;
    /// <summary>
    /// Last Connected value seen: 0 and 1 as read from the control, and 2 set by Connect so the
    /// first poll registers a change.
    /// </summary>
    private int _lastState;
    /// <summary>
    /// Set by RaiseDisconnected and cleared only by Connect, so each session raises Disconnected at
    /// most once.
    /// </summary>
    private bool _disconnectRaised;
    private bool _loginComplete;
    /// <summary>
    /// Marks a disconnect this code requested, which IsUserInitiated needs to treat reasons 0 and 1
    /// as user-initiated.
    /// </summary>
    private bool _userDisconnect;
    private bool _disposed;
    /// <summary>
    /// Time the poll first saw state 0 with the sink attached; cleared when a nonzero state is
    /// read.
    /// </summary>
    private DateTime? _zeroSince;
    /// <summary>
    /// Failed UpdateSessionDisplaySettings calls in a row; reset at login and after a success.
    /// </summary>
    private int _resizeAttempts;
    private bool _autoReconnecting;
    /// <summary>
    /// True only while ocx.Connect runs; Retire and Dispose check it to defer their work.
    /// </summary>
    private bool _inConnect;
    private bool _retireRequested;
    private bool _retiring;
    /// <summary>
    /// Once retiring or disposed, public methods and sink callbacks do nothing.
    /// </summary>
    private bool Dead => _disposed || _retiring;

    /// <summary>
    /// Exists to expose AxHost's protected GetOcx, which returns the underlying COM object or null.
    /// </summary>
    private sealed class RdpAxHost : AxHost
    {
        public RdpAxHost(string clsid) : base(clsid) { }

        public object? GetOcxObject() => GetOcx();
    }

    /// <summary>Display scale factor (1.0 = 100%); influences what we request.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double ScaleFactor { get; set; } = 1.0;

    public RdpSessionControl()
    {
        BackColor = System.Drawing.Color.FromArgb(20, 20, 20);

        // Create this control's handle before hosting the ActiveX control in it.
        CreateControl();
        // The sink attaches to the object created here, so TryAttachEvents must follow
        // CreateAxHost.
        _ax = CreateAxHost(this);
        TryAttachEvents();
        Log.Info($"RDP control created (events {(_eventCookie != null ? "attached" : "NOT attached, polling only")}).");

        _stateTimer = new System.Windows.Forms.Timer { Interval = 400 };
        _stateTimer.Tick += (_, _) => PollState();

        _resizeTimer = new System.Windows.Forms.Timer { Interval = 600 };
        // Stopping first makes each tick one-shot; the interval goes back to 600 ms so later size
        // changes use the short delay.
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            _resizeTimer.Interval = 600;
            ApplyDynamicResolution();
        };
    }

    /// <summary>Raised on the UI thread when the control reports the connected state.</summary>
    public event EventHandler? Connected;

    /// <summary>
    /// Raised at most once per Connect, with a message that is already chosen for showing to the
    /// user.
    /// </summary>
    public event EventHandler<RdpDisconnectedEventArgs>? Disconnected;
    public event EventHandler<RdpAutoReconnectEventArgs>? AutoReconnecting;
    public event EventHandler? AutoReconnected;

    /// <summary>
    /// True only when the last value seen by the poll or a disconnect was 1.
    /// </summary>
    public bool IsConnected => _lastState == 1;

    /// <summary>
    /// Late-bound access to the COM object; property and method names are resolved at run time, so
    /// a missing member throws RuntimeBinderException.
    /// </summary>
    private dynamic Ocx => _ax.GetOcxObject() ?? throw new ObjectDisposedException(nameof(RdpSessionControl));

    public void Connect(RdpConnectOptions options)
    {
        ObjectDisposedException.ThrowIf(Dead, this);
        _options = options;
        // Resets per-session flags so a reused control can raise Connected and Disconnected again.
        _disconnectRaised = false;
        _loginComplete = false;
        _userDisconnect = false;
        _zeroSince = null;

        // Use the control's current size as the desktop size once it has been laid out.
        if (Width > 0 && Height > 0)
        {
            _width = Width;
            _height = Height;
        }

        var ocx = Ocx;
        ocx.Server = options.Host;
        ocx.UserName = options.UserName ?? "";
        ocx.Domain = options.Domain ?? "";

        // Keeps the requested size within 200 to 8192; for example a control 150 pixels wide asks
        // for 200.
        ocx.DesktopWidth = Math.Clamp(_width, 200, 8192);
        ocx.DesktopHeight = Math.Clamp(_height, 200, 8192);

        // Request 32-bit color.
        ocx.ColorDepth = 32;

        var advanced = ocx.AdvancedSettings2;
        advanced.RDPPort = options.Port;
        // Smart sizing scales the picture locally and is only enabled when dynamic resolution is
        // off; ApplyDynamicResolution turns it on later if resizing keeps failing.
        advanced.SmartSizing = !options.DynamicResolution;
        advanced.RedirectDrives = options.RedirectDrives;
        advanced.RedirectPrinters = options.RedirectPrinters;
        // Clamped to 0..200; 0 disables auto-reconnect entirely.
        var attempts = Math.Clamp(options.AutoReconnectAttempts, 0, 200);
        advanced.EnableAutoReconnect = attempts > 0;
        // TrySet logs and skips settings the control rejects, so optional settings never stop the
        // connection.
        TrySet(() => advanced.MaxReconnectAttempts = attempts);
        _autoReconnecting = false;
        // Clipboard redirection; MSTSC equivalent is redirectclipboard:i:1.
        TrySet(() => ocx.AdvancedSettings6.RedirectClipboard = options.RedirectClipboard);
        // CredSSP/NLA is the MSTSC equivalent of enablecredsspsupport:i:1.
        TrySet(() => ocx.AdvancedSettings7.EnableCredSspSupport = options.EnableNla);
        TrySet(() => ocx.AdvancedSettings5.AuthenticationLevel = 2);

        // Send Windows key combinations to the remote session and let the
        // control detect the connection speed itself.
        TrySet(() => ocx.SecuredSettings3.KeyboardHookMode = 1);
        TrySet(() => ocx.AdvancedSettings9.BandwidthDetection = true);
        TrySet(() => ocx.AdvancedSettings8.NetworkConnectionType = 7);

        // A null or empty password clears the one an earlier Connect set, so a reused control
        // offers no old password to this server.
        if (!string.IsNullOrEmpty(options.Password))
        {
            ((IMsTscNonScriptable)_ax.GetOcxObject()!).SetClearTextPassword(options.Password);
        }
        else
        {
            ((IMsRdpClientNonScriptable)_ax.GetOcxObject()!).ResetPassword();
        }

        // Logs only whether a password was given, never the password itself.
        Log.Info($"RDP connect to {options.Host}:{options.Port} user='{(string.IsNullOrEmpty(options.Domain) ? "" : options.Domain + "\\")}{options.UserName}' nla={options.EnableNla} size={_width}x{_height} password={(string.IsNullOrEmpty(options.Password) ? "none" : "set")} autoReconnect={attempts}");
        _inConnect = true;
        try
        {
            ocx.Connect();
        }
        finally
        {
            // Cleared in finally so a throwing Connect does not leave Retire and Dispose deferring
            // forever.
            _inConnect = false;
        }
        // Retire or Dispose ran during ocx.Connect and only recorded the request; Retire is posted
        // so it runs after this call returns with _inConnect false.
        if (_retireRequested)
        {
            Log.Info("RDP control was replaced while connecting; disconnecting it.");
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(Retire));
            return;
        }
        // Starting from 2 means the next poll reading 1 or 0 counts as a transition.
        _lastState = 2;
        _stateTimer.Start();
    }

    /// <summary>
    /// Stop timers and events immediately, disconnect the session if needed,
    /// and dispose the control later on the dispatcher instead of synchronously.
    /// </summary>
    public void Retire()
    {
        // Safe to call more than once; later calls return here.
        if (_disposed || _retiring)
        {
            return;
        }
        if (_inConnect)
        {
            _retireRequested = true;
            return;
        }

        // Setting _retiring makes Dead true at once, so sink callbacks and timers that still
        // arrive do nothing.
        _retiring = true;
        _retireRequested = false;
        _stateTimer.Stop();
        _resizeTimer.Stop();
        // Clearing the handlers means the owner gets no events from a control it has replaced.
        Connected = null;
        Disconnected = null;
        AutoReconnecting = null;
        AutoReconnected = null;
        try { _eventCookie?.Disconnect(); } catch (Exception) { }
        _eventCookie = null;
        try { Visible = false; } catch (Exception) { }

        var disconnectRequested = false;
        try
        {
            // Only a nonzero Connected value triggers a disconnect; failures here count as nothing
            // to wait for.
            if ((int)Ocx.Connected != 0)
            {
                _userDisconnect = true;
                Ocx.Disconnect();
                disconnectRequested = true;
            }
        }
        catch (Exception) { }
        if (!disconnectRequested)
        {
            DisposeLater();
            return;
        }

        // Polls every 250 ms until Connected reads 0 or 10 seconds pass, then disposes; a read
        // that throws counts as 0.
        Retiring.Add(this);
        var started = DateTime.UtcNow;
        var wait = new System.Windows.Forms.Timer { Interval = 250 };
        wait.Tick += (_, _) =>
        {
            int state;
            try { state = (int)Ocx.Connected; }
            catch (Exception) { state = 0; }
            if (state == 0 || DateTime.UtcNow - started > TimeSpan.FromSeconds(10))
            {
                wait.Stop();
                wait.Dispose();
                Retiring.Remove(this);
                DisposeLater();
            }
        };
        wait.Start();
    }

    /// <summary>
    /// Posted at Background priority on the current thread's dispatcher, so disposal runs after
    /// pending higher-priority work instead of inside the caller.
    /// </summary>
    private void DisposeLater()
    {
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                try { Dispose(); }
                catch (Exception ex) { Log.Warn("Disposing a retired RDP control failed: " + ex.Message); }
            }));
    }

    public void Disconnect()
    {
        // _userDisconnect is set before the call so the resulting Disconnected event is classified
        // as user-initiated.
        if (Dead) return;

        _userDisconnect = true;
        try
        {
            if ((int)Ocx.Connected != 0)
            {
                Ocx.Disconnect();
            }
        }
        catch (COMException) { }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Ignores zero sizes, which would otherwise overwrite the stored desktop size.
        if (Dead || Width < 1 || Height < 1) return;

        var sizeChanged = Width != _width || Height != _height;
        _width = Width;
        _height = Height;

        // Stop then Start restarts the 600 ms delay, so a burst of size changes sends one update
        // when the resizing settles.
        if (sizeChanged && _loginComplete && _options?.DynamicResolution == true)
        {
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }
    }

    public void FocusSession()
    {
        if (!Dead && _ax.IsHandleCreated)
        {
            _ax.Focus();
        }
    }

    /// <summary>
    /// Send Ctrl+Alt+Delete to the remote desktop (toolbar button). If the
    /// control rejects the keys, fall back to Ctrl+Alt+End.
    /// </summary>
    public bool SendCtrlAltDel()
    {
        // Returns false without sending when not connected; otherwise the result is true or the
        // fallback's result.
        if (Dead || !IsConnected) return false;
        FocusSession();
        try
        {
            // Scan codes: 29 is Ctrl, 56 is Alt and 83 is Delete. The keys are
            // pressed in order and released in reverse order.
            short[] up = { 0, 0, 0, -1, -1, -1 };
            int[] keys = { 29, 56, 83, 83, 56, 29 };
            ((IMsRdpClientNonScriptable)_ax.GetOcxObject()!).SendKeys(keys.Length, up, keys);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            Log.Warn($"SendKeys failed ({ex.Message}); sending Ctrl+Alt+End instead.");
        }

        // Reached only when SendKeys threw one of the caught exception types.
        return NativeKeys.SendCtrlAltEnd();
    }

    private void PollState()
    {
        if (Dead) return;

        int state;
        // A COM failure reading the state counts as disconnected.
        try { state = (int)Ocx.Connected; }
        catch (COMException) { state = 0; }

        // Event fallback: if the sink is attached but the OCX sits at 0 for a few
        // seconds without firing OnDisconnected, synthesize one so the UI doesn't
        // hang on "Connecting…" forever.
        if (state == 0 && _eventCookie != null && !_disconnectRaised && !_autoReconnecting)
        {
            _zeroSince ??= DateTime.UtcNow;
            // Polls run every 400 ms, so the synthetic disconnect comes after several consecutive
            // zero readings.
            if (DateTime.UtcNow - _zeroSince.Value > TimeSpan.FromSeconds(3))
            {
                Log.Warn("RDP control reports disconnected but sent no OnDisconnected event.");
                RaiseDisconnected(0);
                return;
            }
        }
        else if (state != 0)
        {
            _zeroSince = null;
        }

        // Nothing below runs unless the state changed since the last poll.
        if (state == _lastState) return;

        var previous = _lastState;
        _lastState = state;

        if (state == 1 && previous != 1)
        {
            // Only the event-less fallback path promotes login completion; when
            // the sink is live, OnLoginComplete owns that transition.
            if (_eventCookie == null) _loginComplete = true;
            Connected?.Invoke(this, EventArgs.Empty);
        }
        else if (state == 0 && _eventCookie == null)
        {
            RaiseDisconnected(0);
        }

        Log.Info($"RDP state {previous} -> {state}");
    }

    private void OnLoginCompleteFromSink()
    {
        Log.Info("RDP login complete.");
        _autoReconnecting = false;
        _loginComplete = true;
        _resizeAttempts = 0;
        // The longer 1500 ms first delay applies the current size once after login.
        _resizeTimer.Interval = 1500;
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    /// <summary>
    /// Sink callbacks are ignored once Dead, since they can still arrive while the control is being
    /// retired.
    /// </summary>
    void IRdpEventTarget.OnLoginComplete()
    {
        if (!Dead) OnLoginCompleteFromSink();
    }

    void IRdpEventTarget.OnDisconnected(int reason)
    {
        if (!Dead) OnDisconnectedFromSink(reason);
    }

    void IRdpEventTarget.OnAutoReconnecting(int disconnectReason, int attempt, int maxAttempts)
    {
        if (Dead) return;

        // Suppresses the poll's synthetic disconnect while the control reports a reconnect in
        // progress.
        _autoReconnecting = true;
        Log.Info($"RDP auto-reconnect attempt {attempt} of {maxAttempts} (network disconnect reason {disconnectReason}).");
        AutoReconnecting?.Invoke(this, new RdpAutoReconnectEventArgs(attempt, maxAttempts));
    }

    void IRdpEventTarget.OnAutoReconnected()
    {
        if (Dead) return;

        _autoReconnecting = false;
        Log.Info("RDP auto-reconnect succeeded.");
        AutoReconnected?.Invoke(this, EventArgs.Empty);
    }

    private void OnDisconnectedFromSink(int reason)
    {
        _loginComplete = false;
        RaiseDisconnected(reason);
    }

    private void RaiseDisconnected(int reason)
    {
        // Only the first call per session does anything, whichever of the sink, fallback or poll
        // gets here first.
        if (_disconnectRaised) return;
        _disconnectRaised = true;
        _autoReconnecting = false;
        _stateTimer.Stop();
        // Stopping the poll and resetting the state keeps IsConnected false and stops later ticks
        // from reporting again.
        _lastState = 0;

        var (extended, description) = DescribeReason(reason);
        var userInitiated = IsUserInitiated(reason, extended, _userDisconnect);
        // A user-initiated ending gets a neutral message; otherwise show the
        // control's description, or the error code when there is none.
        var message = userInitiated
            ? "Session ended."
            : string.IsNullOrWhiteSpace(description)
                ? $"The connection was closed (error code {reason})."
                : description;
        // Extended reason 5: the session was taken over by another connection.
        if (reason == 3 && extended == 5)
        {
            message += Environment.NewLine + Environment.NewLine
                     + "Another Remote Desktop client (on this or another computer) is signed in to the same "
                     + "account on that machine. Close that client, or use a different account.";
        }

        Log.Info($"RDP disconnected: reason={reason} (0x{reason:X}) extended={extended} userInitiated={userInitiated} description='{description}'");
        Disconnected?.Invoke(this, new RdpDisconnectedEventArgs(reason, message, userInitiated, extended));
    }

    /// <summary>
    /// Classifies a disconnect as user-initiated: a locally requested disconnect
    /// (reason 0 or 1), a remote disconnect by the user (2), or a server
    /// disconnect (3) whose extended reason is a disconnect or logoff request.
    /// </summary>
    internal static bool IsUserInitiated(int reason, int extended, bool requestedLocally) =>
        requestedLocally && reason is 0 or 1 ||
        reason == 2 ||
        reason == 3 && extended is 1 or 2 or 11 or 12;

    private (int Extended, string Description) DescribeReason(int reason)
    {
        // Stays -1 when the extended reason can't be read; DescribeReason then passes 0 to
        // GetErrorDescription.
        var extended = -1;
        try
        {
            extended = (int)Ocx.ExtendedDisconnectReason;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                        or InvalidCastException)
        {
        }

        var description = "";
        // Reason 0 skips the lookup and gets the generic text below.
        if (reason != 0)
        {
            // GetErrorDescription takes unsigned arguments, so pass uint values.
            try
            {
                description = ((string?)Ocx.GetErrorDescription((uint)reason, (uint)Math.Max(extended, 0)))?.Trim() ?? "";
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                            or InvalidCastException)
            {
                Log.Warn("GetErrorDescription failed: " + ex.Message);
            }
        }

        if (description.Length == 0 && reason == 0)
        {
            description = "The connection was closed.";
        }

        return (extended, description);
    }

    private void ApplyDynamicResolution()
    {
        if (Dead || !_loginComplete || _options == null) return;

        // Clamps the scale to 100..500 percent and maps it to 100, 140 or 180; for example 1.5
        // gives 150 and 140, and 0.9 gives 100 and 100.
        var physical = (uint)Math.Clamp((int)Math.Round(ScaleFactor * 100), 100, 500);
        var desktop = (uint)(physical < 125 ? 100 : physical < 175 ? 140 : 180);
        // Clearing the lowest bit makes the width even, for example 1367 becomes 1366.
        var width = (uint)Math.Clamp(_width & ~1, 200, 8192);
        var height = (uint)Math.Clamp(_height, 200, 8192);

        try
        {
            Ocx.UpdateSessionDisplaySettings(width, height, width, height, 0u, physical, desktop);
            Log.Info($"RDP resolution updated to {width}x{height} at {physical}%");
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                        or InvalidCastException)
        {
            // Failures 1 to 3 retry after 2 seconds; the fourth falls back to smart sizing and
            // stops retrying.
            _resizeAttempts++;
            if (_resizeAttempts < 4)
            {
                Log.Info($"Resolution change not accepted yet ({ex.Message}); retrying.");
                _resizeTimer.Interval = 2000;
                _resizeTimer.Start();
                return;
            }

            Log.Warn($"Dynamic resolution not supported ({ex.Message}); falling back to smart sizing.");
            TrySet(() => Ocx.AdvancedSettings2.SmartSizing = true);
            return;
        }

        _resizeAttempts = 0;
    }

    private void TryAttachEvents()
    {
        try
        {
            var sink = new RdpEventSink(this);
            // Binds the sink to the control's IMsTscAxEvents connection point; the cookie is kept
            // so Retire and Dispose can detach it.
            _eventCookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(_ax.GetOcxObject()!, sink, typeof(IMsTscAxEvents));
        }
        catch (Exception ex)
        {
            // Polling still covers the connected/disconnected transitions we need.
            Log.Warn("Could not attach RDP event sink: " + ex.Message);
            _eventCookie = null;
        }
    }

    /// <summary>
    /// Hosts the Remote Desktop ActiveX control on the given WinForms window,
    /// trying each class id in turn until one creates its control.
    /// </summary>
    private static RdpAxHost CreateAxHost(System.Windows.Forms.Control window)
    {
        Exception? last = null;
        foreach (var clsid in ControlClsids)
        {
            RdpAxHost? host = null;
            try
            {
                host = new RdpAxHost(clsid);
                host.BeginInit();
                host.Dock = System.Windows.Forms.DockStyle.Fill;
                window.Controls.Add(host);
                host.EndInit();
                host.CreateControl();
                // A class id counts as working only if the host yields a COM object; otherwise it
                // is removed, disposed and the next id is tried.
                if (host.GetOcxObject() != null) return host;
            }
            catch (Exception ex)
            {
                last = ex;
            }

            if (host != null)
            {
                window.Controls.Remove(host);
                host.Dispose();
            }
        }

        // Carries the last creation failure as the inner exception.
        throw new InvalidOperationException(
            "The Windows Remote Desktop control (mstscax.dll) could not be created.", last);
    }

    /// <summary>
    /// Only the listed exception types are swallowed; any other exception still propagates to the
    /// caller.
    /// </summary>
    private static void TrySet(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                        or InvalidCastException or NotSupportedException)
        {
            Log.Warn($"Optional RDP setting failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposal during ocx.Connect only records the request; Connect then posts Retire, which
        // disposes later.
        if (disposing && !_disposed && _inConnect)
        {
            _retireRequested = true;
            return;
        }
        if (disposing && !_disposed)
        {
            _stateTimer.Stop();
            _resizeTimer.Stop();
            try
            {
                // Uses the last polled state instead of querying the control, so it runs even if
                // the state cannot be read.
                if (_lastState != 0)
                {
                    _userDisconnect = true;
                    Ocx.Disconnect();
                }
            }
            catch (Exception) { }
            // Marked disposed before detaching the sink so any callback arriving meanwhile sees
            // Dead.
            _disposed = true;

            try { _eventCookie?.Disconnect(); } catch (Exception) { }
            _stateTimer.Dispose();
            _resizeTimer.Dispose();
            _ax.Dispose();
        }
        base.Dispose(disposing);
    }
}
