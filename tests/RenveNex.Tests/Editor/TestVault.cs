using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenveNex.Core.Storage;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Tests.Editor;

/// <summary>An unlocked vault in a temporary folder, and the clicks the window tests make.</summary>
internal sealed class TestVault : IDisposable
{
    public const string Password = "mestra-de-teste-1";

    public TestVault()
    {
        Folder = Directory.CreateTempSubdirectory("renvenex-ui-").FullName;
        var store = new VaultStore(Path.Combine(Folder, "vault.mcv"), new PortableMachineProtector());
        Session = new VaultSession(store, new AppSettings(), store.Protector);
        Session.Attach(Vault.Create(Password, store.Protector, new Argon2Parameters(8 * 1024, 1, 1)));
        Session.Save();
    }

    public string Folder { get; }
    public VaultSession Session { get; }

    /// <summary>The vault as it is on disk now.</summary>
    public RenveNex.Core.Model.VaultDocument Reopened() => Session.Store.Open(Password).Document;

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    /// <summary>Runs what is pending first: a TextBox raises TextChanged later, and a click comes after the typing.</summary>
    public static void Click(Control root, string content)
    {
        Dispatcher.UIThread.RunJobs();
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content) || b.Name == content || Equals(ToolTip.GetTip(b), content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
