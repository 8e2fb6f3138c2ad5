using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Sftp;
using RdpClient.Core.Security;
using RdpClient.Core.Settings;

namespace RdpClient.Core.Ssh;

/// <summary>A host key the app should show the user to accept. <paramref name="Status"/> is the
/// known-hosts result for the key, e.g. <see cref="HostKeyStatus.Unknown"/> or
/// <see cref="HostKeyStatus.Changed"/>.</summary>
public sealed record HostKeyPrompt(string Host, int Port, string KeyType, string FingerprintSha256, HostKeyStatus Status);

/// <summary>What a connection authenticates with.</summary>
public sealed record SshCredentials(string UserName, string? Password, string? PrivateKey = null, string? KeyPassphrase = null);

/// <summary>
/// An interactive SSH connection: opens a shell channel, streams its output to subscribers, and
/// feeds keystrokes in. Raw bytes only — terminal emulation lives in the UI.
///
/// Threading: outgoing bytes go straight onto the shell stream; a dedicated reader thread pulls shell
/// output and raises <see cref="OutputReceived"/>. The host key confirmation callback is invoked
/// from the SSH library's thread.
/// </summary>
public sealed class SshTerminalSession : IDisposable
{
    private readonly ConnectionEntry _entry;
    private readonly SshCredentials _credentials;
    private readonly KnownHostsStore _knownHosts;
    private readonly Func<HostKeyPrompt, bool> _confirmHostKey;

    private SshClient? _client;
    private ShellStream? _shell;
    private Thread? _reader;
    private volatile bool _disposed;
    /// <summary>
    /// Set to 1 by the first RaiseClosed through Interlocked, so Closed fires only once even when
    /// the client error, shell close, shell error, read loop and Send failures all report the same
    /// ending.
    /// </summary>
    private int _closedRaised;

    /// <summary>
    /// Keep-alive interval for the connection. Set before <see cref="ConnectAsync"/> to apply it at
    /// connect time; changing it later updates the live connection.
    /// </summary>
    /// <remarks>Also propagated to any SFTP browser currently open, so it keeps the same cadence.</remarks>
    public TimeSpan KeepAlive
    {
        get => _keepAlive;
        set
        {
            _keepAlive = value;
            // The live client is touched only while connected and not disposed, and only when the
            // value actually differs.
            if (_client is { } client && !_disposed && client.KeepAliveInterval != value)
                client.KeepAliveInterval = value;
            lock (_browsers)
            {
                // Collected browsers are pruned first so the list doesn't grow with every browser
                // ever opened.
                _browsers.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in _browsers)
                    if (weak.TryGetTarget(out var browser))
                        try { browser.KeepAlive = value; }
                        catch (ObjectDisposedException) { }
            }
        }
    }

    private TimeSpan _keepAlive = SshKeepAlive.Interval(AppSettings.DefaultSshKeepAliveSeconds);

    // Weak: browsers are owned elsewhere — holding a strong reference here would keep every
    // browser a user ever opened alive for the session's lifetime.
    private readonly List<WeakReference<SftpBrowser>> _browsers = new();

    public SshTerminalSession(
        ConnectionEntry entry,
        SshCredentials credentials,
        KnownHostsStore knownHosts,
        Func<HostKeyPrompt, bool> confirmHostKey)
    {
        _entry = entry;
        _credentials = credentials;
        _knownHosts = knownHosts;
        _confirmHostKey = confirmHostKey;
    }

    /// <summary>Raw terminal output, including ANSI escape sequences. Raised on a background thread.</summary>
    public event Action<string>? OutputReceived;

    /// <summary>Raised once when the connection ends. Argument is the error message, or null for a clean exit.</summary>
    public event Action<string?>? Closed;

    public bool IsConnected => _client?.IsConnected == true && _shell is not null;

    public async Task ConnectAsync(uint columns, uint rows, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Log.Info($"SSH connect to {_entry.Host}:{_entry.EffectivePort} as {_credentials.UserName}");

        var methods = BuildAuthMethods();
        if (methods.Count == 0)
            throw new InvalidOperationException("No password or private key is configured for this connection.");

        var info = new ConnectionInfo(_entry.Host, _entry.EffectivePort, _credentials.UserName, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        var client = new SshClient(info) { KeepAliveInterval = _keepAlive };
        client.HostKeyReceived += OnHostKeyReceived;
        // Subscribed before connecting so failures during or after the handshake still end the
        // session.
        client.ErrorOccurred += (_, e) => RaiseClosed(e.Exception.Message);
        _client = client;

        // Runs OnHostKeyReceived on the library's thread; if the key is rejected, this throws and
        // no shell is opened.
        await client.ConnectAsync(cancellationToken).ConfigureAwait(false);

        // Ask the server's pty to echo input.
        var modes = new Dictionary<TerminalModes, uint>
        {
            [TerminalModes.ECHO] = 1,
        };
        _shell = client.CreateShellStream(
            terminalName: "xterm-256color",
            columns: Math.Max(columns, 20),
            rows: Math.Max(rows, 5),
            width: 0,
            height: 0,
            bufferSize: 65536,
            terminalModeValues: modes);
        // A shell that closes on its own counts as a clean exit, so the error argument is null.
        _shell.Closed += (_, _) => RaiseClosed(null);
        _shell.ErrorOccurred += (_, e) => RaiseClosed(e.Exception.Message);

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ssh-read " + _entry.Host };
        _reader.Start();
    }

    /// <summary>
    /// Opens an SFTP browser on a new connection made with the same host, credentials and trust
    /// store, separate from <see cref="_client"/>. Only host keys already trusted are accepted.
    /// </summary>
    public SftpBrowser CreateSftpBrowser()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var methods = BuildAuthMethods();
        var info = new ConnectionInfo(_entry.Host, _entry.EffectivePort, _credentials.UserName, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        var host = _entry.Host;
        var port = _entry.EffectivePort;

        var browser = new SftpBrowser(info,
            verifyHostKey: (keyType, fingerprint) => _knownHosts.Check(host, port, keyType, fingerprint) == HostKeyStatus.Trusted,
            keepAlive: _keepAlive);

        // Locked because the KeepAlive setter walks this list, possibly from another thread.
        lock (_browsers) _browsers.Add(new WeakReference<SftpBrowser>(browser));
        return browser;
    }

    /// <summary>Installs <paramref name="publicKeyLine"/> on the server by running an install
    /// command over a separate, short-lived connection.</summary>
    /// <remarks>
    /// True when the key was written, false when a matching key was already there.
    /// </remarks>
    public async Task<bool> InstallPublicKeyAsync(string publicKeyLine, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var script = SshKeyInstall.Command(publicKeyLine);
        var methods = BuildAuthMethods();
        if (methods.Count == 0)
            throw new InvalidOperationException("No password or private key is configured for this connection.");
        var info = new ConnectionInfo(_entry.Host, _entry.EffectivePort, _credentials.UserName, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        using var client = new SshClient(info);
        // Uses the same check as the shell connection, so an unknown key can prompt the user and
        // be trusted here too.
        client.HostKeyReceived += OnHostKeyReceived;
        await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var command = client.CreateCommand(script);
            command.CommandTimeout = TimeSpan.FromSeconds(30);
            // Synchronous under the hood; Task.Run so a dialog doesn't stall the UI thread.
            var output = await Task.Run(command.Execute, cancellationToken).ConfigureAwait(false) ?? "";
            // Fails on a non-zero exit or on output SshKeyInstall doesn't recognise. The server's
            // error text is trimmed and cut to 300 characters for display.
            if (command.ExitStatus != 0 || !SshKeyInstall.Succeeded(output, out var wroteKey))
            {
                var detail = (command.Error ?? "").Trim();
                throw new InvalidOperationException(detail.Length > 0 ? (detail.Length > 300 ? detail.Substring(0, 300) : detail)
                    : $"The server's shell ended with code {command.ExitStatus}.");
            }
            return wroteKey;
        }
        finally
        {
            // Runs whether or not the command failed; the using then disposes the client.
            client.Disconnect();
        }
    }

    /// <summary>Sends raw bytes (typed input) to the remote shell.</summary>
    public void Send(string data)
    {
        // Copied once because Dispose can null _shell from another thread.
        var shell = _shell;
        if (shell is null || _disposed) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            shell.Write(bytes, 0, bytes.Length);
            shell.Flush();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or System.IO.IOException)
        {
            RaiseClosed(ex.Message);
        }
    }

    /// <summary>Propagates a terminal resize so remote full-screen apps redraw to the right size.</summary>
    public void Resize(uint columns, uint rows)
    {
        // A zero dimension is ignored rather than sent to the server.
        if (_shell is null || _disposed || columns == 0 || rows == 0) return;
        try { _shell.ChangeWindowSize(columns, rows, 0, 0); }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or InvalidOperationException) { }
    }

    private List<AuthenticationMethod> BuildAuthMethods()
    {
        var methods = new List<AuthenticationMethod>();
        var username = _credentials.UserName;

        // Prefer the key when one is configured.
        if (!string.IsNullOrWhiteSpace(_credentials.PrivateKey))
        {
            var keys = SshKeys.Load(_credentials.PrivateKey!, _credentials.KeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(username, keys));
        }

        if (!string.IsNullOrEmpty(_credentials.Password))
        {
            methods.Add(new PasswordAuthenticationMethod(username, _credentials.Password));

            // Some servers only offer keyboard-interactive rather than the password method.
            // Answer any password prompt the server raises with the stored password.
            var interactive = new KeyboardInteractiveAuthenticationMethod(username);
            var password = _credentials.Password!;
            interactive.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts)
                    if (prompt.Request.Contains("password", StringComparison.OrdinalIgnoreCase))
                        prompt.Response = password;
            };
            methods.Add(interactive);
        }

        return methods;
    }

    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        var host = _entry.Host;
        var port = _entry.EffectivePort;
        var keyType = e.HostKeyName;
        var fingerprint = "SHA256:" + e.FingerPrintSHA256;

        var status = _knownHosts.Check(host, port, keyType, fingerprint);
        // Known keys are accepted without asking the user.
        if (status == HostKeyStatus.Trusted) { e.CanTrust = true; return; }

        var accepted = _confirmHostKey(new HostKeyPrompt(host, port, keyType, fingerprint, status));
        // Recorded only after the user accepts, so a declined Unknown or Changed key stays out of the
        // store.
        if (accepted) _knownHosts.Trust(host, port, keyType, fingerprint);
        e.CanTrust = accepted;
    }

    private void ReadLoop()
    {
        // One decoder for the whole loop: with flush false it holds a UTF-8 sequence split across
        // two reads until the rest arrives.
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[16 * 1024];
        // Sized so any single read fits: 16384 bytes allow up to 16385 chars.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        string? error = null;

        try
        {
            while (!_disposed)
            {
                var shell = _shell;
                if (shell is null) break;
                var read = shell.Read(buffer, 0, buffer.Length);
                if (read <= 0) break; // clean EOF

                // Can be 0 when the read ended mid-character; nothing is raised until the
                // character completes.
                var count = decoder.GetChars(buffer, 0, read, chars, 0, flush: false);
                if (count > 0)
                    OutputReceived?.Invoke(new string(chars, 0, count));
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or System.IO.IOException)
        {
            // Errors caused by Dispose tearing down the stream are reported as a clean close.
            if (!_disposed) error = ex.Message;
        }

        // Reached on EOF, error or disposal alike, so a subscriber always sees Closed when reading
        // stops.
        RaiseClosed(error);
    }

    private void RaiseClosed(string? error)
    {
        if (Interlocked.Exchange(ref _closedRaised, 1) == 0)
            Closed?.Invoke(error);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Each step is guarded separately so one failure doesn't skip the rest. The shell goes
        // before the client it runs on.
        try { _shell?.Dispose(); } catch { }
        try { if (_client?.IsConnected == true) _client.Disconnect(); } catch { }
        try { _client?.Dispose(); } catch { }
        // Nulling makes Send, Resize and the read loop stop early instead of using disposed
        // objects.
        _shell = null;
        _client = null;
    }
}
