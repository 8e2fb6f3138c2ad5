/*
 * Two connection protocols, RDP and SSH, each with an explicit number.
 */
namespace RdpClient.Core.Models;

public enum ConnectionProtocol
{
    Rdp = 0,
    Ssh = 1
}
