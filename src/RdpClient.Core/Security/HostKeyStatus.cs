/*
 * Three host key states, numbered explicitly; Unknown is zero, the default value.
 */
namespace RdpClient.Core.Security;

public enum HostKeyStatus
{
    Unknown = 0,
    Trusted = 1,
    Changed = 2
}
