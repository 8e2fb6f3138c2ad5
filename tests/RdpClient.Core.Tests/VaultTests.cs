using RdpClient.Core.Models;
using RdpClient.Core.Security;

namespace RdpClient.Core.Tests;

public sealed class VaultTests : IDisposable
{
    private const string Master = "tulip-river-cloud-42";

    /// <summary>The smallest Argon2 cost the vault accepts, so each derivation takes milliseconds.</summary>
    private static readonly VaultKdfParameters Fast = new(8, 1, 1);

    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private EncryptedVault Vault(string name = "vault.json") => new(_dir.File(name), Fast);

    private EncryptedVault Created()
    {
        var vault = Vault();
        vault.Create(Master);
        return vault;
    }

    [Fact]
    public void A_secret_is_sealed_and_opens_only_with_the_right_master_password()
    {
        var id = Guid.NewGuid();
        var vault = Created();
        vault.Save(id, "s3cret-value");
        var json = File.ReadAllText(vault.FilePath);
        Assert.Contains("\"argon2id\"", json);
        Assert.Contains("\"version\": 2", json);
        Assert.DoesNotContain("s3cret-value", json);

        vault.Lock();
        Assert.Null(vault.Get(id));
        Assert.Throws<InvalidOperationException>(() => vault.Save(id, "x"));
        var reopened = Vault();
        Assert.False(reopened.Unlock(Master + "x"));
        Assert.False(reopened.IsUnlocked);
        Assert.True(reopened.Unlock(Master));
        Assert.Equal("s3cret-value", reopened.Get(id));
        Assert.False(reopened.RollbackDetected);
        Assert.Throws<InvalidOperationException>(() => reopened.Create(Master));
    }

    [Fact]
    public void A_changed_header_fails_like_a_wrong_password()
    {
        var vault = Created();
        vault.Lock();
        File.WriteAllText(vault.FilePath, File.ReadAllText(vault.FilePath).Replace("\"iterations\": 1", "\"iterations\": 2"));
        Assert.False(vault.IsUnsupportedFormat);
        Assert.False(vault.Unlock(Master));
    }

    [Fact]
    public void Changing_the_master_password_keeps_every_secret()
    {
        var id = Guid.NewGuid();
        var vault = Created();
        vault.Save(id, "kept");
        vault.ChangeMasterPassword("a-new-master-password");
        vault.Lock();
        Assert.Throws<InvalidOperationException>(() => vault.ChangeMasterPassword("another-one-entirely"));

        Assert.False(vault.Unlock(Master));
        Assert.True(vault.Unlock("a-new-master-password"));
        Assert.Equal("kept", vault.Get(id));
        vault.Delete(id);
        Assert.Null(vault.Get(id));
    }

    [Fact]
    public void A_shared_login_serves_its_connections_and_its_absence_is_reported()
    {
        var vault = Created();
        var shared = vault.AddCredential("  Domain admin\n", " admin ", "CORP", "pa55");
        var entry = new ConnectionEntry { Username = "own", CredentialId = shared };
        vault.Save(entry.Id, "own-password");

        Assert.Equal(new ConnectionLogin("admin", "CORP", "pa55", "Domain admin"), vault.LoginFor(entry));
        vault.UpdateCredential(shared, "Admin", "root", "", password: null);
        Assert.Equal(new ConnectionLogin("root", "", "pa55", "Admin"), vault.LoginFor(entry));
        Assert.Equal(["Admin", "Login"], [.. vault.ListCredentials().Select(c => c.Name).Append(EncryptedVault.CleanCredentialName(" "))]);

        vault.DeleteCredential(shared);
        Assert.Throws<InvalidOperationException>(() => vault.UpdateCredential(shared, "x", "y", "", null));
        Assert.Equal(new ConnectionLogin("own", "", "own-password", null, SharedMissing: true), vault.LoginFor(entry));
        vault.Lock();
        Assert.Empty(vault.ListCredentials());
        Assert.Equal(new ConnectionLogin("own", "", null, null), vault.LoginFor(entry));
    }

    [Fact]
    public void A_connection_uses_its_vault_key_and_falls_back_to_its_own()
    {
        var vault = Created();
        var keyId = vault.AddSshKey("", "KEY-TEXT", "me@host");
        var entry = new ConnectionEntry { Protocol = ConnectionProtocol.Ssh, UsePrivateKey = true, SshKeyId = keyId };
        vault.SavePrivateKey(entry.Id, "OWN-KEY");

        Assert.Equal("KEY-TEXT", vault.PrivateKeyFor(entry));
        vault.RenameSshKey(keyId, "Work key");
        Assert.Equal(("Work key", "me@host"), (vault.GetSshKey(keyId)!.Name, vault.ListSshKeys().Single().Comment));
        vault.DeleteSshKey(keyId);
        Assert.Equal("OWN-KEY", vault.PrivateKeyFor(entry));
        Assert.Null(vault.PrivateKeyFor(new ConnectionEntry { SshKeyId = keyId }));
        vault.Delete(entry.Id);
        Assert.Null(vault.PrivateKeyFor(entry));
    }

    [Fact]
    public void A_backup_restores_the_earlier_vault_with_its_own_password()
    {
        var id = Guid.NewGuid();
        var backup = _dir.File("vault.backup");
        var vault = Created();
        vault.Save(id, "before");
        vault.Lock();
        vault.Backup(backup);
        Assert.True(EncryptedVault.IsBackupFile(backup));
        Assert.False(EncryptedVault.IsBackupFile(vault.FilePath));

        Assert.True(vault.Unlock(Master));
        vault.Save(id, "after");
        Assert.Equal(VaultRestoreResult.NotABackup, vault.Restore(vault.FilePath, Master, out _));
        Assert.Equal(VaultRestoreResult.WrongPassword, vault.Restore(backup, "wrong", out var none));
        Assert.Null(none);
        Assert.Equal("after", vault.Get(id));

        Assert.Equal(VaultRestoreResult.Restored, vault.Restore(backup, Master, out var kept));
        Assert.Equal("before", vault.Get(id));
        Assert.True(File.Exists(kept));
        // The restored file carries an older counter, yet it is not a rollback.
        vault.Lock();
        Assert.True(vault.Unlock(Master));
        Assert.False(vault.RollbackDetected);
    }

    [Fact]
    public void An_older_copy_put_back_is_detected_as_a_rollback()
    {
        var id = Guid.NewGuid();
        var vault = Created();
        vault.Save(id, "old");
        var old = File.ReadAllText(vault.FilePath);
        vault.Save(id, "new");
        vault.Lock();
        File.WriteAllText(vault.FilePath, old);

        Assert.True(vault.Unlock(Master));
        Assert.True(vault.RollbackDetected);
        vault.Lock();
        Assert.True(vault.Unlock(Master));
        Assert.True(vault.RollbackDetected);
        // Saving makes the file the newest one seen.
        vault.Save(id, "again");
        Assert.False(vault.RollbackDetected);
    }

    [Theory]
    [InlineData("""{ "format": "RubyRemote-vault", "version": 1, "kdf": { "name": "pbkdf2" } }""")]
    [InlineData("not json")]
    public void An_unsupported_vault_is_reported_and_archived(string content)
    {
        var vault = Vault();
        File.WriteAllText(vault.FilePath, content);
        Assert.True(vault.IsUnsupportedFormat);
        Assert.Throws<InvalidOperationException>(() => vault.Unlock(Master));

        Assert.Equal(_dir.File("vault.v1.old"), vault.ArchiveUnsupported());
        Assert.False(vault.Exists);
        File.WriteAllText(vault.FilePath, content);
        Assert.NotEqual(_dir.File("vault.v1.old"), vault.ArchiveUnsupported());
        vault.Create(Master);
        Assert.True(vault.IsUnlocked);
    }

    [Theory]
    [InlineData("", false, 0)]
    [InlineData("short-pass", false, 1)]
    [InlineData("Password123!", false, 0)]
    [InlineData("abcdefghijklmnop", false, 0)]
    [InlineData("abababababababab", false, 0)]
    [InlineData("lowercaseonlyword", true, 2)]
    [InlineData("tulip-river-cloud-42", true, 4)]
    public void A_master_password_must_be_long_and_not_guessable(string password, bool acceptable, int score)
    {
        var strength = PasswordPolicy.Evaluate(password);
        Assert.Equal((acceptable, score), (strength.IsAcceptable, strength.Score));
    }

    [Fact]
    public void Five_wrong_master_passwords_reach_the_limit_and_a_success_resets_it()
    {
        var attempts = new UnlockAttempts();
        Assert.False(attempts.RecordFailure());
        Assert.Equal("Wrong master password. 4 attempts left before RubyRemote closes.", attempts.FailureMessage());
        for (var i = 0; i < 3; i++) attempts.RecordFailure();
        Assert.Equal("Wrong master password. 1 attempt left before RubyRemote closes.", attempts.FailureMessage());
        Assert.True(attempts.RecordFailure());
        Assert.Equal("Wrong master password. Too many failed attempts.", attempts.FailureMessage());

        attempts.RecordSuccess();
        Assert.Equal((false, 5), (attempts.LimitReached, attempts.Remaining));
    }
}
