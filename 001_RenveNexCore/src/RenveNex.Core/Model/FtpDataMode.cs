/*
 * FTP data connection modes, with Passive first and therefore the zero value.
 */
namespace RenveNex.Core.Model;

public enum FtpDataMode
{
    Passive,
    Active
}
