/*
 * Enums for a passphrase decision, a key type with RSA sizes, and an export format.
 */
namespace RdpClient.Core.Ssh;

public enum PassphraseDecision
{
    Use = 0,
    Mismatch = 1,
    ConfirmNone = 2
}

public enum SshKeyType
{
    Ed25519 = 0,
    Rsa3072 = 1,
    Rsa4096 = 2
}

public enum SshKeyExportFormat
{
    OpenSsh = 0,
    PuttyV3 = 1
}
