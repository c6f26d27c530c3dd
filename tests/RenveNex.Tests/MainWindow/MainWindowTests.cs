using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenveNex.Core.Model;
using RenveNex.Desktop.Views;
using RenveNex.Tests.Editor;
using RenveNex.Tests.Foundations;
using Shell = RenveNex.Desktop.Views.MainWindow;

namespace RenveNex.Tests.MainWindow;

public class MainWindowTests
{
    /// <summary>The vault locked again, then unlocked through the unlock window into the main window, as App does.</summary>
    private static Shell Start(TestVault vault)
    {
        vault.Session.Save();
        vault.Session.Lock();
        var unlock = new UnlockWindow(vault.Session);
        Shell? shell = null;
        unlock.Unlocked += () =>
        {
            shell = new Shell(vault.Session);
            shell.Show();
            unlock.Close();
        };
        unlock.Show();
        Ui.Type(unlock, Ui.Find<TextBox>(unlock, "PasswordBox"), TestVault.Password);
        Ui.Click(unlock, Ui.Find<Button>(unlock, "PrimaryButton"));
        Ui.WaitUntil(() => shell is not null);
        Dispatcher.UIThread.RunJobs();
        return shell!;
    }

    private static IEnumerable<string> Shown(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    /// <summary>Right-clicks the row named <paramref name="name"/> and returns the menu it opens.</summary>
    private static ContextMenu MenuOf(Shell shell, string name)
    {
        ContextMenu? opened = null;
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        var item = Ui.Find<TreeView>(shell, "Tree").GetVisualDescendants().OfType<TreeViewItem>()
            .First(i => (i.DataContext as SidebarNode)?.Name == name);
        var centre = item.TranslatePoint(new Point(40, 10), shell)!.Value;
        shell.MouseDown(centre, MouseButton.Right);
        shell.MouseUp(centre, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        return opened ?? throw new InvalidOperationException("Sem menu para " + name);
    }

    private static MenuItem ItemOf(ContextMenu menu, string header) =>
        menu.GetLogicalDescendants().OfType<MenuItem>().First(m => Equals(m.Header, header));

    private static void Pick(ContextMenu menu, string header)
    {
        ItemOf(menu, header).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The dialog the window has open, once it is there.</summary>
    private static T Dialog<T>(Shell shell) where T : Window
    {
        Ui.WaitUntil(() => shell.OwnedWindows.OfType<T>().Any());
        return shell.OwnedWindows.OfType<T>().Single();
    }

    private static List<SidebarNode> Rows(Shell shell) => Ui.Find<TreeView>(shell, "Tree").ItemsSource!.OfType<SidebarNode>().ToList();

    [AvaloniaFact]
    public void Start_unlocks_into_the_main_window_with_its_four_sections_and_no_sessions()
    {
        using var vault = new TestVault();
        var folder = new ConnectionGroup { Name = "Rede" };
        vault.Session.Document.Groups.Add(folder);
        vault.Session.Document.Connections.AddRange([
            new Connection { Name = "recente", LastConnectedUtc = DateTimeOffset.UtcNow },
            new Connection { Name = "favorita", Favourite = true, GroupId = folder.Id },
        ]);

        var shell = Start(vault);

        var tree = Ui.Find<TreeView>(shell, "Tree");
        Assert.Equal(["RECENTES", "FAVORITOS", "PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));
        Assert.Contains("RECENTES", Shown(tree));
        Assert.Contains("favorita", Shown(tree));
        Assert.Equal("Sem sessões abertas", Ui.Find<TextBlock>(shell, "SessionText").Text);
        Assert.True(Ui.Find<StackPanel>(shell, "EmptyState").IsVisible);
    }

    [AvaloniaFact]
    public void Sidebar_searches_with_folder_paths_hides_switches_theme_and_clears_the_recents()
    {
        using var vault = new TestVault();
        var top = new ConnectionGroup { Name = "Clientes" };
        var inner = new ConnectionGroup { Name = "Alfa", ParentId = top.Id };
        vault.Session.Document.Groups.AddRange([top, inner]);
        vault.Session.Document.Connections.AddRange([
            new Connection { Name = "web alfa", Host = "10.0.0.1", GroupId = inner.Id, LastConnectedUtc = DateTimeOffset.UtcNow },
            new Connection { Name = "outra", Host = "10.0.0.2" },
        ]);
        var shell = Start(vault);
        var search = Ui.Find<TextBox>(shell, "SearchBox");

        shell.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, "k");
        Assert.True(search.IsFocused);
        Ui.Type(shell, search, "alfa");
        Assert.Equal("Clientes › Alfa · 10.0.0.1", Assert.Single(Rows(shell)).FolderPath);
        Ui.Click(shell, Ui.Find<Button>(shell, "ClearSearchButton"));
        Assert.Equal("", search.Text);
        Assert.Equal(["RECENTES", "PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));

        var sidebar = Ui.Find<Border>(shell, "Sidebar");
        shell.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.False(sidebar.IsVisible);
        shell.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.True(sidebar.IsVisible);

        var theme = shell.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "ThemeButton");
        var dark = RenveNex.Desktop.Services.ThemeManager.IsDark;
        Ui.Click(shell, theme);
        Assert.NotEqual(dark, RenveNex.Desktop.Services.ThemeManager.IsDark);
        Ui.Click(shell, theme);

        var clear = Ui.Find<TreeView>(shell, "Tree").GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Limpar"));
        clear.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));
        Assert.All(vault.Reopened().Connections, c => Assert.Null(c.LastConnectedUtc));
    }

    [AvaloniaFact]
    public async Task Connections_are_created_duplicated_favoured_copied_and_deleted_from_the_list()
    {
        using var vault = new TestVault();
        vault.Session.Settings.ClipboardClearSeconds = 1;
        var shell = Start(vault);

        Ui.Click(shell, shell.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("primary")));
        var editor = Dialog<ConnectionEditor>(shell);
        editor.NameBox.Text = "base";
        editor.HostBox.Text = "127.0.0.1";
        editor.PasswordBox.Text = "segredo-teste1";
        TestVault.Click(editor, "Guardar");
        Ui.WaitUntil(() => vault.Session.Document.Connections.Count == 1);

        Pick(MenuOf(shell, "base"), "Duplicar");
        Assert.Equal(["base", "base - Cópia"], Rows(shell).Single().Children.Select(r => r.Name));
        Pick(MenuOf(shell, "base"), "Adicionar aos favoritos");
        Assert.Equal(["FAVORITOS", "SEM PASTA"], Rows(shell).Select(r => r.Name));

        Pick(MenuOf(shell, "base"), "Copiar palavra-passe");
        Assert.Equal("segredo-teste1", await shell.Clipboard!.TryGetTextAsync());
        await Task.Delay(1500, TestContext.Current.CancellationToken);
        Assert.Null(await shell.Clipboard!.TryGetTextAsync());

        vault.Session.Document.Connections[1].Password = null;
        var menu = MenuOf(shell, "base - Cópia");
        Assert.False(ItemOf(menu, "Copiar palavra-passe").IsEnabled);
        Pick(menu, "Eliminar");
        var confirm = Dialog<ConfirmWindow>(shell);
        TestVault.Click(confirm, "ConfirmButton");
        Ui.WaitUntil(() => vault.Reopened().Connections.Count == 1);
        Assert.Equal("base", vault.Reopened().Connections.Single().Name);
    }
}
