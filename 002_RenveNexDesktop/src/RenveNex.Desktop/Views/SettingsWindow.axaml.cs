/*
 * A settings dialog that edits a VaultSession: idle lock, clipboard clearing, theme, master
 * password, Gestao360 vault sign-in and Touch ID enrolment. The constructor fills the controls
 * from session.Settings and remembers the current theme. Theme changes preview immediately, Save
 * persists everything and closes with true, and Cancel restores the remembered theme and closes
 * with false. Touch ID toggles run asynchronously and are exposed through PendingTouchId.
 * SetTouchIdQuietly changes the check box without starting enrolment or disabling.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenveNex.Desktop.Controls;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class SettingsWindow : Window
{
    private readonly VaultSession _session;
    /// <summary>
    /// Captured before any preview so Cancel can undo live theme changes made by Theme_Changed.
    /// </summary>
    private readonly AppTheme _themeOnOpen;
    /// <summary>
    /// Stays false during construction, so setting ThemeBox.SelectedIndex there does not re-apply
    /// the theme.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Becomes true only after the window opens and availability has been checked; until then
    /// TouchId_Changed ignores every check box change.
    /// </summary>
    private bool _touchIdReady;
    // Evita que reverter a caixa abra o sensor outra vez.
    private bool _reverting;

    /// <summary>
    /// Builds a standalone session over a vault file in the temp directory, with fresh AppSettings
    /// and three null arguments.
    /// </summary>
    public SettingsWindow() : this(new VaultSession(
        new RenveNex.Core.Storage.VaultStore(System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "renvenex-design.mcv"),
            new RenveNex.Core.Vault.PortableMachineProtector()),
        new AppSettings(), null, null, null)) { }

    // Termina só depois de concluir ou falhar a alteração do Touch ID.
    internal Task PendingTouchId { get; private set; } = Task.CompletedTask;

    public SettingsWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        _themeOnOpen = ThemeManager.Current;
        IdleBox.Text = session.Settings.IdleLockMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ClipboardBox.Text = session.Settings.ClipboardClearSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The combo box index mirrors the AppTheme numeric value; Theme_Changed and Save cast it
        // back the same way.
        ThemeBox.SelectedIndex = (int)_themeOnOpen;
        LockOnMinimizeCheck.IsChecked = session.Settings.LockOnMinimize;
        SendKeysCheck.IsChecked = session.Settings.SendKeysToSession;
        ShowVaultState();
        InitialiseTouchId();
        // Set last so the control assignments above cannot trigger theme application.
        _ready = true;
    }

    private void Theme_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_ready) ThemeManager.Apply((AppTheme)ThemeBox.SelectedIndex);
    }

    private void ChangePassword_Click(object? sender, RoutedEventArgs e)
    {
        var candidate = NewPasswordBox.Text ?? "";
        // Strength is checked before the confirmation match, so a weak password is reported even
        // if both boxes differ.
        if (PasswordStrengthMeter.Evaluate(candidate).Score < 2)
        {
            StatusText.Text = "Escolha uma palavra-passe mestra mais forte.";
            return;
        }
        if (candidate != (ConfirmBox.Text ?? ""))
        {
            StatusText.Text = "As palavras-passe não coincidem.";
            return;
        }
        try
        {
            _session.ChangeMasterPassword(candidate);
            StatusText.Text = "Palavra-passe mestra alterada.";
        }
        catch (TouchIdRewrapException ex)
        {
            // The password change itself succeeded; only the Touch ID rewrap failed.
            StatusText.Text = "Palavra-passe alterada, mas o Touch ID foi desactivado: " + ex.Message;
            // Unchecked quietly so this does not start a Disable or an enrolment through
            // TouchId_Changed.
            SetTouchIdQuietly(false);
        }
        // Reached on success or a rewrap failure; any other exception propagates and leaves both
        // boxes filled.
        NewPasswordBox.Text = "";
        ConfirmBox.Text = "";
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Unparsable or negative input keeps the stored value, e.g. "abc" or "-5" leaves
        // IdleLockMinutes unchanged; zero is accepted.
        if (int.TryParse(IdleBox.Text, out var idle) && idle >= 0) _session.Settings.IdleLockMinutes = idle;
        if (int.TryParse(ClipboardBox.Text, out var clear) && clear >= 0) _session.Settings.ClipboardClearSeconds = clear;
        _session.Settings.LockOnMinimize = LockOnMinimizeCheck.IsChecked == true;
        _session.Settings.SendKeysToSession = SendKeysCheck.IsChecked == true;
        var theme = (AppTheme)ThemeBox.SelectedIndex;
        // Stored as the enum name, not the index.
        _session.Settings.Theme = theme.ToString();
        _session.Settings.Save();
        ThemeManager.Apply(theme);
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        ThemeManager.Apply(_themeOnOpen);
        Close(false);
    }

    private void ShowVaultState()
    {
        var signedIn = _session.Gestao360.IsSignedIn;
        VaultSignedIn.IsVisible = signedIn;
        VaultSignedOut.IsVisible = !signedIn;
        VaultBadgeText.Text = signedIn ? "ligado" : "sem sessão";
        // Bound to a resource observable rather than set once, so the colour follows theme changes
        // while the window is open.
        VaultBadgeText.Bind(TextBlock.ForegroundProperty,
            this.GetResourceObservable(signedIn ? "Success" : "Muted"));
        VaultAccountText.Text = _session.Gestao360.Username ?? "";
        VaultError.IsVisible = false;
    }

    private void VaultPassword_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            // Marked handled so Enter goes no further; the sign-in task is not awaited.
            e.Handled = true;
            _ = SignInToVaultAsync();
        }
    }

    private void VaultSignIn_Click(object? sender, RoutedEventArgs e) => _ = SignInToVaultAsync();

    internal async Task SignInToVaultAsync()
    {
        var user = (VaultUserBox.Text ?? "").Trim();
        var password = VaultPasswordBox.Text ?? "";
        if (user.Length == 0 || password.Length == 0)
        {
            ShowVaultError("Escreva o utilizador e a palavra-passe.");
            return;
        }
        var pin = VaultPinBox.Text ?? "";
        // Exactly six ASCII digits: "12345" and "12a456" are both rejected before any network
        // call.
        if (pin.Length != 6 || !pin.All(char.IsAsciiDigit))
        {
            ShowVaultError("Escreva o PIN dos cofres: 6 algarismos.");
            return;
        }
        // Disabled until the finally block so a second click or Enter cannot start an overlapping
        // sign-in.
        VaultSignInButton.IsEnabled = false;
        VaultError.IsVisible = false;
        try
        {
            await _session.Gestao360.SignInAsync(user, password, pin);
            VaultPasswordBox.Text = "";
            VaultPinBox.Text = "";
            ShowVaultState();
        }
        catch (RenveNex.Core.Gestao360.Gestao360Exception ex)
        {
            // Only the PIN is cleared on failure; user name and password stay for a retry.
            VaultPinBox.Text = "";
            ShowVaultError(ex.Message);
        }
        finally { VaultSignInButton.IsEnabled = true; }
    }

    private void VaultSignOut_Click(object? sender, RoutedEventArgs e)
    {
        _session.Gestao360.SignOut();
        ShowVaultState();
    }

    private void ShowVaultError(string message)
    {
        VaultError.Text = message;
        VaultError.IsVisible = true;
    }

    /// <summary>The Touch ID card shows only where the platform supports it; availability is checked once open.</summary>
    private void InitialiseTouchId()
    {
        TouchIdCard.IsVisible = TouchIdUnlock.IsPlatformSupported;
        if (!TouchIdCard.IsVisible) return;
        SetTouchIdQuietly(_session.TouchId.IsEnrolled);
        // Availability is checked only once the window has opened.
        Opened += ShowTouchIdAvailability;
    }

    private void ShowTouchIdAvailability(object? sender, EventArgs e)
    {
        var availability = _session.TouchId.CheckAvailability();
        // Kept enabled when already enrolled, even if unavailable, so the user can still switch
        // Touch ID off.
        TouchIdCheck.IsEnabled = availability.IsAvailable || _session.TouchId.IsEnrolled;
        TouchIdHint.Text = availability.Message;
        _touchIdReady = true;
    }

    private void TouchId_Changed(object? sender, RoutedEventArgs e)
    {
        // The task is stored so callers can await the enrol or disable started by this change.
        if (_touchIdReady && !_reverting) PendingTouchId = ApplyTouchIdAsync();
    }

    private async Task ApplyTouchIdAsync()
    {
        TouchIdError.IsVisible = false;
        if (TouchIdCheck.IsChecked == true)
        {
            TouchIdCheck.IsEnabled = false;
            try
            {
                await _session.EnrolTouchIdAsync();
                StatusText.Text = "Touch ID activado.";
            }
            catch (Exception ex)
            {
                // Reverted quietly so the failed enrolment is not followed by a Disable call.
                SetTouchIdQuietly(false);
                TouchIdError.Text = "Não foi possível activar: " + TouchIdUnlock.Describe(ex);
                TouchIdError.IsVisible = true;
            }
            finally
            {
                TouchIdCheck.IsEnabled = true;
            }
        }
        else
        {
            _session.TouchId.Disable();
            StatusText.Text = "Touch ID desactivado.";
        }
    }

    private void SetTouchIdQuietly(bool value)
    {
        // TouchId_Changed, raised by the assignment, sees _reverting and does nothing; finally
        // clears the flag even if the setter throws.
        _reverting = true;
        try { TouchIdCheck.IsChecked = value; }
        finally { _reverting = false; }
    }
}
