using System.Text;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Security;
using RdpClient.Core.Ssh;
using Renci.SshNet.Common;

namespace RdpClient.Core.Tests;

[Collection("AppPaths")]
public class SshTerminalSessionTests
{
    private readonly SshServerFixture _server;

    public SshTerminalSessionTests(SshServerFixture server)
    {
        _server = server;
        Log.DirectoryOverride = server.LogFolder;
    }

    /// <summary>A connected session with its output and Closed calls gathered.</summary>
    private sealed class Shell : IDisposable
    {
        private readonly StringBuilder _output = new();
        public readonly List<string?> Closes = new();
        public SshTerminalSession Session { get; }

        public Shell(SshTerminalSession session)
        {
            Session = session;
            session.OutputReceived += text => { lock (_output) _output.Append(text); };
            session.Closed += error => { lock (Closes) Closes.Add(error); };
            session.ConnectAsync(80, 24).GetAwaiter().GetResult();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Sends the input and waits for text the shell must print in answer.</summary>
        public void Expect(string input, string expected)
        {
            Session.Send(input);
            SshServerFixture.WaitUntil(() => Output.Contains(expected), $"\"{expected}\" in {Output}");
        }

        public void Dispose() => Session.Dispose();
    }

    [Fact]
    public void A_password_login_runs_a_command_and_logs_the_attempt()
    {
        using var shell = new Shell(_server.Session());
        // The typed line echoes "ab$((6*7))cd"; only the shell's answer reads "ab42cd".
        shell.Expect("echo ab$((6*7))cd\n", "ab42cd");
        Assert.Contains($"SSH connect to 127.0.0.1:{_server.Port} as {_server.User}", File.ReadAllText(Log.CurrentFile));
    }

    [Theory]
    [InlineData(null, "ed25519")]
    // RSA also needs the rsa-sha2 signatures OpenSSH asks for, not SHA-1 ssh-rsa.
    [InlineData("kiwi-7", "rsa")]
    public void A_private_key_given_as_text_logs_in(string? passphrase, string type)
    {
        var (key, line) = _server.NewKey(passphrase, type);
        _server.Authorize(line);
        using var shell = new Shell(_server.Session(new SshCredentials(_server.User, null, key, passphrase)));
        shell.Expect("whoami\n", _server.User + "\r\n");
    }

    [Fact]
    public void A_generated_key_stored_with_a_passphrase_logs_in()
    {
        var key = SshKeyMaterial.Generate(SshKeyType.Ed25519, "tester@test");
        _server.Authorize(key.PublicKeyLine());
        using var shell = new Shell(_server.Session(new SshCredentials(_server.User, null, key.ToOpenSsh("kiwi-7"), "kiwi-7")));
        shell.Expect("whoami\n", _server.User + "\r\n");
    }

    [Fact]
    public void A_keyboard_interactive_only_server_is_answered_with_the_stored_password()
    {
        using var shell = new Shell(_server.Session(port: _server.KeyboardOnlyPort));
        shell.Expect("echo ab$((6*7))cd\n", "ab42cd");
    }

    [Fact]
    public async Task A_wrong_password_fails()
    {
        using var session = _server.Session(new SshCredentials(_server.User, "wrong"));
        await Assert.ThrowsAsync<SshAuthenticationException>(() => session.ConnectAsync(80, 24));
    }

    [Fact]
    public async Task A_wrong_key_passphrase_fails_as_an_authentication_error()
    {
        var key = SshKeyMaterial.Generate(SshKeyType.Ed25519, "tester@test");
        using var session = _server.Session(new SshCredentials(_server.User, null, key.ToOpenSsh("right one"), "wrong one"));
        await Assert.ThrowsAsync<SshAuthenticationException>(() => session.ConnectAsync(80, 24));
    }

    [Fact]
    public async Task An_unknown_host_key_is_offered_and_trusted_on_accept_and_only_then_opens_sftp()
    {
        var store = new KnownHostsStore(Path.Combine(_server.Root, Guid.NewGuid() + ".json"));
        var prompts = new List<HostKeyPrompt>();
        using var session = new SshTerminalSession(_server.Entry(), _server.Login, store, p => { prompts.Add(p); return true; });

        using (var untrusted = session.CreateSftpBrowser())
            await Assert.ThrowsAnyAsync<SshException>(() => untrusted.ConnectAsync());
        await session.ConnectAsync(80, 24);

        var prompt = Assert.Single(prompts);
        Assert.Equal(HostKeyStatus.Unknown, prompt.Status);
        Assert.Equal(HostKeyStatus.Trusted, store.Check("127.0.0.1", _server.Port, prompt.KeyType, prompt.FingerprintSha256));
        using var browser = session.CreateSftpBrowser();
        await browser.ConnectAsync();
        Assert.True(browser.IsConnected);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_declined_unknown_or_changed_host_key_fails_the_connect(bool trustedBefore)
    {
        var store = new KnownHostsStore(Path.Combine(_server.Root, Guid.NewGuid() + ".json"));
        if (trustedBefore) store.Trust("127.0.0.1", _server.Port, "ssh-ed25519", "SHA256:an-older-key");
        HostKeyPrompt? prompt = null;
        using var session = new SshTerminalSession(_server.Entry(), _server.Login, store, p => { prompt = p; return false; });

        await Assert.ThrowsAnyAsync<SshException>(() => session.ConnectAsync(80, 24));

        var expected = trustedBefore ? HostKeyStatus.Changed : HostKeyStatus.Unknown;
        Assert.Equal(expected, prompt!.Status);
        Assert.Equal(expected, store.Check("127.0.0.1", _server.Port, prompt.KeyType, prompt.FingerprintSha256));
    }

    [Fact]
    public void Typed_input_is_echoed_and_a_resize_reaches_the_terminal()
    {
        using var shell = new Shell(_server.Session());
        shell.Expect("typed-text", "typed-text");
        shell.Session.Send("\u0015"); // Ctrl+U drops the typed line
        shell.Session.Resize(100, 40);
        shell.Expect("stty size\n", "40 100");
    }

    [Fact]
    public void The_shell_exit_raises_Closed_once_with_null()
    {
        var shell = new Shell(_server.Session());
        shell.Session.Send("exit\n");
        SshServerFixture.WaitUntil(() => shell.Closes.Count > 0, "Closed");
        shell.Dispose();
        Assert.Equal(new string?[] { null }, shell.Closes);
    }

    [Fact]
    public async Task InstallPublicKeyAsync_adds_a_key_once_then_reports_it_present()
    {
        var (key, line) = _server.NewKey();
        using var session = _server.Session();

        Assert.True(await session.InstallPublicKeyAsync(line));
        Assert.False(await session.InstallPublicKeyAsync(line));

        Assert.Single(File.ReadAllLines(_server.AuthorizedKeys), l => l == line);
        using var shell = new Shell(_server.Session(new SshCredentials(_server.User, null, key)));
        shell.Expect("whoami\n", _server.User + "\r\n");
    }
}
