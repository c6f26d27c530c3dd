/*
 * FTP transfer modes; Auto is first and is the zero value.
 */
namespace RenveNex.Core.Model;

public enum FtpTransferMode
{
    Auto,
    Binary,
    Ascii
}
