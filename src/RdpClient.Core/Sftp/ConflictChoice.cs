/*
 * Three conflict choices; Replace is zero, so it is the default value.
 */
namespace RdpClient.Core.Sftp;

public enum ConflictChoice
{
    Replace = 0,
    Skip = 1,
    Cancel = 2
}
