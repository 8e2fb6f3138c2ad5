using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Ssh;

namespace RdpClient.Core.Tests;

/// <summary>
/// Tests that set a process-wide override (AppPaths, Log) run here, one after another. The SSH
/// and SFTP tests are among them because the code they drive logs; they share the server.
/// </summary>
[CollectionDefinition("AppPaths", DisableParallelization = true)]
public sealed class AppPathsCollection : ICollectionFixture<SshServerFixture>;

/// <summary>
/// A real OpenSSH server for the SSH and SFTP tests: installs Debian's openssh-server when it is
/// missing, creates its own account (home in a temp folder) and runs two sshd instances on free
/// ports of 127.0.0.1 with their own host key — <see cref="Port"/> offers password,
/// keyboard-interactive and public-key login and SFTP, <see cref="KeyboardOnlyPort"/> only
/// keyboard-interactive. A fresh account per run keeps parallel runs in other folders apart.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    public const string Sshd = "/usr/sbin/sshd";
    public string Root { get; } = Directory.CreateTempSubdirectory("rr-sshd-").FullName;
    public string User { get; } = "rrt" + Guid.NewGuid().ToString("N")[..8];
    public string Password { get; } = "Pw-" + Guid.NewGuid().ToString("N")[..12];
    public string Home => Path.Combine(Root, "home");
    public int Port { get; }
    public int KeyboardOnlyPort { get; }
    /// <summary>Trusts the servers' host key; <see cref="Session"/> uses it.</summary>
    public KnownHostsStore KnownHosts { get; }
    /// <summary>For <c>Log.DirectoryOverride</c>, so the code under test logs here.</summary>
    public string LogFolder => Path.Combine(Root, "logs");
    private readonly List<Process> _servers = new();
    private int _keys;

    public SshServerFixture()
    {
        if (!File.Exists(Sshd))
        {
            Run("apt-get", "update");
            Run("apt-get", "install -y openssh-server");
        }
        // The account must reach its home inside the temp folder; sshd needs its privilege
        // separation folder, which only the (unused) system service would create.
        Run("chmod", "755 " + Root);
        Directory.CreateDirectory("/run/sshd");
        // useradd fails while another run holds the lock on /etc/passwd.
        for (int i = 0; ; i++)
            try { Run("useradd", $"-m -d {Home} -s /bin/bash {User}"); break; }
            catch (InvalidOperationException) when (i < 20) { Thread.Sleep(250); }
        Run("chpasswd", "", $"{User}:{Password}\n");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Root}/host_key");
        Port = Start("main", "PasswordAuthentication yes\nPubkeyAuthentication yes\n");
        KeyboardOnlyPort = Start("kbd", "PasswordAuthentication no\nPubkeyAuthentication no\n");
        // "256 SHA256:… root@host (ED25519)"
        var fingerprint = Run("ssh-keygen", $"-l -f {Root}/host_key.pub").Split(' ')[1];
        KnownHosts = new KnownHostsStore(Path.Combine(Root, "known_hosts.json"));
        foreach (var port in new[] { Port, KeyboardOnlyPort })
            KnownHosts.Trust("127.0.0.1", port, "ssh-ed25519", fingerprint);
    }

    private int Start(string name, string auth)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = Path.Combine(Root, name + ".conf");
        File.WriteAllText(config, $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {Root}/host_key
            PidFile none
            AllowUsers {User}
            UsePAM yes
            KbdInteractiveAuthentication yes
            {auth}Subsystem sftp internal-sftp

            """);
        var server = Process.Start(Sshd, $"-D -f {config} -E {Root}/{name}.log");
        _servers.Add(server);
        WaitUntil(() =>
        {
            if (server.HasExited) throw new InvalidOperationException($"sshd exited with {server.ExitCode}");
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }, "sshd to listen");
        return port;
    }

    /// <summary>A new key pair from ssh-keygen: the private key as text (as the vault stores it)
    /// and the public key line.</summary>
    public (string PrivateKey, string PublicLine) NewKey(string? passphrase = null, string type = "ed25519")
    {
        var file = Path.Combine(Root, "key" + Interlocked.Increment(ref _keys));
        Run("ssh-keygen", $"-q -t {type} -N \"{passphrase}\" -C test@rr -f {file}");
        return (File.ReadAllText(file), File.ReadAllText(file + ".pub").Trim());
    }

    /// <summary>Adds a public key line to the account's authorized_keys.</summary>
    public void Authorize(string publicLine)
    {
        Directory.CreateDirectory(Path.Combine(Home, ".ssh"));
        File.AppendAllText(AuthorizedKeys, publicLine + "\n");
        Chown(Path.Combine(Home, ".ssh"));
    }

    public string AuthorizedKeys => Path.Combine(Home, ".ssh", "authorized_keys");

    /// <summary>A fresh empty folder in the account's home, local path and remote path alike.</summary>
    public string NewFolder()
    {
        var path = Path.Combine(Home, "t" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        Chown(path);
        return path;
    }

    /// <summary>Gives what the tests wrote as root to the account.</summary>
    public void Chown(string path) => Run("chown", $"-R {User}: {path}");

    public ConnectionEntry Entry(int? port = null) =>
        new() { Host = "127.0.0.1", Port = port ?? Port, Protocol = ConnectionProtocol.Ssh, Username = User };

    public SshCredentials Login => new(User, Password);

    /// <summary>A session to a server whose host key is already trusted, so nobody is asked.</summary>
    public SshTerminalSession Session(SshCredentials? credentials = null, int? port = null) =>
        new(Entry(port), credentials ?? Login, KnownHosts, _ => throw new InvalidOperationException("Asked about a trusted key"));

    /// <summary>Ends every connection the servers hold, as when the server goes away.</summary>
    public void KillSessions()
    {
        foreach (var server in _servers)
            foreach (var id in File.ReadAllText($"/proc/{server.Id}/task/{server.Id}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                try { Process.GetProcessById(int.Parse(id)).Kill(entireProcessTree: true); } catch (ArgumentException) { }
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    private static string Run(string file, string arguments, string? input = null)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardInput = input is not null, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DEBIAN_FRONTEND"] = "noninteractive";
        using var process = Process.Start(start)!;
        if (input is not null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {arguments} failed ({process.ExitCode}): {error}{output.Result}");
        return output.Result;
    }

    public void Dispose()
    {
        foreach (var server in _servers)
            try { server.Kill(entireProcessTree: true); server.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Run("userdel", "-f " + User); } catch (InvalidOperationException) { }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
