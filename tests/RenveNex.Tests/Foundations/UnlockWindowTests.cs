/*
 * Tests the unlock window with no vault, where it asks for confirmation and creates the vault, and
 * with an existing vault, where wrong passwords are refused and repeated failures lock the field
 * for a while. Submit clicks the primary button and waits until it is enabled again, since key
 * derivation runs off the UI thread, then returns the error text. Fill clears a box before typing,
 * so each value replaces the last one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RenveNex.Desktop.Views;

namespace RenveNex.Tests.Foundations;

public class UnlockWindowTests
{
    private static string Submit(UnlockWindow window)
    {
        Ui.Click(window, Ui.Find<Button>(window, "PrimaryButton"));
        // The button being enabled again is taken as the end of the attempt.
        Ui.WaitUntil(() => Ui.Find<Button>(window, "PrimaryButton").IsEnabled);
        return Ui.Find<TextBlock>(window, "ErrorText").Text ?? "";
    }

    private static void Fill(UnlockWindow window, string box, string text)
    {
        var field = Ui.Find<TextBox>(window, box);
        field.Clear();
        Ui.Type(window, field, text);
    }

    [AvaloniaFact]
    public void First_start_creates_the_vault_after_the_checks_on_the_password()
    {
        var session = Vaults.Session(withVault: false);
        var window = new UnlockWindow(session);
        var unlocked = false;
        window.Unlocked += () => unlocked = true;
        window.Show();
        // With no vault file the confirmation panel is shown; the second test checks that it is
        // hidden when a vault exists.
        Assert.True(Ui.Find<StackPanel>(window, "ConfirmPanel").IsVisible);

        Assert.Equal("Introduza a palavra-passe mestra.", Submit(window));
        Fill(window, "PasswordBox", "curta");
        Assert.StartsWith("Escolha uma palavra-passe mestra mais longa", Submit(window));
        Fill(window, "PasswordBox", Vaults.Master);
        Fill(window, "ConfirmBox", Vaults.Master + "x");
        Assert.Equal("As palavras-passe não coincidem.", Submit(window));
        // Every refusal above leaves the vault file uncreated.
        Assert.False(session.Store.Exists);

        Fill(window, "ConfirmBox", Vaults.Master);
        Ui.Click(window, Ui.Find<Button>(window, "PrimaryButton"));
        Ui.WaitUntil(() => unlocked);
        Assert.True(session.Store.Exists);
        // Locking and then opening the store with the master password confirms what was written to
        // disk.
        session.Lock();
        Assert.NotNull(session.Store.Open(Vaults.Master));
    }

    [AvaloniaFact]
    public void Wrong_password_is_refused_and_repeated_failures_hold_the_field()
    {
        var session = Vaults.Session(withVault: true);
        var window = new UnlockWindow(session);
        var unlocked = false;
        window.Unlocked += () => unlocked = true;
        window.Show();
        Assert.False(Ui.Find<StackPanel>(window, "ConfirmPanel").IsVisible);
        var password = Ui.Find<TextBox>(window, "PasswordBox");

        // Three wrong passwords in a row, each answered with the same error message.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            Ui.Type(window, password, "errada" + attempt);
            Ui.Click(window, Ui.Find<Button>(window, "PrimaryButton"));
            Ui.WaitUntil(() => Ui.Find<Border>(window, "ErrorPanel").IsVisible);
            Assert.Equal("Palavra-passe mestra incorrecta.", Ui.Find<TextBlock>(window, "ErrorText").Text);
            // Only after the first two attempts is the box waited on to clear; after the third it
            // is checked to be disabled instead.
            if (attempt < 3) Ui.WaitUntil(() => password.Text == "");
        }
        Assert.False(password.IsEnabled);
        // The field comes back within ten seconds, and the right password then unlocks the
        // session.
        Ui.WaitUntil(() => password.IsEnabled, seconds: 10);

        Ui.Type(window, password, Vaults.Master);
        Ui.Click(window, Ui.Find<Button>(window, "PrimaryButton"));
        Ui.WaitUntil(() => unlocked);
        Assert.True(session.IsUnlocked);
    }
}
