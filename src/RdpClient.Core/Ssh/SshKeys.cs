using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Reads private keys as the vault stores them: as text, never as a file path.
/// </summary>
public static class SshKeys
{
    /// <summary>
    /// Parses the key text. Parsing the text (rather than wrapping an already loaded key) lets
    /// SSH.NET offer rsa-sha2-256/512 for RSA keys, which servers that refuse SHA-1 need. A
    /// missing passphrase throws SshPassPhraseNullOrEmptyException; a wrong one throws
    /// SshAuthenticationException, which the login's passphrase prompt answers (SSH.NET itself
    /// reports it as a plain SshException or a CryptographicException).
    /// </summary>
    public static PrivateKeyFile Load(string keyText, string? passphrase)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(keyText));
        try { return new PrivateKeyFile(stream, string.IsNullOrEmpty(passphrase) ? null : passphrase); }
        catch (Exception ex) when (!string.IsNullOrEmpty(passphrase)
            && ex is CryptographicException or SshException and not SshAuthenticationException)
        {
            throw new SshAuthenticationException("The key passphrase is wrong.", ex);
        }
    }

    /// <summary>
    /// Whether key text can be stored for logging in, without asking for its passphrase: a
    /// protected key is valid and needs one; anything else gives a sentence for the user.
    /// </summary>
    public static SshKeyCheck Check(string keyText)
    {
        var text = keyText.Trim();
        if (text.StartsWith("ssh-") || text.StartsWith("ecdsa-") || text.StartsWith("sk-") || text.Contains("PUBLIC KEY"))
            return new SshKeyCheck(false, false, "", "That's the public key; choose the private key file (the one without .pub).");
        if (!text.Contains("PRIVATE KEY") && !text.StartsWith("PuTTY-User-Key-File-"))
            return new SshKeyCheck(false, false, "", "That's not a private key file.");
        try
        {
            using var file = Load(text, null);
            return new SshKeyCheck(true, false, SshKeyMaterial.DescriptionOf(file.Key), null);
        }
        catch (SshPassPhraseNullOrEmptyException) { return new SshKeyCheck(true, true, "Protected", null); }
        // SSH.NET's message names an unsupported type, e.g. "OpenSSH key type 'ssh-dss' is not supported."
        catch (Exception ex) { return new SshKeyCheck(false, false, "", "This key can't be read: " + ex.Message); }
    }
}

/// <summary>The result of <see cref="SshKeys.Check"/>; Error is set only when the key is not valid.</summary>
public sealed record SshKeyCheck(bool IsValid, bool NeedsPassphrase, string Description, string? Error);
