/*
 * Drives the sign-in card for the vaults in the settings window, headlessly. Open builds a
 * Gestao360Session over a client for the given server and session file, and wraps it in a
 * VaultSession without a vault. SignIn fills the three fields, clicks the button and reads back
 * the card's error. One test checks that a successful sign-in writes a sealed session file that a
 * fresh session can read back. The other checks that input mistakes and server refusals leave no
 * token, no session and no file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RenveNex.Core.Gestao360;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Gestao360;

/// <summary>Settings -> "Cofres do Gestão 360" against the stand-in that tests/servers.sh starts.</summary>
public class SettingsSignInTests
{
    /// <summary>The settings window over a session whose Gestão 360 client talks to <paramref name="server"/>.</summary>
    private static (SettingsWindow Window, Gestao360Session Gestao360) Open(string server, string file)
    {
        // The session file is sealed with the platform's machine key protector. The reopening test
        // builds the same kind of protector so the file can be read back.
        var gestao360 = new Gestao360Session(MachineKeyProtector.ForThisPlatform(), file, new Gestao360Client(server));
        // The vault session is built without an open vault, since only the settings card is
        // exercised.
        var vault = Vaults.Session(withVault: false);
        var window = new SettingsWindow(new VaultSession(vault.Store, new AppSettings(), gestao360: gestao360));
        window.Show();
        return (window, gestao360);
    }

    /// <summary>Types the three fields, presses "Entrar", waits for the answer and returns the card's error (or null).</summary>
    private static string? SignIn(Window window, string user, string password, string pin)
    {
        // Each box is cleared first so text from a previous call in the same window does not
        // linger. An empty value is left blank instead of typed.
        foreach (var (name, text) in new[] { ("VaultUserBox", user), ("VaultPasswordBox", password), ("VaultPinBox", pin) })
        {
            var box = Ui.Find<TextBox>(window, name);
            box.Clear();
            if (text.Length > 0) Ui.Type(window, box, text);
        }
        var button = Ui.Find<Button>(window, "VaultSignInButton");
        Ui.Click(window, button);
        // Waiting for IsEnabled relies on the button being disabled while the request runs, so its
        // return marks the answer.
        Ui.WaitUntil(() => button.IsEnabled);
        var error = Ui.Find<TextBlock>(window, "VaultError");
        // A hidden error block means success, and null is returned.
        return error.IsVisible ? error.Text : null;
    }

    [AvaloniaFact]
    public void Signing_in_shows_the_card_connected_and_seals_the_session_in_the_data_folder()
    {
        // The real data-folder path is used and deleted first, so the assertions see only this
        // run's file.
        var file = AppPaths.Gestao360File;
        File.Delete(file);
        var (window, _) = Open(TestServers.Gestao360, file);

        Assert.Null(SignIn(window, TestServers.Gestao360User, TestServers.Gestao360Password, TestServers.Gestao360Pin));

        Assert.True(Ui.Find<StackPanel>(window, "VaultSignedIn").IsVisible);
        Assert.False(Ui.Find<StackPanel>(window, "VaultSignedOut").IsVisible);
        Assert.Equal("ligado", Ui.Find<TextBlock>(window, "VaultBadgeText").Text);
        Assert.Equal(TestServers.Gestao360User, Ui.Find<TextBlock>(window, "VaultAccountText").Text);
        // Sealed: nothing of the account is readable in the file, and the next start reads the session back.
        Assert.DoesNotContain(TestServers.Gestao360User, File.ReadAllText(file));
        // A new session over a fresh client reads the same file, as on the next start.
        var reopened = new Gestao360Session(MachineKeyProtector.ForThisPlatform(), file, new Gestao360Client(TestServers.Gestao360));
        Assert.True(reopened.IsSignedIn);
        Assert.Equal(TestServers.Gestao360User, reopened.Username);
        window.Close();
    }

    [AvaloniaFact]
    public void Mistakes_are_told_on_the_card_and_leave_no_session()
    {
        // A fresh temp folder keeps this test's session file away from the data folder.
        var file = Path.Combine(Directory.CreateTempSubdirectory("renvenex-g360-").FullName, Gestao360Session.FileName);
        var (window, gestao360) = Open(TestServers.Gestao360, file);

        // These three mistakes are caught on the card itself: an empty password, a five-digit PIN
        // and a PIN containing a letter.
        Assert.Equal("Escreva o utilizador e a palavra-passe.", SignIn(window, TestServers.Gestao360User, "", TestServers.Gestao360Pin));
        Assert.Equal("Escreva o PIN dos cofres: 6 algarismos.", SignIn(window, TestServers.Gestao360User, TestServers.Gestao360Password, "12345"));
        Assert.Equal("Escreva o PIN dos cofres: 6 algarismos.", SignIn(window, TestServers.Gestao360User, TestServers.Gestao360Password, "12345a"));
        Assert.Equal("Utilizador ou palavra-passe incorrectos.", SignIn(window, TestServers.Gestao360User, "errada", TestServers.Gestao360Pin));
        // A wrong PIN fails the device enrolment: the server's message, and the sign-in is undone.
        Assert.Equal("PIN incorrecto.", SignIn(window, TestServers.Gestao360User, TestServers.Gestao360Password, "000000"));
        // After the failed enrolment, the token, the signed-in state, the badge and the session
        // file are all rolled back.
        Assert.Null(gestao360.Client.Token);
        Assert.False(gestao360.IsSignedIn);
        Assert.Equal("sem sessão", Ui.Find<TextBlock>(window, "VaultBadgeText").Text);
        Assert.False(File.Exists(file));
        window.Close();

        // Nothing listens on the discard port.
        (window, _) = Open("http://127.0.0.1:9", file);
        Assert.Equal("Não foi possível contactar o Gestão 360.", SignIn(window, TestServers.Gestao360User, TestServers.Gestao360Password, TestServers.Gestao360Pin));
        window.Close();
    }
}
