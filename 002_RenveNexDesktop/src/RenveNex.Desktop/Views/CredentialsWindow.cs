/*
 * Shows a modal prompt for a user name, domain and password, and gives the caller a
 * TypedCredentials, or null on cancel. AskAsync builds the window with prefilled text and awaits
 * ShowDialog. On opening, focus goes to the first field that still needs input. Connect wraps the
 * password in a ProtectedSecret and clears the box before closing with the result.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Core.Vault;

namespace RenveNex.Desktop.Views;

public partial class CredentialsWindow : Window
{
    public CredentialsWindow() : this("CYMENEX Connect", "", "", "") { }

    public CredentialsWindow(string title, string? reason, string username, string domain)
    {
        InitializeComponent();
        TitleText.Text = title;
        ReasonText.Text = reason;
        // The reason line is hidden when the reason is null, empty or only spaces.
        ReasonText.IsVisible = !string.IsNullOrWhiteSpace(reason);
        UserBox.Text = username;
        DomainBox.Text = domain;
        Opened += Window_Opened;
    }

    public static Task<TypedCredentials?> AskAsync(
        Window owner, string title, string? reason, string username, string domain)
        => new CredentialsWindow(title, reason, username, domain).ShowDialog<TypedCredentials?>(owner);

    /// <summary>
    /// A password of only spaces still enables Connect, but the user name needs a non-blank
    /// character.
    /// </summary>
    private void Field_Changed(object? sender, TextChangedEventArgs e)
        => ConnectButton.IsEnabled = !string.IsNullOrWhiteSpace(UserBox.Text)
                                     && !string.IsNullOrEmpty(PasswordBox.Text);

    private void Window_Opened(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UserBox.Text))
        {
            UserBox.Focus();
            return;
        }
        PasswordBox.Focus();
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        ProtectedSecret? secret = ProtectedSecret.FromChars(PasswordBox.Text.AsSpan());
        // A null secret or blank user name leaves the dialog open with no result.
        if (secret is null || string.IsNullOrWhiteSpace(UserBox.Text)) return;

        // The password box is cleared before closing, so the typed text no longer sits in the
        // control.
        PasswordBox.Text = "";
        Close(new TypedCredentials(UserBox.Text.Trim(),
                                     (DomainBox.Text ?? "").Trim(),
                                     secret,
                                     SaveCheck.IsChecked == true));
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // The awaited task yields null on cancel.
        PasswordBox.Text = "";
        Close(null);
    }
}
