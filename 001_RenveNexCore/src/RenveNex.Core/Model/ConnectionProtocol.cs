/*
 * Connection protocols a connection entry can use, such as RDP, SSH and FTP.
 */
namespace RenveNex.Core.Model;

public enum ConnectionProtocol
{
    Rdp,
    Ssh,
    Vnc,
    Telnet,
    Http,
    Https,
    Ftp
}
