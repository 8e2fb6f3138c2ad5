/*
 * Keeps SSH host key fingerprints per host, port and key type in a JSON file: Check answers
 * Unknown, Trusted or Changed, and Trust adds or replaces an entry and rewrites the whole file.
 * The file is read once, on first use, and cached, with both calls under one lock.
 */
using RdpClient.Core.Storage;

namespace RdpClient.Core.Security;

public sealed class KnownHostsStore
{
    private readonly string _path;
    private Dictionary<string, string>? _entries;
    private readonly object _gate = new();

    public KnownHostsStore(string? path = null)
    {
        _path = path ?? AppPaths.KnownHostsFile;
    }

    public static string Key(string host, int port, string keyType)
    {
        // The host is lowercased, so "Server", port 22, "ssh-ed25519" gives "[server]:22
        // ssh-ed25519", the same key as "server".
        return $"[{host.ToLowerInvariant()}]:{port} {keyType}";
    }

    public HostKeyStatus Check(string host, int port, string keyType, string fingerprint)
    {
        lock (_gate)
        {
            if (!Load().TryGetValue(Key(host, port, keyType), out string? known))
            {
                return HostKeyStatus.Unknown;
            }

            // Ordinal comparison, so any difference in the fingerprint, even in letter case,
            // counts as Changed.
            return string.Equals(known, fingerprint, StringComparison.Ordinal)
                ? HostKeyStatus.Trusted
                : HostKeyStatus.Changed;
        }
    }

    public void Trust(string host, int port, string keyType, string fingerprint)
    {
        lock (_gate)
        {
            Dictionary<string, string> entries = Load();
            entries[Key(host, port, keyType)] = fingerprint;
            JsonFile.WriteAtomic(_path, entries);
        }
    }

    private Dictionary<string, string> Load()
    {
        // A null read is cached as an empty dictionary, so the next Trust starts the file fresh.
        return _entries ??= JsonFile.Read<Dictionary<string, string>>(_path) ?? new Dictionary<string, string>();
    }
}
