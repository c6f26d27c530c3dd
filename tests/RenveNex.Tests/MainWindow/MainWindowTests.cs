/*
 * Drives the real main window on Avalonia's headless platform over a temporary vault, the way a
 * person would. Start saves and locks the vault, types the password into the unlock window and
 * returns the shell that unlocking opens. The helpers find rows in the Tree, open context menus
 * and the app menu by catching the ContextMenu opened event, pick entries by raising their click,
 * and answer or read the dialogs the shell owns. The tests cover the sidebar sections, search and
 * shortcuts, connection and folder management, dropping connections on folders, the app menu,
 * locking, and importing a site manager file.
 */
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
    /// <summary>
    /// The developer's extension (MCRD_LOAD_EXTENSION), an unpacked folder with a popup page. The program
    /// reads the variable once per process, so it is set before any test runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LoadExtension()
    {
        // A value already set outside the tests wins. The temporary extension is made only when
        // the variable is empty or whitespace.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MCRD_LOAD_EXTENSION"))) return;
        var folder = Directory.CreateTempSubdirectory("renvenex-extension-").FullName;
        // A minimal manifest whose action names a popup page. Its name, Cofres, is the tooltip the
        // VaultsButton test later expects.
        File.WriteAllText(Path.Combine(folder, "manifest.json"),
            """{ "manifest_version": 3, "name": "Cofres", "version": "1.0", "action": { "default_popup": "popup.html" } }""");
        File.WriteAllText(Path.Combine(folder, "popup.html"), "<p>Cofres</p>");
        // The variable is set only after both files exist, so the folder is complete when it is
        // read.
        Environment.SetEnvironmentVariable("MCRD_LOAD_EXTENSION", folder);
    }

    /// <summary>The vault locked again, then unlocked through the unlock window into the main window, as App does.</summary>
    private static Shell Start(TestVault vault)
    {
        // Saving before locking stores what the test put into the document, so that is what the
        // unlocked session holds.
        vault.Session.Save();
        vault.Session.Lock();
        var unlock = new UnlockWindow(vault.Session);
        Shell? shell = null;
        // The handler is attached before Show so the event can't be missed. Like startup, it opens
        // the shell and then closes the unlock window.
        unlock.Unlocked += () =>
        {
            shell = new Shell(vault.Session);
            shell.Show();
            unlock.Close();
        };
        unlock.Show();
        Ui.Type(unlock, Ui.Find<TextBox>(unlock, "PasswordBox"), TestVault.Password);
        Ui.Click(unlock, Ui.Find<Button>(unlock, "PrimaryButton"));
        // Waits until the handler has built the shell, then runs queued UI jobs so its first
        // layout and bindings are done before any lookup.
        Ui.WaitUntil(() => shell is not null);
        Dispatcher.UIThread.RunJobs();
        return shell!;
    }

    /// <summary>
    /// Text of each TextBlock that is visible through all its ancestors, with null text read as
    /// empty. It shows what the sidebar really draws, not just what its model holds.
    /// </summary>
    private static IEnumerable<string> Shown(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    /// <summary>Right-clicks the row named <paramref name="name"/> and returns the menu it opens.</summary>
    private static ContextMenu MenuOf(Shell shell, string name)
    {
        ContextMenu? opened = null;
        // The class handler catches whichever ContextMenu opens. Disposing it at return stops it
        // from capturing menus opened by later calls.
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        // A point inside the row's upper left area, mapped into window coordinates so the pointer
        // events can be sent to the window.
        var centre = ItemFor(shell, name).TranslatePoint(new Point(40, 10), shell)!.Value;
        // A real right press and release travel through hit testing, so the menu opens as it does
        // on screen.
        shell.MouseDown(centre, MouseButton.Right);
        shell.MouseUp(centre, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        // If no menu opened, the test fails with the row's name.
        return opened ?? throw new InvalidOperationException("Sem menu para " + name);
    }

    /// <summary>An entry's title; an entry with a shortcut holds it beside the title in a panel.</summary>
    private static string? TitleOf(MenuItem item) =>
        item.Header as string ?? (item.Header as Panel)?.Children.OfType<TextBlock>().First().Text;

    /// <summary>
    /// Searches all logical descendants, not only the top level, so entries inside submenus such as
    /// Terminals… are found too.
    /// </summary>
    private static MenuItem ItemOf(ContextMenu menu, string header) =>
        menu.GetLogicalDescendants().OfType<MenuItem>().First(m => TitleOf(m) == header);

    private static ContextMenu AppMenu(Shell shell)
    {
        ContextMenu? opened = null;
        using var watch = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        // Single throws unless there is exactly one MenuButton.
        Ui.Click(shell, shell.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "MenuButton"));
        // If the click has not opened a menu by the time it returns, the test fails.
        return opened ?? throw new InvalidOperationException("O menu não abriu.");
    }

    /// <summary>The message of the notice the window shows, closing it.</summary>
    private static string Notice(Shell shell)
    {
        var notice = Dialog<ConfirmWindow>(shell);
        // The message is read before confirming, while the dialog is still open.
        var text = Ui.Find<TextBlock>(notice, "MessageText").Text!;
        TestVault.Click(notice, "ConfirmButton");
        // Waits until the shell no longer owns the notice, so a later Dialog lookup can't return
        // this one.
        Ui.WaitUntil(() => !shell.OwnedWindows.Contains(notice));
        return text;
    }

    private static void Pick(ContextMenu menu, string header)
    {
        // Raising Click runs the entry directly, even one inside a submenu. The menu is then
        // closed by hand, and queued jobs run so the entry's effects are in place.
        ItemOf(menu, header).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The dialog the window has open, once it is there.</summary>
    private static T Dialog<T>(Shell shell) where T : Window
    {
        // Waits until a dialog of that type exists; Single then fails if two are open.
        Ui.WaitUntil(() => shell.OwnedWindows.OfType<T>().Any());
        return shell.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Answers the prompt the window has open.</summary>
    private static void Answer(Shell shell, string text)
    {
        var prompt = Dialog<PromptWindow>(shell);
        // The text is set directly rather than typed key by key.
        Ui.Find<TextBox>(prompt, "InputBox").Text = text;
        TestVault.Click(prompt, "OK");
        // Waiting for the prompt to close makes sure its answer has been handled before the test
        // goes on.
        Ui.WaitUntil(() => !shell.OwnedWindows.Contains(prompt));
    }

    /// <summary>
    /// The first realized tree item whose node has this name, so names must be unique among the
    /// drawn rows.
    /// </summary>
    private static TreeViewItem ItemFor(Shell shell, string name) =>
        Ui.Find<TreeView>(shell, "Tree").GetVisualDescendants().OfType<TreeViewItem>()
            .First(i => (i.DataContext as SidebarNode)?.Name == name);

    /// <summary>
    /// The top-level nodes of the tree's source, which are the section rows, not what is drawn.
    /// </summary>
    private static List<SidebarNode> Rows(Shell shell) => Ui.Find<TreeView>(shell, "Tree").ItemsSource!.OfType<SidebarNode>().ToList();

    [AvaloniaFact]
    public void Start_unlocks_into_the_main_window_with_its_four_sections_and_no_sessions()
    {
        using var vault = new TestVault();
        var folder = new ConnectionGroup { Name = "Rede" };
        vault.Session.Document.Groups.Add(folder);
        // recente has no folder, so it fills both RECENTES and SEM PASTA. favorita is a favourite
        // in Rede, so it fills FAVORITOS and PASTAS.
        vault.Session.Document.Connections.AddRange([
            new Connection { Name = "recente", LastConnectedUtc = DateTimeOffset.UtcNow },
            new Connection { Name = "favorita", Favourite = true, GroupId = folder.Id },
        ]);

        var shell = Start(vault);

        var tree = Ui.Find<TreeView>(shell, "Tree");
        // The four sections come in this fixed order.
        Assert.Equal(["RECENTES", "FAVORITOS", "PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));
        // Rows holds the model; Shown confirms that the header and the row are really drawn.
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

        // Ctrl+K moves focus to the search box.
        shell.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, "k");
        Assert.True(search.IsFocused);
        Ui.Type(shell, search, "alfa");
        // With a query, the tree shows only the matching connections as a flat list. Each carries
        // its folder chain joined by › and then its host after ·. outra has no "alfa" and is left
        // out.
        Assert.Equal("Clientes › Alfa · 10.0.0.1", Assert.Single(Rows(shell)).FolderPath);
        Ui.Click(shell, Ui.Find<Button>(shell, "ClearSearchButton"));
        Assert.Equal("", search.Text);
        // Clearing the search brings the sections back. There are no favourites, so FAVORITOS is
        // absent.
        Assert.Equal(["RECENTES", "PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));

        var sidebar = Ui.Find<Border>(shell, "Sidebar");
        // Ctrl+B hides the sidebar, and a second press shows it again.
        shell.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.False(sidebar.IsVisible);
        shell.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.True(sidebar.IsVisible);

        var theme = shell.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "ThemeButton");
        // IsDark is static, so the second click below restores the starting theme for the tests
        // that follow.
        var dark = RenveNex.Desktop.Services.ThemeManager.IsDark;
        Ui.Click(shell, theme);
        Assert.NotEqual(dark, RenveNex.Desktop.Services.ThemeManager.IsDark);
        Ui.Click(shell, theme);

        // The Limpar button sits in the RECENTES header. Raising its Click directly avoids hit
        // testing.
        var clear = Ui.Find<TreeView>(shell, "Tree").GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Limpar"));
        clear.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["PASTAS", "SEM PASTA"], Rows(shell).Select(r => r.Name));
        // The cleared times are checked through Reopened, not only through the rows on screen.
        Assert.All(vault.Reopened().Connections, c => Assert.Null(c.LastConnectedUtc));
    }

    [AvaloniaFact]
    public async Task Connections_are_created_duplicated_favoured_copied_and_deleted_from_the_list()
    {
        using var vault = new TestVault();
        // One second, so the clipboard clear can be seen within the 1.5 s wait below.
        vault.Session.Settings.ClipboardClearSeconds = 1;
        var shell = Start(vault);

        // The first button with the primary class opens the connection editor, which the next line
        // waits for.
        Ui.Click(shell, shell.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("primary")));
        var editor = Dialog<ConnectionEditor>(shell);
        editor.NameBox.Text = "base";
        editor.HostBox.Text = "127.0.0.1";
        editor.PasswordBox.Text = "segredo-teste1";
        TestVault.Click(editor, "Guardar");
        // Saving may finish later, so the test waits for the connection to reach the document.
        Ui.WaitUntil(() => vault.Session.Document.Connections.Count == 1);

        Pick(MenuOf(shell, "base"), "Duplicar");
        // The copy takes the suffix " - Cópia". Both connections have no folder, so SEM PASTA is
        // the only section.
        Assert.Equal(["base", "base - Cópia"], Rows(shell).Single().Children.Select(r => r.Name));
        Pick(MenuOf(shell, "base"), "Adicionar aos favoritos");
        Assert.Equal(["FAVORITOS", "SEM PASTA"], Rows(shell).Select(r => r.Name));

        Pick(MenuOf(shell, "base"), "Copiar palavra-passe");
        Assert.Equal("segredo-teste1", await shell.Clipboard!.TryGetTextAsync());
        // 1.5 s is past the one-second setting, so the clipboard must be empty by then.
        await Task.Delay(1500, TestContext.Current.CancellationToken);
        Assert.Null(await shell.Clipboard!.TryGetTextAsync());

        // Index 1 is the duplicate, added after base. Once its password is removed, its copy entry
        // must be disabled.
        vault.Session.Document.Connections[1].Password = null;
        var menu = MenuOf(shell, "base - Cópia");
        Assert.False(ItemOf(menu, "Copiar palavra-passe").IsEnabled);
        Pick(menu, "Eliminar");
        var confirm = Dialog<ConfirmWindow>(shell);
        TestVault.Click(confirm, "ConfirmButton");
        // Deleting happens only after confirming, and the test waits until the vault holds only
        // the original.
        Ui.WaitUntil(() => vault.Reopened().Connections.Count == 1);
        Assert.Equal("base", vault.Reopened().Connections.Single().Name);
    }

    [AvaloniaFact]
    public void Folders_are_made_named_and_deleted_and_connections_dragged_into_them()
    {
        using var vault = new TestVault();
        vault.Session.Document.Connections.Add(new Connection { Name = "solta" });
        var shell = Start(vault);
        var groups = vault.Session.Document.Groups;

        // The new folder button has no name, so it is found by its tooltip.
        var newFolder = shell.GetLogicalDescendants().OfType<Button>().Single(b => Equals(ToolTip.GetTip(b), "Nova pasta"));
        Ui.Click(shell, newFolder);
        // A blank or whitespace-only name is rejected, and no group is made.
        Answer(shell, "  ");
        Assert.Empty(groups);
        Ui.Click(shell, newFolder);
        Answer(shell, "Servidores");
        Assert.Equal("Servidores", Assert.Single(groups).Name);

        // The shell's drag format is a private static field, read here by reflection so the
        // dropped data has the form the tree accepts.
        var format = (DataFormat<Connection[]>)typeof(Shell).GetField("ConnectionsFormat",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        var dragged = new DataTransfer();
        dragged.Add(DataTransferItem.Create(format, vault.Session.Document.Connections.ToArray()));
        var folder = ItemFor(shell, "Servidores");
        var over = folder.TranslatePoint(new Point(40, 10), shell)!.Value;
        // DragEnter and then Drop at the same point over the folder row, with the move effect, as
        // a real drag would send them.
        shell.DragDrop(over, Avalonia.Input.Raw.RawDragEventType.DragEnter, dragged, DragDropEffects.Move);
        shell.DragDrop(over, Avalonia.Input.Raw.RawDragEventType.Drop, dragged, DragDropEffects.Move);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(groups[0].Id, vault.Reopened().Connections.Single().GroupId);

        // Renaming goes through the same prompt used to make the folder.
        Pick(MenuOf(shell, "Servidores"), "Mudar o nome…");
        Answer(shell, "Rede");
        Assert.Equal("Rede", vault.Reopened().Groups.Single().Name);

        // After confirming, the folder is gone and its connection stays in the vault with no
        // folder, so SEM PASTA is the only section.
        Pick(MenuOf(shell, "Rede"), "Eliminar pasta");
        TestVault.Click(Dialog<ConfirmWindow>(shell), "ConfirmButton");
        Ui.WaitUntil(() => vault.Reopened().Groups.Count == 0);
        Assert.Null(vault.Reopened().Connections.Single().GroupId);
        Assert.Equal(["SEM PASTA"], Rows(shell).Select(r => r.Name));
    }

    [AvaloniaFact]
    public void App_menu_reaches_settings_export_help_and_locks_the_vault()
    {
        using var vault = new TestVault();
        var shell = Start(vault);
        // StartUpdates is private. It is invoked by reflection on a new App with the settings and
        // no arguments, and must log a line ending in a three-part version and "(pela pessoa)".
        typeof(RenveNex.Desktop.App).GetMethod("StartUpdates", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(new RenveNex.Desktop.App(), [vault.Session.Settings, Array.Empty<string>()]);
        Assert.Contains(File.ReadLines(RenveNex.Core.Storage.AppPaths.UpdateLogFile),
            line => System.Text.RegularExpressions.Regex.IsMatch(line, @"app: aberta na \d+\.\d+\.\d+ \(pela pessoa\)$"));

        var menu = AppMenu(shell);
        // The top-level entries, in this order.
        Assert.Equal(["Tab rápida", "Consola", "Definições", "Importar", "Exportar…", "Ajuda", "Bloquear cofre"],
            menu.Items.OfType<MenuItem>().Select(TitleOf));
        // The import submenu offers three sources.
        Assert.Equal(["Terminals…", "FileZilla…", "CYMENEX Connect…"], ItemOf(menu, "Importar").Items.OfType<MenuItem>().Select(TitleOf));
        // This entry is not top-level; ItemOf's deep search finds it in a submenu.
        Pick(menu, "Verificar atualizações");
        // This build only gets a notice that it receives no automatic updates.
        Assert.Equal("Esta cópia da CYMENEX Connect não recebe atualizações automáticas.", Notice(shell));
        Pick(AppMenu(shell), "Exportar…");
        // The vault is empty, so exporting only explains that there is nothing to export.
        Assert.Equal("O cofre ainda não tem ligações para exportar.", Notice(shell));
        Pick(AppMenu(shell), "Definições");
        Dialog<SettingsWindow>(shell).Close();
        Pick(AppMenu(shell), "Terminals…");
        Dialog<ImportWindow>(shell).Close();
        Pick(AppMenu(shell), "CYMENEX Connect…");
        Dialog<ImportWindow>(shell).Close();
        Pick(AppMenu(shell), "Acerca do CYMENEX Connect");
        Dialog<AboutWindow>(shell).Close();
        var extension = Ui.Find<Button>(shell, "VaultsButton");
        // The tooltip is the name from the extension manifest written by LoadExtension.
        Assert.Equal("Cofres", ToolTip.GetTip(extension));
        Ui.Click(shell, extension);
        // On the test platform the extension button only leads to a notice.
        Assert.Equal("O Chromium só está disponível no macOS.", Notice(shell));

        Pick(AppMenu(shell), "Tab rápida");
        // A quick tab opens exactly one session.
        Assert.Equal(1, shell.OpenSessionCount);

        UnlockWindow? unlock = null;
        // The handler catches the unlock window opened by locking, since the shell doesn't return
        // it.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<UnlockWindow>((window, _) => unlock = window);
        shell.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
        Ui.WaitUntil(() => unlock is not null);
        // The shell stays hidden while the vault is locked, and shows again after unlocking.
        Assert.False(shell.IsVisible);
        Ui.Type(unlock!, Ui.Find<TextBox>(unlock!, "PasswordBox"), TestVault.Password);
        Ui.Click(unlock!, Ui.Find<Button>(unlock!, "PrimaryButton"));
        Ui.WaitUntil(() => shell.IsVisible);

        var exited = false;
        // Locking from the menu and then closing the unlock window, instead of unlocking, must
        // raise ExitRequested.
        shell.ExitRequested += () => exited = true;
        unlock = null;
        Pick(AppMenu(shell), "Bloquear cofre");
        Ui.WaitUntil(() => unlock is not null);
        unlock!.Close();
        Assert.True(exited);
    }

    [AvaloniaFact]
    public void FileZilla_import_brings_the_sites_into_the_ftp_folder_once()
    {
        using var vault = new TestVault();
        var shell = Start(vault);
        // XDG_CONFIG_HOME is pointed at the vault folder so the import reads the file written
        // below. The old value is restored in finally.
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", vault.Folder);
        try
        {
            Directory.CreateDirectory(Path.Combine(vault.Folder, "filezilla"));
            // Three sites: one plain, one inside the Clientes folder with a password stored under
            // the master password, and one with a protocol the import leaves out.
            File.WriteAllText(Path.Combine(vault.Folder, "filezilla", "sitemanager.xml"), """
                <FileZilla3><Servers>
                <Server><Name>vsftpd</Name><Host>127.0.0.1</Host><Port>2121</Port><Protocol>0</Protocol>
                <User>tester</User><Pass encoding="base64">c2VncmVkby10ZXN0ZTE=</Pass></Server>
                <Folder>Clientes<Server><Name>seguro</Name><Host>127.0.0.1</Host><Port>2122</Port><Protocol>4</Protocol>
                <User>tester</User><Pass encoding="crypt">AAAA</Pass></Server></Folder>
                <Server><Name>balde</Name><Host>s3.local</Host><Protocol>7</Protocol></Server>
                </Servers></FileZilla3>
                """);

            Pick(AppMenu(shell), "FileZilla…");
            // Two of three sites go into the FTP folder. The notice also counts the one left out
            // and the one that came without its password.
            Assert.Equal("2 de 3 sites importados para a pasta \"FTP\". 1 usam protocolos que ainda não falamos (S3, WebDAV e afins) e ficaram de fora." +
                " 1 têm a palavra-passe protegida pela palavra-passe mestra do FileZilla e vieram sem ela.", Notice(shell));
            // The import makes an FTP folder, the only child of PASTAS, the only section. Its two
            // children are the Clientes subfolder and vsftpd.
            var folder = Assert.Single(Rows(shell)).Children.Single();
            Assert.Equal(("FTP", 2), (folder.Name, folder.ChildCount));
            Assert.Equal(["Clientes", "vsftpd"], folder.Children.Select(r => r.Name));
            var sites = vault.Reopened().Connections;
            Assert.Equal((ConnectionProtocol.Ftp, "127.0.0.1", 2121, folder.Group!.Id), (sites[0].Protocol, sites[0].Host, sites[0].Port, sites[0].GroupId!.Value));
            // The site from Clientes lands in that subfolder and is expected to use explicit FTP
            // security.
            Assert.Equal((FtpSecurity.Explicit, folder.Children[0].Group!.Id), (sites[1].Ftp.Security, sites[1].GroupId!.Value));

            // A second import adds nothing and says so, but it still reports the skipped site.
            Pick(AppMenu(shell), "FileZilla…");
            Assert.StartsWith("Não havia nada de novo para importar. 1 usam", Notice(shell));
            Assert.Equal(2, vault.Reopened().Connections.Count);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests see the old value.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }
}
