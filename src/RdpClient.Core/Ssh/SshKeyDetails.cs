namespace RdpClient.Core.Ssh;

/// <summary>
/// Human-readable details of an OpenSSH key and its public line.
/// </summary>
public sealed record SshKeyDetails(
    string Description,
    string? Fingerprint,
    string? PublicKeyLine,
    bool PassphraseProtected);
