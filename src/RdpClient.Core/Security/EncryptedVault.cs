using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using RdpClient.Core.Models;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Security;

/// <summary>
/// Saved passwords for ALL connections, sealed under one master password. One vault file holds
/// every secret, encrypted with AES-256-GCM (authenticated — a wrong key or tampered file fails
/// the tag instead of decrypting to garbage) under an Argon2id key. The master password itself
/// is never stored — only its key-derivation output lives in memory while unlocked.
/// </summary>
public sealed class EncryptedVault
{
    // v2 derives the key with Argon2id, whose memory hardness makes GPU/ASIC cracking far more
    // expensive than iteration count alone does. The version lives in the plaintext header, so
    // a file of another version is recognised as unsupported rather than taken for a wrong
    // password.
    public const int FormatVersion = 2;
    private const string FormatName = "RubyRemote-vault";
    private const string KdfName    = "argon2id";
    private const int KeySize   = 32;          // AES-256
    private const int SaltSize  = 16;
    private const int NonceSize = 12;          // 96-bit GCM nonce
    private const int TagSize   = 16;

    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // KDF id + parameters + salt: public, kept in the clear in the vault file so it stays
    // openable after the defaults change, and bound into AES-GCM as associated data so none
    // of it can be altered unnoticed.
    private sealed record Header(
        int Version, string KdfName, VaultKdfParameters Kdf, byte[] Salt)
    {
        /// <summary>
        /// Every header field goes into the associated data. Editing any of them in the file, such
        /// as the salt or m, t or p, makes the tag check fail. With m=65536, t=3 and p=4 the string
        /// reads "RubyRemote-vault|2|argon2id|m=65536|t=3|p=4|salt=&lt;base64&gt;".
        /// </summary>
        public byte[] AssociatedData() => Encoding.UTF8.GetBytes(
            $"{FormatName}|{Version}|{KdfName}|m={Kdf.MemoryKiB}|t={Kdf.Iterations}|p={Kdf.Parallelism}|salt={Convert.ToBase64String(Salt)}");
    }

    // The vault file on disk.
    private sealed class VaultFile
    {
        public string? Format { get; set; }
        public int Version { get; set; }
        public KdfInfo? Kdf { get; set; }
        public string? Salt { get; set; }
        public string? Nonce { get; set; }
        public string? Data { get; set; }
    }

    private sealed class KdfInfo
    {
        public int MemoryKiB { get; set; }
        public int Iterations { get; set; }
        public int Parallelism { get; set; }
        public string Name { get; set; } = "";
    }

    // The decrypted contents.
    private sealed class Payload
    {
        /// <summary>
        /// Raised on every save and compared with the seen counter on unlock.
        /// </summary>
        public long Counter { get; set; }
        public string VaultId { get; set; } = "";
        public Dictionary<string, string> Secrets { get; set; } = new();
        /// <summary>
        /// The JSON name is pinned to "keys" whatever naming policy is in use, so existing files
        /// keep reading.
        /// </summary>
        [JsonPropertyName("keys")]
        public Dictionary<string, string> Keys { get; set; } = new();
        public Dictionary<string, StoredSshKey> SshKeys { get; set; } = new();
        public Dictionary<string, StoredCredential> Credentials { get; set; } = new();
    }

    private sealed class StoredSshKey
    {
        public string? Comment { get; set; }
        public DateTime Created { get; set; }
        public string Name { get; set; } = "";
        public string PrivateKey { get; set; } = "";
    }

    private sealed class StoredCredential
    {
        public string? Domain { get; set; }
        public string? Password { get; set; }
        public DateTime Created { get; set; }
        public string Name { get; set; } = "";
        public string UserName { get; set; } = "";
    }

    // null when the file isn't something we recognize — wrong format name, a version other than
    // this build's, an unknown KDF, out-of-range parameters, or a bad salt. Unrecognized is
    // distinct from a wrong password: the caller offers to archive it rather than "try again".
    private static Header? HeaderOf(VaultFile file)
    {
        // The version must match this build exactly. Any other version, older or newer, is
        // unsupported.
        if (file.Format != FormatName || file.Version != FormatVersion) return null;
        var kdf = file.Kdf;
        if (kdf is null || kdf.Name != KdfName) return null;
        var parameters = new VaultKdfParameters(kdf.MemoryKiB, kdf.Iterations, kdf.Parallelism);
        if (!parameters.IsReasonable) return null;
        try
        {
            var salt = Convert.FromBase64String(file.Salt ?? "");
            // The salt must be exactly 16 bytes. Anything else, or base64 that fails to parse,
            // marks the file unsupported.
            return salt.Length == SaltSize ? new Header(file.Version, kdf.Name, parameters, salt) : null;
        }
        catch (FormatException) { return null; }
    }

    // Derives the vault key with Argon2id (RFC 9106), via Konscious.Security.Cryptography.
    private static byte[] DeriveKey(string password, Header header)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            using var kdf = new Argon2id(passwordBytes)
            {
                Salt = header.Salt,
                MemorySize = header.Kdf.MemoryKiB,
                Iterations = header.Kdf.Iterations,
                DegreeOfParallelism = header.Kdf.Parallelism
            };
            return kdf.GetBytes(KeySize);
        }
        finally
        {
            // The UTF-8 copy of the password doesn't outlive the derivation.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    private readonly string _path;
    private readonly string _statePath;
    private readonly VaultKdfParameters _kdf;
    private byte[]? _key;                      // 32-byte AES key while unlocked
    private Header? _header;
    private Payload? _payload;
    /// <summary>
    /// Guards all key and payload state. LockStateChanged is raised only after the lock is
    /// released.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="path">Where the vault file lives. Defaults to vault.json in
    /// <c>AppPaths.DataDirectory</c>; overridable so the test suite can work in a throwaway
    /// directory instead of the real app-data folder.</param>
    public EncryptedVault(string? path = null, VaultKdfParameters? kdf = null, string? statePath = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDirectory, "vault.json");
        // Kept OUTSIDE the vault file, so restoring an older copy of the vault doesn't bring
        // back an older seen counter with it — see RollbackDetected.
        _statePath = statePath ?? (path is null ? AppPaths.VaultStateFile : _path + ".state");
        _kdf = kdf ?? VaultKdfParameters.Default; // override mainly for fast tests
    }

    public string FilePath => _path;
    public bool Exists => File.Exists(_path);
    public bool IsUnlocked => _key is not null;

    /// <summary>
    /// Set in <see cref="Unlock"/> when the vault on disk carries an OLDER counter than this
    /// install has already seen — i.e. someone put back an earlier copy of the file. Unlock then
    /// leaves the seen counter as it was instead of lowering it to that file's.
    /// Cleared by the next save, by <see cref="Create"/> and by <see cref="Restore"/>.
    /// </summary>
    public bool RollbackDetected { get; private set; }

    public bool IsUnsupportedFormat
    {
        get
        {
            if (!Exists) return false;
            // An unreadable or inaccessible file is not called unsupported, so it is never offered
            // for archiving.
            try { return ReadHeader() is null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    public string ArchiveUnsupported()
    {
        lock (_gate)
        {
            var dir = Path.GetDirectoryName(_path)!;
            var target = Path.Combine(dir, "vault.v1.old");
            // If the plain name is taken, a local-time stamp to the second is added instead.
            if (File.Exists(target)) target = Path.Combine(dir, $"vault.v1.{DateTime.Now:yyyyMMdd-HHmmss}.old");
            File.Move(_path, target);
            return target;
        }
    }

    public event EventHandler? LockStateChanged;

    public void Create(string masterPassword)
    {
        ArgumentException.ThrowIfNullOrEmpty(masterPassword);
        lock (_gate)
        {
            if (Exists) throw new InvalidOperationException("A vault already exists.");
            var header = new Header(FormatVersion, KdfName, _kdf, RandomNumberGenerator.GetBytes(SaltSize));
            _key = DeriveKey(masterPassword, header);
            _header = header;
            // A fresh vault gets a new id, so it never inherits another vault's seen counter.
            _payload = new Payload { VaultId = Guid.NewGuid().ToString("N") };
            RollbackDetected = false;
            Persist();
        }
        LockStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <returns>true if the master password was correct.</returns>
    public bool Unlock(string masterPassword)
    {
        lock (_gate)
        {
            if (!Exists) throw new InvalidOperationException("No vault exists yet.");
            var file = ReadFile();
            // A missing file, unparseable JSON or an unrecognized header all count as unsupported
            // and throw. Only a failed decrypt returns false.
            var header = file is null ? null : HeaderOf(file);
            if (header is null)
                throw new InvalidOperationException("This vault was made by an older version and can't be opened.");
            var key = DeriveKey(masterPassword, header);
            var payload = DecryptPayload(key, header, file!);
            if (payload is null)
            {
                // A key that failed to decrypt is zeroed, and no field is touched, so a wrong
                // password leaves the vault locked exactly as it was.
                CryptographicOperations.ZeroMemory(key);
                return false;
            }
            // Key, header and payload are installed together and only after a successful decrypt.
            _key = key;
            _header = header;
            _payload = payload;
            // Anti-rollback: compare the counter against what this install has SEEN before,
            // and do NOT mark an older file as seen.
            var seen = ReadSeenCounter(payload.VaultId);
            // An equal counter is the same file opened again and is not a rollback. Example: seen
            // 7 and file 5 sets the flag, and the seen counter stays at 7.
            RollbackDetected = seen > payload.Counter;
            // A rolled-back file is never recorded as seen, so a later unlock of that same file
            // still reports it.
            if (!RollbackDetected) WriteSeenCounter(payload.VaultId, payload.Counter);
        }
        LockStateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Lock()
    {
        lock (_gate)
        {
            ForgetKey();
            _header = null;
            _payload = null;
        }
        LockStateChanged?.Invoke(this, EventArgs.Empty);
    }

    // --- Master-password rotation: re-keys the vault under a new password.

    /// <summary>
    /// Re-encrypts the vault under a fresh salt and a key derived from <paramref name="newMasterPassword"/>.
    /// The in-memory payload (every stored secret) is preserved verbatim — only the envelope's
    /// KDF parameters / salt and the wrapping key change. Throws InvalidOperationException if
    /// locked.
    /// </summary>
    public void ChangeMasterPassword(string newMasterPassword)
    {
        ArgumentException.ThrowIfNullOrEmpty(newMasterPassword);
        lock (_gate)
        {
            RequireUnlocked();                                     // throws if locked (keeps _payload)
            // A new salt is made on every change, and the current default KDF parameters are used,
            // not the ones read from the file. The rewritten file can therefore carry different m,
            // t and p values.
            var header = new Header(FormatVersion, KdfName, _kdf, RandomNumberGenerator.GetBytes(SaltSize));
            var newKey = DeriveKey(newMasterPassword, header);
            // The old key is zeroed only after the new key has been derived. If derivation throws,
            // the vault stays unlocked under the old key.
            ForgetKey();                  // zero the OLD key before replacing it
            _key = newKey;
            _header = header;
            // Persist also bumps the counter. Putting back the file sealed under the old password
            // is therefore detected as a rollback.
            Persist();                    // Persist() serializes _payload (untouched) under the new key
        }
    }

    // --- Secrets -----------------------------------------------------------------------

    // The dictionaries are keyed by the *full* GUID string ("D"): GUIDs are 128 random bits, and
    // any 8-char prefix would contain only ~32 bits of entropy — trivial to collide.
    public void Save(Guid connectionId, string secret)
    {
        lock (_gate)
        {
            RequireUnlocked().Secrets[connectionId.ToString("D")] = secret;
            Persist();
        }
    }

    public string? Get(Guid connectionId)
    {
        lock (_gate)
            return _payload is not null && _payload.Secrets.TryGetValue(connectionId.ToString("D"), out var s) ? s : null;
    }

    public void Delete(Guid connectionId)
    {
        lock (_gate)
        {
            // When locked, deletion does nothing and does not throw, unlike Save.
            if (_payload is null) return;
            // Both the password and any embedded private key for the connection are removed. The
            // file is rewritten only if something was actually removed.
            var removedSecret = _payload.Secrets.Remove(connectionId.ToString("D"));
            var removedKey = _payload.Keys.Remove(connectionId.ToString("D"));
            if (removedSecret || removedKey) Persist();
        }
    }

    // --- SSH private key (PEM text) per connection, kept inside the encrypted vault rather than
    // a bare file on disk ------------------------------------------------------------------

    public void SavePrivateKey(Guid connectionId, string keyText)
    {
        lock (_gate)
        {
            RequireUnlocked().Keys[connectionId.ToString("D")] = keyText;
            Persist();
        }
    }

    public string? GetPrivateKey(Guid connectionId)
    {
        lock (_gate)
            return _payload is not null && _payload.Keys.TryGetValue(connectionId.ToString("D"), out var k) ? k : null;
    }

    public void DeletePrivateKey(Guid connectionId)
    {
        lock (_gate)
        {
            if (_payload is null) return;
            if (_payload.Keys.Remove(connectionId.ToString("D"))) Persist();
        }
    }

    // New connections reference an SSH key stored INSIDE this vault by id; older ones embed it
    // per-connection, keyed by the connection id itself. One lookup that hides the difference:
    // when the shared key can't be found, resolution falls back to the entry's OWN embedded key.
    public string? PrivateKeyFor(ConnectionEntry entry)
    {
        if (!entry.UsePrivateKey) return null;
        // GetSshKey returns null when the vault is locked or the key id is gone. Either way
        // resolution falls back to the key embedded under the connection's own id.
        if (entry.SshKeyId is { } keyId && GetSshKey(keyId) is { } shared) return shared.PrivateKey;
        return GetPrivateKey(entry.Id);
    }

    // --- Shared SSH keys, stored as their own section of this vault rather than a separate
    // file: an SSH key is as sensitive as a password and gets the same protection.

    public IReadOnlyList<VaultSshKey> ListSshKeys()
    {
        lock (_gate)
            return _payload is null
                ? new List<VaultSshKey>()
                : _payload.SshKeys.Select((p) => ToKey(p.Key, p.Value)).Where((k) => k is not null).Select((k) => k!)
                    .OrderBy((k) => k.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public VaultSshKey? GetSshKey(Guid id)
    {
        lock (_gate)
            return _payload is not null && _payload.SshKeys.TryGetValue(id.ToString("D"), out var s)
                ? ToKey(id.ToString("D"), s) : null;
    }

    public Guid AddSshKey(string name, string privateKey, string? comment = null)
    {
        lock (_gate)
        {
            var payload = RequireUnlocked();
            var id = Guid.NewGuid();
            payload.SshKeys[id.ToString("D")] = new StoredSshKey
            {
                Name = CleanKeyName(name), PrivateKey = privateKey,
                Comment = comment ?? "", Created = DateTime.UtcNow
            };
            Persist();
            return id;
        }
    }

    public void RenameSshKey(Guid id, string name)
    {
        lock (_gate)
        {
            if (!RequireUnlocked().SshKeys.TryGetValue(id.ToString("D"), out var stored)) return;
            stored.Name = CleanKeyName(name);
            Persist();
        }
    }

    public void DeleteSshKey(Guid id)
    {
        lock (_gate)
        {
            // Callers must refuse to delete a key a connection still uses.
            if (RequireUnlocked().SshKeys.Remove(id.ToString("D"))) Persist();
        }
    }

    public static string CleanKeyName(string? name)
    {
        // Printable only — control characters in a name are useless, and keeping them out
        // keeps the picker tidy without special-casing it anywhere else.
        var clean = new string((name ?? "").Where((c) => !char.IsControl(c)).ToArray()).Trim();
        // Control characters are removed and the name trimmed before it is cut to 100 characters.
        // A name that ends up empty becomes "SSH key".
        if (clean.Length > 100) clean = clean[..100];
        return clean.Length == 0 ? "SSH key" : clean;
    }

    private static VaultSshKey? ToKey(string id, StoredSshKey stored)
    {
        // Entries with an unparseable id or an empty private key are left out of lists and
        // lookups.
        if (!Guid.TryParse(id, out var guid) || string.IsNullOrEmpty(stored.PrivateKey)) return null;
        return new VaultSshKey(guid, stored.Name, stored.PrivateKey, stored.Comment ?? "", stored.Created);
    }

    /// <summary>
    /// Unlocked means both the key and the payload are present.
    /// </summary>
    private Payload RequireUnlocked() => _key is null || _payload is null
        ? throw new InvalidOperationException("The password vault is locked.") : _payload;

    private void ForgetKey()
    {
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }

    private void Persist()
    {
        var payload = RequireUnlocked();
        var header = _header!;
        // Anti-rollback: the plaintext file can be restored from an older copy (backup, sync,
        // VM snapshot), which would resurrect since-deleted passwords — or let
        // ChangeMasterPassword revert to the old one. Bump a counter that lives INSIDE the
        // encrypted blob (a pre-rollback file can't know about later changes) and also in a
        // small sibling state file whose path this app derives itself, outside the vault
        // file — so the counter can be compared against what we saw, and it's not trivially
        // restored along with the vault.
        payload.Counter = Math.Max(payload.Counter, ReadSeenCounter(payload.VaultId)) + 1;
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson);
        // A fresh random nonce on every save means the same key and nonce pair is never used for
        // two different plaintexts.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // AES-GCM: encrypt + authenticate the whole payload in one pass.
        var dataWithTag = new byte[plaintext.Length + TagSize];
        try
        {
            using var gcm = new AesGcm(_key!, TagSize);
            gcm.Encrypt(nonce, plaintext, dataWithTag.AsSpan(0, plaintext.Length),
                        dataWithTag.AsSpan(plaintext.Length, TagSize), header.AssociatedData());
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
        var file = new VaultFile
        {
            Format = FormatName, Version = header.Version,
            Kdf = new KdfInfo
            {
                Name = header.KdfName, MemoryKiB = header.Kdf.MemoryKiB,
                Iterations = header.Kdf.Iterations, Parallelism = header.Kdf.Parallelism
            },
            Salt = Convert.ToBase64String(header.Salt),
            Nonce = Convert.ToBase64String(nonce),
            Data = Convert.ToBase64String(dataWithTag)
        };
        // The vault is written before the seen counter. If writing the state fails or is cut
        // short, the state only lags and the next unlock raises it again. The reverse order could
        // leave a seen counter above the file on disk, which would be reported as a false
        // rollback.
        JsonFile.WriteAtomic(_path, file);
        WriteSeenCounter(payload.VaultId, payload.Counter);
        RollbackDetected = false;     // this file is ours now
    }

    private static Payload? DecryptPayload(byte[] key, Header header, VaultFile file)
    {
        byte[]? plaintext = null;
        try
        {
            var nonce = Convert.FromBase64String(file.Nonce ?? "");
            var dataWithTag = Convert.FromBase64String(file.Data ?? "");
            // These checks run before slicing. They reject a wrong-size nonce and any data shorter
            // than the 16-byte tag. A 116-byte blob splits into 100 bytes of ciphertext and a
            // 16-byte tag.
            if (nonce.Length != NonceSize || dataWithTag.Length < TagSize) return null;
            var cipherLength = dataWithTag.Length - TagSize;
            plaintext = new byte[cipherLength];
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(nonce, dataWithTag.AsSpan(0, cipherLength), dataWithTag.AsSpan(cipherLength, TagSize),
                        plaintext, header.AssociatedData());
            var p = JsonSerializer.Deserialize<Payload>(plaintext, PayloadJson);
            // A payload that decrypts but has no vault id, or deserializes to null, is treated
            // like a wrong password. The seen-counter lookup depends on a non-empty id.
            return p is { VaultId.Length: > 0 } ? p : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            return null;   // wrong key (GCM tag mismatch) or corrupt envelope
        }
        finally { if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>Reads the header without decrypting — lets the app tell a vault this build can
    /// open from one it can't, before ever asking for the master password.</summary>
    private Header? ReadHeader()
    {
        var file = ReadFile();
        return file is null ? null : HeaderOf(file);
    }

    /// <summary>The vault envelope on disk. A file that isn't the expected shape counts as
    /// unsupported rather than "wrong password".</summary>
    private VaultFile? ReadFile()
    {
        try { return JsonFile.Read<VaultFile>(_path); }
        catch (JsonException) { return null; }
    }

    // --- Anti-rollback state -------------------------------------------------------------

    private long ReadSeenCounter(string vaultId)
    {
        try
        {
            var all = JsonFile.Read<Dictionary<string, long>>(_statePath);
            // A missing state file, an unknown vault id or a read error all give 0. With no
            // recorded state, no rollback can be detected.
            return all is not null && all.TryGetValue(vaultId, out var c) ? c : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return 0; }
    }

    private void WriteSeenCounter(string vaultId, long counter, bool force = false)
    {
        try
        {
            var all = JsonFile.Read<Dictionary<string, long>>(_statePath) ?? new Dictionary<string, long>();
            // Never lower it unless forced — a save in progress might carry an older view.
            if (!force && all.TryGetValue(vaultId, out var seen) && seen >= counter) return;
            all[vaultId] = counter;
            // The state directory may not exist yet when the state file is written for the first
            // time.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
            JsonFile.WriteAtomic(_statePath, all);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    // --- Credentials: named logins shared across connections, the same way SSH keys are --------

    /// <summary>Every credential, but only while unlocked. A locked vault legitimately has
    /// none to show — returning metadata anyway would invite showing names a caller can't back up.</summary>
    public IReadOnlyList<VaultCredential> ListCredentials()
    {
        lock (_gate)
        {
            // Both fields are checked, so a payload without a key never lists anything.
            if (_payload is null || _key is null) return Array.Empty<VaultCredential>();
            return _payload.Credentials.Select((p) => ToCredential(p.Key, p.Value))
                .OfType<VaultCredential>().OrderBy((c) => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public VaultCredential? GetCredential(Guid id)
    {
        lock (_gate)
            return _payload is not null && _key is not null
                && _payload.Credentials.TryGetValue(id.ToString("D"), out var s)
                ? ToCredential(id.ToString("D"), s) : null;
    }

    public Guid AddCredential(string name, string userName, string domain, string password)
    {
        var id = Guid.NewGuid();
        lock (_gate)
        {
            var payload = RequireUnlocked();
            payload.Credentials[id.ToString("D")] = new StoredCredential
            {
                Name = CleanCredentialName(name), UserName = (userName ?? "").Trim(),
                Domain = (domain ?? "").Trim(), Password = password ?? "", Created = DateTime.UtcNow
            };
            Persist();
        }
        return id;
    }

    public void UpdateCredential(Guid id, string name, string userName, string domain, string? password)
    {
        lock (_gate)
        {
            var payload = RequireUnlocked();
            // Updating a credential that is gone throws, while renaming a missing SSH key silently
            // does nothing.
            if (!payload.Credentials.TryGetValue(id.ToString("D"), out var stored))
                throw new InvalidOperationException("That credential is no longer in the vault.");
            stored.Name = CleanCredentialName(name);
            stored.UserName = (userName ?? "").Trim();
            stored.Domain = (domain ?? "").Trim();
            // A null password means "keep what's stored" — the editor never reads the existing
            // one back out, since the dialog is the wrong place to re-display a secret.
            if (password is not null) stored.Password = password;
            Persist();
        }
    }

    public void DeleteCredential(Guid id)
    {
        lock (_gate)
        {
            // Callers are responsible for refusing to delete one a connection still uses.
            if (RequireUnlocked().Credentials.Remove(id.ToString("D"))) Persist();
        }
    }

    public static string CleanCredentialName(string? name)
    {
        var clean = new string((name ?? "").Where((c) => !char.IsControl(c)).ToArray()).Trim();
        // The same rules apply as for key names, with "Login" as the fallback.
        return clean.Length == 0 ? "Login" : clean.Length > 100 ? clean[..100] : clean;
    }

    /// <summary>
    /// The login a connection actually sends, resolved through whichever source applies and
    /// falling back to the connection's own stored login when its credential is gone or the
    /// vault is locked. Does not prompt or connect — a credential missing from an unlocked vault
    /// is reported as metadata (<see cref="ConnectionLogin"/>) so the caller can react.
    /// </summary>
    public ConnectionLogin LoginFor(ConnectionEntry entry)
    {
        if (entry.CredentialId is { } id && GetCredential(id) is { } cred)
            return new ConnectionLogin(cred.UserName, cred.Domain, cred.Password.Length > 0 ? cred.Password : null,
                cred.Name, false);

        // Locked vault or missing credential: fall back to whatever THIS connection stored,
        // rather than blanking the form — and when the vault is unlocked, report that the
        // credential is gone, so the UI never silently presents the fallback.
        if (entry.CredentialId is not null)
            return new ConnectionLogin(entry.Username, entry.Domain, Get(entry.Id), null, IsUnlocked);
        return new ConnectionLogin(entry.Username, entry.Domain, Get(entry.Id), null, false);
    }

    private static VaultCredential? ToCredential(string id, StoredCredential stored)
    {
        if (!Guid.TryParse(id, out var guid)) return null;
        return new VaultCredential(guid, stored.Name, stored.UserName, stored.Domain ?? "", stored.Password ?? "",
            stored.Created);
    }

    // --- Backup / restore of the whole vault file --------------------------------------

    // A backup wraps the vault's own, already-encrypted envelope in one more plaintext layer,
    // so it can ONLY be unlocked by the master password that sealed it.
    public const string BackupFormatName = "rubyremote-vault-backup";
    public const int BackupFormatVersion = 1;

    private sealed class BackupFile
    {
        public string? Format { get; set; }
        public int Version { get; set; }
        public DateTime Created { get; set; }
        public VaultFile? Vault { get; set; }
    }

    /// <summary>
    /// Exports the vault — still encrypted under its own master password, so the backup is only
    /// as strong as that password + the KDF params. Throws InvalidOperationException if there's
    /// no valid vault to back up.
    /// </summary>
    public void Backup(string backupPath)
    {
        lock (_gate)
        {
            var file = ReadFile();
            // Backup checks only the header and copies the encrypted envelope as it is. It never
            // decrypts, so it works while the vault is locked.
            if (file is null || HeaderOf(file) is null)
                throw new InvalidOperationException("There's no vault to back up.");
            JsonFile.WriteAtomic(backupPath, new BackupFile
            {
                Format = BackupFormatName, Version = BackupFormatVersion,
                Created = DateTime.UtcNow, Vault = file
            });
        }
    }

    /// <summary>True when the file is a vault backup rather than a .rdp (or anything else).</summary>
    public static bool IsBackupFile(string path)
    {
        try
        {
            var backup = JsonFile.Read<BackupFile>(path);
            // The embedded vault must have a header this build accepts. Otherwise the backup could
            // not be restored here.
            return backup is { Format: BackupFormatName, Version: BackupFormatVersion, Vault: not null }
                && HeaderOf(backup.Vault!) is not null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Restores a vault backup, replacing the current vault, then unlocks it with
    /// <paramref name="masterPassword"/> (the password that was set when the backup was taken).
    /// The displaced vault is copied next to it first (reported via <paramref name="keptCopy"/>)
    /// rather than overwritten blind.
    /// </summary>
    public VaultRestoreResult Restore(string backupPath, string masterPassword, out string? keptCopy)
    {
        keptCopy = null;
        BackupFile? backup;
        // Only malformed JSON maps to NotABackup. I/O errors reach the caller.
        try { backup = JsonFile.Read<BackupFile>(backupPath); }
        catch (JsonException) { return VaultRestoreResult.NotABackup; }
        if (backup is null || backup.Format != BackupFormatName || backup.Version != BackupFormatVersion
            || backup.Vault is null || HeaderOf(backup.Vault) is not { } header)
            return VaultRestoreResult.NotABackup;

        // Argon2 runs before the lock is taken, so other vault calls are not held up during
        // derivation. A null password is derived as an empty string and fails the tag like any
        // wrong password.
        var key = DeriveKey(masterPassword ?? "", header);
        var payload = DecryptPayload(key, header, backup.Vault);   // also authenticates the ciphertext
        if (payload is null)
        {
            CryptographicOperations.ZeroMemory(key);   // never derived as the unlock key — don't leave it in memory
            return VaultRestoreResult.WrongPassword;   // existing vault untouched — nothing written yet
        }

        lock (_gate)
        {
            if (Exists)   // set the displaced vault aside before copying the backup over it
            {
                // The kept copy is a vault, so it belongs beside the vault file.
                var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
                var stem = Path.GetFileNameWithoutExtension(_path);
                // The invariant culture keeps the stamp in plain digits whatever the current
                // culture is.
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                keptCopy = Path.Combine(directory, $"{stem}.before-restore-{stamp}.json");
                for (var n = 2; File.Exists(keptCopy); n++)
                    keptCopy = Path.Combine(directory, $"{stem}.before-restore-{stamp}-{n}.json");
                // File.Copy does not overwrite, and the loop above has already picked an unused
                // name. Example: "vault.before-restore-20240101-120000-2.json".
                File.Copy(_path, keptCopy);   // preserve the previous vault before overwriting
            }
            // The backup's envelope is written exactly as stored. It was already authenticated
            // above with the given password.
            JsonFile.WriteAtomic(_path, backup.Vault);
            // Forced, because a backup usually carries a lower counter than the one already seen.
            // Without force the seen value would stay higher, and the next unlock would report the
            // restored vault as a rollback.
            WriteSeenCounter(payload.VaultId, payload.Counter, true);   // never report the restored file as a rollback
            // The old in-memory key must NOT outlive a restore: forget it, then install the
            // restored vault's key, header and payload together.
            ForgetKey();
            _key = key;
            _header = header;
            _payload = payload;
            RollbackDetected = false;   // this file is the one we just unlocked — nothing to warn about
        }
        LockStateChanged?.Invoke(this, EventArgs.Empty);
        return VaultRestoreResult.Restored;
    }
}
