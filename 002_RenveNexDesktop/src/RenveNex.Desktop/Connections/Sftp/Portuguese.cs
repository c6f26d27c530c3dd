using System.Globalization;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// The number format the file browser shows sizes in. One instance, so sizes agree
/// everywhere they are shown.
/// </summary>
public static class Portuguese
{
    /// <summary>
    /// A decimal comma, and a non-breaking space between digit groups.
    /// </summary>
    public static readonly NumberFormatInfo Numbers = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = "\u00a0"
    };
}
