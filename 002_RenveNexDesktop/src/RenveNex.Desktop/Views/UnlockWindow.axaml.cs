/*
 * Runs the master-password window, which either creates a new vault or unlocks an existing one,
 * chosen once in the constructor by whether the session's store exists. The primary button goes to
 * CreateAsync or UnlockAsync. Both run vault work through Task.Run, attach the resulting vault to
 * the shared VaultSession and call Finish, which raises Unlocked. When Touch ID is enrolled, a
 * second path unlocks through the session instead, and availability is checked again on each
 * activation while no prompt is running. Failed password attempts are counted, and from the third
 * one on they briefly lock the password box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class UnlockWindow : Window
{
    private readonly VaultSession _session;
    /// <summary>
    /// Fixed at construction. It decides both the labels and which path Primary_Click takes.
    /// </summary>
    private readonly bool _creating;
    /// <summary>
    /// Counts failed unlocks for the whole life of the window and is never reset, so each failure
    /// from the third on waits Math.Min(10, _attempts) seconds.
    /// </summary>
    private int _attempts;
    /// <summary>
    /// True while a Touch ID prompt is running, so that RefreshTouchId, which fires on every
    /// activation, cannot re-enable the button during the prompt.
    /// </summary>
    private bool _touchIdBusy;

    /// <summary>
    /// The in-flight Touch ID prompt, or null.
    /// </summary>
    internal System.Threading.Tasks.Task? PendingTouchId { get; private set; }

    public event Action? Unlocked;

    /// <summary>
    /// Backs the parameterless constructor with a session over a fresh, empty temp directory.
    /// </summary>
    public UnlockWindow() : this(DesignSession())
    {
    }

    /// <summary>Creates the vault when the store has none yet; otherwise unlocks it.</summary>
    public UnlockWindow(VaultSession session)
    {
        InitializeComponent();
        _session = session;
        // Read only here, so a vault file that appears later does not switch the window out of
        // create mode.
        _creating = !session.Store.Exists;
        Heading.Text = _creating ? "Criar o cofre" : "Desbloquear o cofre";
        Subheading.Text = _creating
            ? "Escolha a palavra-passe mestra que protege as suas ligações. Não é guardada e não pode ser recuperada."
            : "Introduza a palavra-passe mestra para abrir as suas ligações.";
        PrimaryText.Text = _creating ? "Criar cofre" : "Desbloquear";
        ConfirmPanel.IsVisible = _creating;
        PasswordBox.TextChanged += Password_TextChanged;
        // Only the confirm box also updates the step indicator. The password box just refreshes
        // the strength meter.
        ConfirmBox.TextChanged += Inputs_TextChanged;
        Opened += Window_Opened;
        SizeChanged += Window_SizeChanged;
        InitialiseTouchId();
    }

    private static VaultSession DesignSession()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renvenex-design-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return new VaultSession(new VaultStore(Path.Combine(dir, "vault.mcv"),
            new PortableMachineProtector()), new AppSettings());
    }

    private void UpdateStrength()
    {
        // The strength meter is only relevant when a new password is being chosen.
        if (!_creating) return;
        var s = PasswordStrengthMeter.Evaluate(PasswordBox.Text ?? "");
        StrengthBar.Value = s.Score;
        StrengthWord.Text = s.Label;
    }

    private void Inputs_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateStrength();
        // Marks the second step by copying Step1's background once the confirm box has any text,
        // and Step3's background while it is empty.
        Step2.Background = (ConfirmBox.Text ?? "").Length > 0 ? Step1.Background : Step3.Background;
    }

    private void Password_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateStrength();
    }

    private void Window_Opened(object? sender, EventArgs e)
    {
        PasswordBox.Focus();
    }

    private void Window_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The brand panel is shown only when the window is at least 880 wide.
        BrandPanel.IsVisible = Width >= 880;
    }

    private async void Primary_Click(object? sender, RoutedEventArgs e)
    {
        ErrorPanel.IsVisible = false;
        var password = PasswordBox.Text ?? "";
        if (password.Length == 0)
        {
            ShowError("Introduza a palavra-passe mestra.");
            return;
        }

        // Disabling the button blocks a second click while the await is pending. The finally block
        // restores it even when create or unlock throws.
        PrimaryButton.IsEnabled = false;
        try
        {
            if (_creating) await CreateAsync(password);
            else await UnlockAsync(password);
        }
        finally
        {
            PrimaryButton.IsEnabled = true;
        }
    }

    private async Task CreateAsync(string password)
    {
        var strength = PasswordStrengthMeter.Evaluate(password);
        // Scores 0 and 1 are rejected before the confirmation is even compared.
        if (strength.Score < 2)
        {
            ShowError("Escolha uma palavra-passe mestra mais longa (pelo menos 12 caracteres com tipos variados).");
            return;
        }

        if (password != (ConfirmBox.Text ?? ""))
        {
            ShowError("As palavras-passe não coincidem.");
            return;
        }

        var protector = new PortableMachineProtector();
        var vault = await Task.Run(() => Vault.Create(password, protector));
        // Attach must come before Save so that the session has the new vault to write. Both heavy
        // steps run off the UI thread.
        _session.Attach(vault);
        await Task.Run(_session.Save);
        Finish();
    }

    private async Task UnlockAsync(string password)
    {
        try
        {
            var vault = await Task.Run(() => _session.Store.Open(password));
            _session.Attach(vault);
            Finish();
        }
        catch (VaultException ex)
        {
            // Corrupted-file failures count towards the lockout as well as wrong passwords. For
            // example, the third failure waits 3 s, the fourth 4 s, and the tenth and later ones
            // 10 s.
            _attempts++;
            ShowError(ex.Failure switch
            {
                VaultFailure.WrongPassword => "Palavra-passe mestra incorrecta.",
                VaultFailure.Corrupted => "O ficheiro do cofre está danificado e não foi possível abri-lo.",
                _ => ex.Message
            });

            if (_attempts >= 3)
            {
                PasswordBox.IsEnabled = false;
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, _attempts)));
                PasswordBox.IsEnabled = true;
            }

            // The password is cleared after every failure, whatever its kind.
            PasswordBox.Text = "";
            PasswordBox.Focus();
        }
    }

    private void Finish()
    {
        // Both boxes are cleared before Unlocked is raised, so no password text remains in the
        // controls.
        PasswordBox.Text = "";
        ConfirmBox.Text = "";
        Unlocked?.Invoke();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.IsVisible = true;
    }

    private void InitialiseTouchId()
    {
        TouchIdPanel.IsVisible = _session.TouchId.IsEnrolled;
        if (!TouchIdPanel.IsVisible) return;
        RefreshTouchId();

        // Subscribed only when enrolled, so availability is rechecked each time the window gains
        // focus.
        Activated += (_, _) => RefreshTouchId();
    }

    private void RefreshTouchId()
    {
        if (!TouchIdPanel.IsVisible || _touchIdBusy) return;
        var status = _session.TouchId.CheckAvailability();
        TouchIdButton.IsEnabled = status.IsAvailable;
        TouchIdNote.Text = status.Message;
        TouchIdNote.IsVisible = !status.IsAvailable;
    }

    private void TouchId_Click(object? sender, RoutedEventArgs e)
    {
        // The task is kept so that it can be awaited from elsewhere. All errors are handled inside
        // it.
        PendingTouchId = UnlockWithTouchIdAsync();
    }

    private async Task UnlockWithTouchIdAsync()
    {
        ErrorPanel.IsVisible = false;
        _touchIdBusy = true;
        TouchIdButton.IsEnabled = false;
        PrimaryButton.IsEnabled = false;
        try
        {
            // A false result shows no error and just returns focus to the password box.
            if (await _session.UnlockWithTouchIdAsync())
            {
                // Marks the third step as done by giving it the first step's background.
                Step3.Background = Step1.Background;
                Finish();
            }
            else
            {
                PasswordBox.Focus();
            }
        }
        catch (VaultException)
        {
            // The stored blob no longer matches the vault (re-created or replaced). Disable the
            // stale registration so the next attempt goes straight to the password.
            _session.TouchId.Disable();
            TouchIdPanel.IsVisible = false;
            ShowError("O registo do Touch ID já não corresponde ao cofre. Entre com a palavra-passe e volte a activá-lo nas Definições.");
        }
        catch (Exception ex)
        {
            ShowError(TouchIdUnlock.Describe(ex));
            // Other errors hide the panel only if the session no longer reports an enrollment.
            if (!_session.TouchId.IsEnrolled) TouchIdPanel.IsVisible = false;
        }
        finally
        {
            _touchIdBusy = false;
            TouchIdButton.IsEnabled = true;
            PrimaryButton.IsEnabled = true;
            // This must run after _touchIdBusy is cleared, otherwise it returns early. It may
            // disable the Touch ID button again if the service is unavailable.
            RefreshTouchId();
        }
    }
}
