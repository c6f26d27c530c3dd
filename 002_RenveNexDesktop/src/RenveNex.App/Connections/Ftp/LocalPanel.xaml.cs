using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenveNex.App.Connections.Sftp;
using RenveNex.App.Services;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// Painel com as pastas e ficheiros deste computador: navegar, abrir, mudar o nome,
/// enviar para a reciclagem e trocar ficheiros com o painel remoto por arrasto.
/// </summary>
public partial class LocalPanel
{
    private AppSettings _settings = new();
    private string _current = "";
    private IReadOnlyList<LocalEntry> _entries = System.Array.Empty<LocalEntry>();

    public LocalPanel()
    {
        InitializeComponent();

        Columns.OrderChanged += _ => ShowEntries();

        // largar ficheiros remotos aqui é descarregá-los — o caminho inverso do envio
        Drop += OnDrop;
        DragOver += OnDragOver;
        EntryList.Drop += OnDrop;
        EntryList.DragOver += OnDragOver;

        // abrir o menu ou largar o botão cancela o arrasto pendente; o menu diz para que pasta remota se envia
        EntryList.ContextMenuOpening += (_, _) =>
        {
            _pressing = false;
            NameTheOtherPanel();
        };
        EntryList.PreviewMouseLeftButtonUp += (_, _) => _pressing = false;
        EntryList.LostMouseCapture += (_, _) => _pressing = false;

        // arrastar de qualquer sítio à volta dos itens também marca todos os que o rectângulo cobre
        MarqueeSelection.Attach(EntryList, SelectionOverlay);

        // o rato só passa para o item depois de o botão subir — para não apagar a marcação
        // múltipla antes dela ser usada
        DeferredSelection.Attach(EntryList);

        // quem e onde — está sempre escrito, que é a única coisa que resolve a dúvida de onde se está
        HeaderSubtitle.Text = System.Environment.UserName + " em " + System.Environment.MachineName;
    }

    /// <summary>Itens escolhidos no painel local.</summary>
    public event System.Action<string[]>? UploadRequested;

    /// <summary>Ficheiros remotos largados aqui dentro.</summary>
    public event System.Action<string[], string>? DownloadRequested;

    /// <summary>A pasta que o painel remoto está a mostrar agora.</summary>
    private System.Func<string?>? _remoteFolder;

    /// <summary>
    /// O botão de envio só aparece quando há uma pasta do outro lado para onde enviar.
    /// </summary>
    public System.Func<string?>? RemoteFolder
    {
        get => _remoteFolder;
        set
        {
            _remoteFolder = value;
            UploadButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Diz para que pasta do painel ao lado vai o que está aqui — o nome, e o caminho completo na dica.</summary>
    private void NameTheOtherPanel()
    {
        var remote = _remoteFolder?.Invoke();

        if (string.IsNullOrEmpty(remote))
        {
            UploadItem.Visibility = Visibility.Collapsed;
            return;
        }

        var shown = RemotePath.Name(remote);
        UploadItem.Visibility = Visibility.Visible;

        // o nome pode trazer {@code _} — sem isto é lá que o Windows pretende pôr a tecla de acesso
        UploadItem.Header = "Enviar para " + (shown.Length > 0 ? shown : "/").Replace("_", "__");
        UploadItem.ToolTip = remote;
    }

    public string CurrentDirectory => _current;

    public void Start(string directory, AppSettings settings)
    {
        _settings = settings;
        Columns.Attach(this, settings);
        Navigate(Directory.Exists(directory) ? directory : System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
    }

    /// <summary>Ficheiros ocultos e de sistema escondem-se por defeito e mostram-se quando se pede.</summary>
    private bool Concealed(FileSystemInfo entry)
    {
        if (_settings.ShowHiddenLocalFiles)
        {
            return false;
        }

        // Attributes pode falhar num link partido — aí o ficheiro conta como visível.
        var attributes = Safe(() => entry.Attributes);
        return (attributes & FileAttributes.Hidden) != 0 || (attributes & FileAttributes.System) != 0;
    }

    private void Hidden_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowHiddenLocalFiles = !_settings.ShowHiddenLocalFiles;
        _settings.Save();
        Refresh();
    }

    public void Refresh() => Navigate(_current);

    private void Navigate(string directory)
    {
        try
        {
            // A raiz fica em branco: é aí que se vêem as unidades e não uma área do sistema
            // por onde o operador nunca pediu para passar.
            if (string.IsNullOrEmpty(directory))
            {
                ShowDrives();
                return;
            }

            var listing = new DirectoryInfo(directory);
            var entries = new List<LocalEntry>();

            foreach (var folder in listing.EnumerateDirectories())
            {
                if (Concealed(folder))
                {
                    continue;
                }

                entries.Add(new LocalEntry(folder.Name, folder.FullName, true, 0, Safe(() => folder.LastWriteTime)));
            }

            foreach (var file in listing.EnumerateFiles())
            {
                if (Concealed(file))
                {
                    continue;
                }

                entries.Add(new LocalEntry(file.Name, file.FullName, false, Safe(() => file.Length), Safe(() => file.LastWriteTime)));
            }

            _current = listing.FullName;
            PathBox.Text = _current;
            _entries = entries;
            ShowEntries();
            ClearStatus();
        }
        catch (System.Exception exception)
        {
            ShowStatus(Describe(exception));
            PathBox.Text = _current;
        }
    }

    /// <summary>As unidades do computador, que é o que há para ver antes de se escolher uma pasta.</summary>
    private void ShowDrives()
    {
        var drives = DriveInfo.GetDrives()
            .Where(drive => drive.IsReady)
            .Select(drive => new LocalEntry(
                (drive.Name.TrimEnd('\\') + " " + drive.VolumeLabel).Trim(),
                drive.RootDirectory.FullName,
                true,
                0,
                default))
            .ToList();

        _current = "";
        PathBox.Text = "Este computador";
        _entries = drives;
        ShowEntries();
        ClearStatus();
    }

    private void ShowEntries()
    {
        EntryList.ItemsSource = Columns.Order.Apply(
            _entries,
            entry => entry.IsDirectory,
            entry => entry.Name,
            entry => entry.Size,
            entry => entry.Modified);
    }

    /// <summary>Um valor que o sistema recusa não pode deixar cair a lista toda — fica com o valor por defeito.</summary>
    private static T Safe<T>(System.Func<T> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception)
        {
            return default!;
        }
    }

    /// <summary>
    /// Distingue o que aconteceu em vez de o meter todo na mesma frase. O acesso negado
    /// nas junções do perfil (Templates, My Documents, Recent) é o único que não tem
    /// cura, e aí diga-se isso.
    /// </summary>
    private static string Describe(System.Exception exception)
    {
        return exception switch
        {
            System.UnauthorizedAccessException =>
                "O Windows recusa listar esta pasta. Se for uma das junções antigas do perfil "
                + "— Templates, My Documents, Recent — ela não é uma pasta a sério e recusa toda "
                + "a gente, mesmo com direitos de administrador.",
            DirectoryNotFoundException => "A pasta já não existe.",
            System.IO.IOException io => io.Message,
            _ => exception.Message,
        };
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (_current.Length == 0)
        {
            return;
        }

        var parent = Directory.GetParent(_current);

        // uma unidade não tem pai segundo o .NET — sobe-se para a lista de unidades
        if (parent is null)
        {
            ShowDrives();
            return;
        }

        Navigate(parent.FullName);
    }

    private void Home_Click(object sender, RoutedEventArgs e) =>
        Navigate(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Navigate(PathBox.Text.Trim());
        }
    }

    private void EntryList_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                Activate();
                break;
            case Key.Back:
                e.Handled = true;
                Up_Click(sender, e);
                break;
            case Key.Delete:
                e.Handled = true;
                Delete();
                break;
            case Key.F5:
                e.Handled = true;
                Refresh();
                break;
        }
    }

    private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Activate();

    private void Open_Click(object sender, RoutedEventArgs e) => Activate();

    private void Activate()
    {
        var entry = Selected().FirstOrDefault();

        if (entry is null)
        {
            return;
        }

        if (entry.IsDirectory)
        {
            Navigate(entry.FullPath);
            return;
        }

        try
        {
            using var _ = Process.Start(new ProcessStartInfo(entry.FullPath) { UseShellExecute = true });
        }
        catch (System.Exception exception)
        {
            ShowStatus(Describe(exception));
        }
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        var paths = Selected().Select(entry => entry.FullPath).ToArray();

        if (paths.Length == 0)
        {
            ShowStatus("Escolha primeiro o que quer enviar.");
            return;
        }

        UploadRequested?.Invoke(paths);
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_current.Length == 0)
        {
            ShowStatus("Escolha primeiro uma unidade.");
            return;
        }

        var name = Views.PromptWindow.Ask(Window.GetWindow(this), "Nova pasta", "Nome da pasta");

        if (name is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.Combine(_current, name.Trim()));
            Refresh();
        }
        catch (System.Exception exception)
        {
            ShowStatus(Describe(exception));
        }
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        var entry = Selected().FirstOrDefault();

        if (entry is null)
        {
            return;
        }

        // a caixa já traz o nome atual
        var name = Views.PromptWindow.Ask(Window.GetWindow(this), "Mudar o nome", "Novo nome", entry.Name);

        if (name is null || string.IsNullOrWhiteSpace(name) || name == entry.Name)
        {
            return;
        }

        try
        {
            var destination = Path.Combine(Path.GetDirectoryName(entry.FullPath)!, name.Trim());

            if (entry.IsDirectory)
            {
                Directory.Move(entry.FullPath, destination);
            }
            else
            {
                File.Move(entry.FullPath, destination);
            }

            Refresh();
        }
        catch (System.Exception exception)
        {
            ShowStatus(Describe(exception));
        }
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        var entry = Selected().FirstOrDefault();

        if (entry is not null)
        {
            Services.ClipboardHelper.CopyTransient(entry.FullPath);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => Delete();

    /// <summary>
    /// A reciclagem, não o apagar a sério — um ficheiro que o operador escolheu por
    /// engano tem de ter conserto.
    /// </summary>
    private void Delete()
    {
        var entries = Selected();

        if (entries.Length == 0)
        {
            return;
        }

        var what = entries.Length == 1 ? entries[0].FullPath : $"{entries.Length} itens";

        if (!Views.ConfirmWindow.AskDelete(Window.GetWindow(this), "Eliminar", $"Enviar {what} para a reciclagem?", "Eliminar"))
        {
            return;
        }

        foreach (var entry in entries)
        {
            try
            {
                if (entry.IsDirectory)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        entry.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                else
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        entry.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
            }
            catch (System.Exception exception)
            {
                ShowStatus(Describe(exception));
            }
        }

        Refresh();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        var fromExplorer = e.Data.GetDataPresent(DataFormats.FileDrop);
        var fromRemote = e.Data.GetDataPresent("RenveNex.SftpPanel.RemoteFiles");

        e.Effects = (_current.Length > 0 && (fromExplorer || fromRemote))
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_current.Length == 0)
        {
            return;
        }

        // As linhas do outro painel — o que aqui se pediu foi descarregar.
        if (e.Data.GetData("RenveNex.SftpPanel.RemoteFiles") is string block)
        {
            e.Handled = true;

            var paths = block.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);

            if (paths.Length > 0)
            {
                DownloadRequested?.Invoke(paths, _current);
            }

            return;
        }

        // Os caminhos do Explorador. Largar um item sobre a própria pasta onde já está
        // não faz nada — ficava a duplicar o que já lá estava.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] sources || sources.Length == 0)
        {
            return;
        }

        e.Handled = true;
        var copied = 0;
        string? failure = null;

        foreach (var source in sources)
        {
            try
            {
                var destination = Path.Combine(_current, Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar)));

                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // sem isto o Copy lança IOException em ficheiro já existente e o lote para a meio
                destination = UniquePath(destination);

                if (Directory.Exists(source))
                {
                    CopyTree(source, destination);
                }
                else if (File.Exists(source))
                {
                    File.Copy(source, destination);
                }

                copied++;
            }
            catch (System.Exception exception)
            {
                failure = Describe(exception);
                ShowStatus(failure);
            }
        }

        if (copied > 0)
        {
            Refresh();

            if (failure is not null)
            {
                ShowStatus(failure);
            }
        }
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var folder = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileName(path);
        var dot = name.LastIndexOf('.');
        var (stem, ext) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");

        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({i}){ext}");

            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(folder, $"{stem} ({System.Guid.NewGuid():N}){ext}");
    }

    /// <summary>Copia uma pasta com tudo o que tem dentro, sem escrever por cima de nada.</summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);

        foreach (var file in Directory.EnumerateFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), false);
        }

        foreach (var folder in Directory.EnumerateDirectories(from))
        {
            CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    // Onde o botão desceu, e se o arrasto ainda pode começar a partir daí.
    private Point _dragOrigin;
    private bool _pressing;

    private void EntryList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(null);
        _pressing = true;
    }

    private void EntryList_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_pressing || e.LeftButton != MouseButtonState.Pressed)
        {
            _pressing &= e.LeftButton == MouseButtonState.Pressed;
            return;
        }

        // com o menu aberto ou uma marcação por rectângulo em curso não se arrasta
        if (EntryList.ContextMenu is { IsOpen: true } || MarqueeSelection.IsActive(EntryList))
        {
            return;
        }

        var distance = e.GetPosition(null) - _dragOrigin;

        if (System.Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance &&
            System.Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Os caminhos dos itens marcados — o Explorador recebe-os como ficheiros largados.
        var paths = Selected().Select(entry => entry.FullPath).ToArray();

        if (paths.Length == 0)
        {
            return;
        }

        _pressing = false;
        DragDrop.DoDragDrop(EntryList, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy);
    }

    private LocalEntry[] Selected() => EntryList.SelectedItems.OfType<LocalEntry>().ToArray();

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusStrip.Visibility = Visibility.Visible;
    }

    private void ClearStatus() => StatusStrip.Visibility = Visibility.Collapsed;
}
