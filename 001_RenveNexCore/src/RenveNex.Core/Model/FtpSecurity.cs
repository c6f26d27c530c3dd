/*
 * FTP security options; Auto is first and is the zero value.
 */
namespace RenveNex.Core.Model;

public enum FtpSecurity
{
    Auto,
    None,
    Explicit,
    Implicit
}
