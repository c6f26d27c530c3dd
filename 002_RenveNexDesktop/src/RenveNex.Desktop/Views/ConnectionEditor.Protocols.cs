/*
 * Gives the connection editor window a fixed list of six protocols and helpers that fill its
 * password and passphrase boxes from character arrays.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Core.Model;

namespace RenveNex.Desktop.Views;

public partial class ConnectionEditor : Window
{
    static readonly ConnectionProtocol[] Protocols =
    {
        ConnectionProtocol.Rdp, ConnectionProtocol.Ssh, ConnectionProtocol.Vnc,
        ConnectionProtocol.Telnet, ConnectionProtocol.Http, ConnectionProtocol.Ftp,
    };
    /// <summary>
    /// Returns the new box text, because an assignment expression yields the assigned value.
    /// </summary>
    string Pw(char[] chars) => PasswordBox.Text = new string(chars);
    string Key(char[] chars) => KeyPassphraseBox.Text = new string(chars);
}
