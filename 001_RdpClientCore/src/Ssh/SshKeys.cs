using System.Text;
using Renci.SshNet;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Reads private keys as the vault stores them: as text, never as a file path.
/// </summary>
public static class SshKeys
{
    /// <summary>
    /// Parses the key text. Parsing the text (rather than wrapping an already loaded key) lets
    /// SSH.NET offer rsa-sha2-256/512 for RSA keys, which servers that refuse SHA-1 need. A
    /// missing or wrong passphrase throws SSH.NET's own exceptions.
    /// </summary>
    public static PrivateKeyFile Load(string keyText, string? passphrase)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(keyText));
        return new PrivateKeyFile(stream, string.IsNullOrEmpty(passphrase) ? null : passphrase);
    }
}
