/*
 * Lets the user edit the vault session's settings, theme, Windows Hello enrolment, master password
 * and Gestão 360 account from one dialog. Idle, clipboard and checkbox values are written to
 * session.Settings and saved only when Save is clicked. Theme changes apply live as a preview, and
 * Close restores the theme captured at construction. Hello, password change and account sign-in
 * act at once through the session instead of waiting for Save. Two flags guard the Hello checkbox:
 * one stops events from the constructor and load phase from enrolling, the other marks an uncheck
 * made in code after a failed enrolment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenveNex.App.Services;

namespace RenveNex.App.Views;

public partial class SettingsWindow : ChromeWindow
{
    private readonly VaultSession _session;
    /// <summary>
    /// Captured before any preview so Close_Click can put the theme back.
    /// </summary>
    private readonly AppTheme _initialTheme;

    // The Hello checkbox is configured in XAML, so `Checked` can fire during
    // InitializeComponent — before the session exists and before we know whether
    // the machine supports Hello at all.
    private bool _helloReady;
    /// <summary>
    /// Set only while a failed enrolment unchecks the box in code, so the uncheck branch knows not
    /// to report that Hello was turned off.
    /// </summary>
    private bool _reverting;

    public SettingsWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        // Formatted with the invariant culture so the box shows plain digits.
        IdleBox.Text = session.Settings.IdleLockMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ClipboardBox.Text = session.Settings.ClipboardClearSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LockOnMinimizeCheck.IsChecked = session.Settings.LockOnMinimize;
        SendKeysCheck.IsChecked = session.Settings.SendKeysToSession;
        ShowVaultState();

        _initialTheme = ThemeManager.Current;
        // The combo's item order has to match the AppTheme values, since the index is cast to and
        // from AppTheme here, in Theme_Changed and in Save_Click.
        ThemeBox.SelectedIndex = (int)_initialTheme;

        // Shows the current enrolment; _helloReady is still false, so this assignment cannot start
        // an enrolment in Hello_Changed.
        HelloCheck.IsChecked = HelloUnlock.IsEnrolled;
        HelloCheck.IsEnabled = false; // off until we know the machine allows it
        Loaded += async (_, _) =>
        {
            // Support is checked only after load; the checkbox stays disabled until then, and
            // _helloReady is set only once the hint is filled in.
            var supported = await HelloUnlock.IsSupportedAsync();
            HelloCheck.IsEnabled = supported;
            HelloHint.Text = supported
                ? "Abre o cofre com PIN, rosto ou impressão digital nesta máquina. A palavra-passe mestra continua a funcionar."
                : HelloUnlock.IsRemoteSession
                    ? "O Windows Hello não está disponível numa sessão de ambiente de trabalho remoto. Entre com a palavra-passe mestra, ou use o Hello na própria máquina."
                    : "O Windows Hello não está configurado nesta conta Windows.";
            _helloReady = true;
        };
    }

    private async void Hello_Changed(object sender, RoutedEventArgs e)
    {
        if (!_helloReady) return;
        HelloError.Visibility = Visibility.Collapsed;

        if (HelloCheck.IsChecked == true)
        {
            // Disabled while enrolment is awaited so the box cannot be toggled again mid-call; the
            // finally re-enables it whether enrolment succeeds or fails.
            HelloCheck.IsEnabled = false;
            try
            {
                await _session.EnrolHelloAsync();
                StatusText.Text = "Windows Hello activado.";
            }
            catch (Exception ex)
            {
                // Roll the visible state back, or the checkbox would claim Hello is
                // on while every unlock attempt quietly falls back to the password.
                _reverting = true;
                try { HelloCheck.IsChecked = false; } finally { _reverting = false; }
                HelloError.Text = "Não foi possível activar: " + HelloUnlock.Describe(ex);
                HelloError.Visibility = Visibility.Visible;
            }
            finally
            {
                HelloCheck.IsEnabled = true;
            }
        }
        else
        {
            // The _reverting check covers an uncheck that comes from the failed-enrolment path
            // above rather than from the user, keeping the error message as the only feedback.
            HelloUnlock.Disable();
            if (!_reverting) StatusText.Text = "Windows Hello desactivado.";
        }
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Fires during InitializeComponent before the session exists; guard with IsLoaded-ish check.
        if (IsLoaded) ThemeManager.Apply((AppTheme)ThemeBox.SelectedIndex);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Stored as the AppTheme member name rather than as the combo index.
        _session.Settings.Theme = ((AppTheme)ThemeBox.SelectedIndex).ToString();
        // Unparsable or negative input leaves the old value in place: "abc" or "-5" is ignored,
        // while "0" is accepted.
        if (int.TryParse(IdleBox.Text, out var idle) && idle >= 0) _session.Settings.IdleLockMinutes = idle;
        if (int.TryParse(ClipboardBox.Text, out var clip) && clip >= 0) _session.Settings.ClipboardClearSeconds = clip;
        _session.Settings.LockOnMinimize = LockOnMinimizeCheck.IsChecked == true;
        _session.Settings.SendKeysToSession = SendKeysCheck.IsChecked == true;
        _session.Settings.Save();
        // Setting DialogResult closes the dialog; the previewed theme stays because only
        // Close_Click reverts it.
        DialogResult = true;
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var newPassword = NewPasswordBox.Password;
        // A score below 2 is rejected, and strength is checked before the match, so a weak
        // password is reported as weak even when the two boxes differ.
        if (PasswordStrengthMeter.Evaluate(newPassword).Score < 2)
        {
            StatusText.Text = "Escolha uma palavra-passe mestra mais forte.";
            return;
        }
        if (newPassword != ConfirmBox.Password)
        {
            StatusText.Text = "As palavras-passe não coincidem.";
            return;
        }
        try
        {
            await _session.ChangeMasterPasswordAsync(newPassword);
            StatusText.Text = "Palavra-passe mestra alterada.";
        }
        catch (Exception ex)
        {
            // Re-enrolling can fail after the password did change. Hello has to come off with
            // it, or it would keep rejecting the new password without ever falling back to it.
            StatusText.Text = "Palavra-passe alterada, mas o Windows Hello foi desactivado: " + ex.Message;
            HelloCheck.IsChecked = false;
        }
        // Both boxes are cleared after success or the Hello failure, but stay filled on the early
        // returns so the user can correct them.
        NewPasswordBox.Clear();
        ConfirmBox.Clear();
    }

    // --- Vault account (Gestão 360) ---

    private void ShowVaultState()
    {
        var signedIn = _session.Gestao360.IsSignedIn;
        VaultSignedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        VaultSignedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        VaultBadgeText.Text = signedIn ? "ligado" : "sem sessão";
        // A resource reference rather than a fixed brush, so the badge colour follows theme
        // changes while the window is open.
        VaultBadgeText.SetResourceReference(TextBlock.ForegroundProperty, signedIn ? "Success" : "Muted");
        VaultAccountText.Text = _session.Gestao360.Username ?? "";
        VaultError.Visibility = Visibility.Collapsed;
    }

    private void VaultPassword_KeyDown(object sender, KeyEventArgs e)
    {
        // The task is discarded; SignInToVaultAsync reports its expected errors and restores the
        // button itself.
        if (e.Key == Key.Enter) _ = SignInToVaultAsync();
    }

    private void VaultSignIn_Click(object sender, RoutedEventArgs e) => _ = SignInToVaultAsync();

    private async Task SignInToVaultAsync()
    {
        var username = VaultUserBox.Text.Trim();
        if (username.Length == 0 || VaultPasswordBox.Password.Length == 0)
        {
            ShowVaultError("Escreva o utilizador e a palavra-passe.");
            return;
        }
        var pin = VaultPinBox.Password;
        // The PIN must be exactly six ASCII digits: "123456" passes, while "12345" or "12a456"
        // does not.
        if (pin.Length != 6 || !pin.All(char.IsAsciiDigit))
        {
            ShowVaultError("Escreva o PIN dos cofres: 6 algarismos.");
            return;
        }

        // Kept disabled while the sign-in call is awaited so a second attempt cannot start; the
        // finally re-enables it.
        VaultSignInButton.IsEnabled = false;
        VaultError.Visibility = Visibility.Collapsed;
        try
        {
            await _session.Gestao360.SignInAsync(username, VaultPasswordBox.Password, pin);
            VaultPasswordBox.Clear();
            VaultPinBox.Clear();
            ShowVaultState();
        }
        catch (RenveNex.Core.Gestao360.Gestao360Exception ex)
        {
            // Only the PIN is wiped after a rejected sign-in; the username and password stay for
            // another try.
            VaultPinBox.Clear();
            ShowVaultError(ex.Message);
        }
        finally
        {
            VaultSignInButton.IsEnabled = true;
        }
    }

    private void VaultSignOut_Click(object sender, RoutedEventArgs e)
    {
        _session.Gestao360.SignOut();
        ShowVaultState();
    }

    private void ShowVaultError(string message)
    {
        VaultError.Text = message;
        VaultError.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Apply(_initialTheme); // revert live preview
        DialogResult = false;
    }
}
