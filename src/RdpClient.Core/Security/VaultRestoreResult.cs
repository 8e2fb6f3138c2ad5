/*
 * Three outcomes of a vault restore, each given a fixed number.
 */
namespace RdpClient.Core.Security;

public enum VaultRestoreResult
{
    Restored = 0,
    WrongPassword = 1,
    NotABackup = 2
}
