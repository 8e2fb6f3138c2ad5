using RdpClient.Core.Security;

namespace RdpClient.Core.Tests;

public sealed class KnownHostsTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void A_host_key_is_unknown_until_trusted_and_a_different_one_is_changed()
    {
        var path = _dir.File("known_hosts.json");
        var first = new KnownHostsStore(path);
        Assert.Equal(HostKeyStatus.Unknown, first.Check("Srv.example", 22, "ssh-ed25519", "SHA256:aaa"));
        first.Trust("Srv.example", 22, "ssh-ed25519", "SHA256:aaa");

        var store = new KnownHostsStore(path);
        Assert.Equal(HostKeyStatus.Trusted, store.Check("srv.EXAMPLE", 22, "ssh-ed25519", "SHA256:aaa"));
        Assert.Equal(HostKeyStatus.Changed, store.Check("srv.example", 22, "ssh-ed25519", "SHA256:AAA"));
        Assert.Equal(HostKeyStatus.Unknown, store.Check("srv.example", 2222, "ssh-ed25519", "SHA256:aaa"));
        Assert.Equal(HostKeyStatus.Unknown, store.Check("srv.example", 22, "ssh-rsa", "SHA256:aaa"));
        // Accepting the new key replaces the old one.
        store.Trust("srv.example", 22, "ssh-ed25519", "SHA256:bbb");
        Assert.Equal(HostKeyStatus.Changed, new KnownHostsStore(path).Check("srv.example", 22, "ssh-ed25519", "SHA256:aaa"));
    }
}
