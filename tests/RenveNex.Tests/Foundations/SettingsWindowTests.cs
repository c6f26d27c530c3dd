/*
 * Drives the settings window over an unlocked session. A new master password is refused when too
 * weak or when it is not confirmed. Once it is accepted, the store rejects the old password and
 * opens with the new one. Theme, idle-lock minutes and clipboard-clear seconds are then saved and
 * read back through AppSettings.Load. The theme is reset in finally, so later tests start from
 * System.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;

namespace RenveNex.Tests.Foundations;

public class SettingsWindowTests
{
    [AvaloniaFact]
    public void Settings_are_saved_and_the_master_password_changes()
    {
        var session = Vaults.Session(withVault: true);
        // Attach gives the session the opened vault before the window uses it.
        session.Attach(session.Store.Open(Vaults.Master));
        var window = new SettingsWindow(session);
        window.Show();
        Assert.False(Ui.Find<Border>(window, "TouchIdCard").IsVisible);

        // Change types into both boxes, clicks the button, clears the boxes for the next call and
        // returns the status message, or an empty string if there is none.
        string Change(string password, string confirm)
        {
            Ui.Type(window, Ui.Find<TextBox>(window, "NewPasswordBox"), password);
            Ui.Type(window, Ui.Find<TextBox>(window, "ConfirmBox"), confirm);
            Ui.Click(window, Ui.ButtonWith(window, "Alterar palavra-passe"));
            Ui.Find<TextBox>(window, "NewPasswordBox").Clear();
            Ui.Find<TextBox>(window, "ConfirmBox").Clear();
            return Ui.Find<TextBlock>(window, "StatusText").Text ?? "";
        }
        Assert.Equal("Escolha uma palavra-passe mestra mais forte.", Change("curta", "curta"));
        Assert.Equal("As palavras-passe não coincidem.", Change("Outra-Chave-Mestra-9", "Outra-Chave-Mestra-0"));
        Assert.Equal("Palavra-passe mestra alterada.", Change("Outra-Chave-Mestra-9", "Outra-Chave-Mestra-9"));
        // The old master password now fails with WrongPassword, so the change reached the store.
        var refused = Assert.Throws<VaultException>(() => session.Store.Open(Vaults.Master));
        Assert.Equal(VaultFailure.WrongPassword, refused.Failure);
        Assert.NotNull(session.Store.Open("Outra-Chave-Mestra-9"));

        Ui.Find<ComboBox>(window, "ThemeBox").SelectedIndex = (int)AppTheme.Dark;
        // The boxes are emptied first so that the typed digits replace the current values instead
        // of being appended to them.
        Ui.Find<TextBox>(window, "IdleBox").Text = "";
        Ui.Type(window, Ui.Find<TextBox>(window, "IdleBox"), "5");
        Ui.Find<TextBox>(window, "ClipboardBox").Text = "";
        Ui.Type(window, Ui.Find<TextBox>(window, "ClipboardBox"), "12");
        Ui.Click(window, Ui.ButtonWith(window, "Guardar"));
        try
        {
            var saved = AppSettings.Load();
            Assert.Equal(("Dark", 5, 12), (saved.Theme, saved.IdleLockMinutes, saved.ClipboardClearSeconds));
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        }
        finally
        {
            // The theme is set on the whole Application, so it is undone even when an assertion
            // above fails.
            ThemeManager.Apply(AppTheme.System);
        }
    }
}
