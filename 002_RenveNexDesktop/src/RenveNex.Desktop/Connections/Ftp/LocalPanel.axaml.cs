using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using RenveNex.Desktop.Connections.Sftp;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>
/// The files on this computer.
///
/// An empty current folder means the list of places is shown instead of a folder.
/// </summary>
public partial class LocalPanel : UserControl
{
    AppSettings _settings = null!;
    Func<string?>? _remoteFolder;
    string _current = "";
    Point _dragOrigin;
    bool _pressing;
    PointerPressedEventArgs? _press;
    IReadOnlyList<LocalEntry> _entries = null!;

    public LocalPanel()
    {
        InitializeComponent();

        UpKeys.Text = FileUi.BackKey;
        RefreshKeys.Text = FileUi.RefreshKeys;
        HeaderSubtitle.Text = Environment.UserName + " em " + Environment.MachineName;

        Columns.OrderChanged += Columns_OrderChanged;

        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        KeyDown += Panel_KeyDown;

        EntryMenu.Opening += EntryMenu_Opening;
        EntryList.AddHandler(PointerPressedEvent, EntryList_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        EntryList.AddHandler(PointerMovedEvent, EntryList_PointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        EntryList.AddHandler(PointerReleasedEvent, EntryList_PointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        EntryList.KeyDown += EntryList_KeyDown;
        EntryList.DoubleTapped += EntryList_DoubleTapped;

        MarqueeSelection.Attach(EntryList, SelectionOverlay);
        DeferredSelection.Attach(EntryList);
    }

    public event Action<string[]>? UploadRequested;

    /// <summary>Remote paths dropped on this panel, and the folder to download them into.</summary>
    public event Action<string[], string>? DownloadRequested;

    /// <summary>The open folder. Empty while the contents are the list of places.</summary>
    public string CurrentDirectory => _current;

    public IReadOnlyList<LocalEntry> Entries =>
        EntryList.ItemsSource as IReadOnlyList<LocalEntry> ?? Array.Empty<LocalEntry>();

    /// <summary>The message of the last operation that went poorly, while the strip is shown.</summary>
    public string? StatusMessage => StatusStrip.IsVisible ? StatusText.Text : null;

    /// <summary>
    /// The folder open on the other panel, while it is open. Setting it shows the button that
    /// sends to it.
    /// </summary>
    public Func<string?>? RemoteFolder
    {
        get => _remoteFolder;
        set
        {
            _remoteFolder = value;
            UploadButton.IsVisible = value is not null;
        }
    }

    /// <summary>
    /// "Send to…" names where it goes, and is hidden when there is nowhere to send to.
    /// </summary>
    void NameTheOtherPanel()
    {
        var folder = _remoteFolder?.Invoke();
        if (string.IsNullOrEmpty(folder))
        {
            UploadItem.IsVisible = false;
            return;
        }

        var name = RemotePath.Name(folder);
        UploadItem.IsVisible = true;
        UploadItem.Header    = "Enviar para " + (name.Length > 0 ? name : "/").Replace("_", "__");

        // The tip is the complete folder: the item shows only the last name.
        ToolTip.SetTip(UploadItem, folder);
    }

    public void Start(string directory, AppSettings settings)
    {
        _settings = settings;

        Columns.Attach(this, settings);
        ShowHiddenState();
        Navigate(Directory.Exists(directory)
            ? directory
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>
    /// Whether a file is hidden, seen as the Finder sees it: names starting with a dot, and what
    /// is marked hidden or system.
    /// </summary>
    bool Concealed(FileSystemInfo entry)
    {
        // With hidden files shown, nothing is concealed.
        if (_settings.ShowHiddenLocalFiles)
            return false;

        if (entry.Name.StartsWith('.'))
            return true;

        var attributes = Safe(() => entry.Attributes);
        return (attributes & FileAttributes.Hidden) != 0
            || (attributes & FileAttributes.System) != 0;
    }

    void Hidden_Click(object? sender, RoutedEventArgs e) => ToggleHidden();

    public void ToggleHidden()
    {
        _settings.ShowHiddenLocalFiles = !_settings.ShowHiddenLocalFiles;
        _settings.Save();
        ShowHiddenState();
        Refresh();
    }

    void ShowHiddenState()
    {
        // The eye with a line on it while what is hidden is hidden. The state is read off the
        // setting and nowhere else.
        var icon = FileUi.Icon(_settings.ShowHiddenLocalFiles ? "IconEye" : "IconEyeOff");
        if (icon is not null)
            HiddenIcon.Data = icon;
    }

    public void Refresh() => Navigate(_current);

    public void Navigate(string? directory)
    {
        try
        {
            if (string.IsNullOrEmpty(directory))
            {
                ShowPlaces();
                return;
            }

            var info  = new DirectoryInfo(directory);
            var items = new List<LocalEntry>();

            foreach (var folder in info.EnumerateDirectories())
                if (!Concealed(folder))
                    items.Add(new LocalEntry(folder.Name, folder.FullName, true, 0,
                        Safe(() => folder.LastWriteTime)));

            // One that fails does not break off the listing - a broken symbolic link, or one of the
            // files whose attributes are not fully read, is a file like any other here.
            foreach (var file in info.EnumerateFiles())
                if (!Concealed(file))
                    items.Add(new LocalEntry(file.Name, file.FullName, false,
                        Safe(() => file.Length),
                        Safe(() => file.LastWriteTime)));

            _current = info.FullName;
            PathBox.Text = _current;
            _entries = items;
            ShowEntries();
            ClearStatus();
        }
        catch (Exception exception)
        {
            ShowStatus(Describe(exception));

            // Taking a step that failed leaves the address in the box as it went wrong. What the
            // panel is really showing goes back on it.
            PathBox.Text = _current.Length > 0 ? _current : "Este computador";
        }
    }

    /// <summary>
    /// The local panel while it is pointing at nothing: the list of places.
    /// </summary>
    void ShowPlaces()
    {
        _current = "";
        PathBox.Text = "Este computador";
        _entries = Places();
        ShowEntries();
        ClearStatus();
    }

    /// <summary>
    /// The places that can be opened: the home folder, its Desktop, Documents and Downloads, the
    /// root and the mounted volumes. Missing ones and repeats are left out.
    /// </summary>
    public static IReadOnlyList<LocalEntry> Places()
    {
        var places = new List<LocalEntry>();
        var home   = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        void Add(string name, string path)
        {
            if (path.Length > 0 && Directory.Exists(path) && places.All(place => place.FullPath != path))
                places.Add(new LocalEntry(name, path, true, 0, default));
        }
        Add(Environment.UserName + " (pasta pessoal)", home);
        Add("Secretária", Path.Combine(home, "Desktop"));
        Add("Documentos", Path.Combine(home, "Documents"));
        Add("Transferências", Path.Combine(home, "Downloads"));
        Add(OperatingSystem.IsMacOS() ? "Disco do sistema (/)" : "Sistema de ficheiros (/)", "/");

        foreach (var volume in Volumes())
            Add(Path.GetFileName(volume), volume);

        return places;
    }

    /// <summary>
    /// The mounted volumes. macOS puts them all under /Volumes;
    /// Linux under /media/&lt;user&gt;, /mnt or /run/media/&lt;user&gt;.
    ///
    /// A volume that links back to / is skipped.
    /// </summary>
    static IEnumerable<string> Volumes()
    {
        IEnumerable<string> containers = OperatingSystem.IsMacOS()
            ? ["/Volumes"]
            : ["/media/" + Environment.UserName, "/run/media/" + Environment.UserName, "/mnt"];

        foreach (var container in containers)
        {
            string[] folders;
            try { folders = Directory.Exists(container) ? Directory.GetDirectories(container) : []; }
            catch { continue; }                 // an unreadable container does not stop the others

            foreach (var volume in folders.Order(StringComparer.OrdinalIgnoreCase))
                if (Safe(() => new DirectoryInfo(volume).LinkTarget) != "/") yield return volume;
        }
    }

    void ShowEntries()
    {
        // The list of places keeps its own order; a folder is sorted as the columns say.
        EntryList.ItemsSource = _current.Length == 0
            ? _entries.ToArray()
            : Columns.Order.Apply(_entries,
                entry => entry.IsDirectory,
                entry => entry.Name,
                entry => entry.Size,
                entry => entry.Modified);
    }

    /// <summary>
    /// Reads one value, or gives the default when reading it fails, so that one bad entry does
    /// not break the listing.
    /// </summary>
    static T Safe<T>(Func<T> read)
    {
        try { return read(); }
        catch { return default!; }
    }

    /// <summary>Describes what ran wrong in terms that can be read.</summary>
    static string Describe(Exception exception) => exception switch
    {
        UnauthorizedAccessException when OperatingSystem.IsMacOS()
            => "O macOS recusa listar esta pasta. A Secretária, os Documentos, as Transferências"
                + " e os discos externos são protegidos: autorize o CYMENEX Connect em Definições do Sistema"
                + " › Privacidade e segurança › Ficheiros e pastas.",
        UnauthorizedAccessException => "Sem permissão para listar esta pasta.",
        DirectoryNotFoundException => "A pasta já não existe.",
        IOException io              => io.Message,
        _                           => exception.Message,
    };

    /// <summary>
    /// One folder up. Above the root, the list of places.
    /// </summary>
    public void GoUp()
    {
        if (_current.Length == 0)
            return;

        var parent = _current == "/" || Directory.GetParent(_current) is not { } folder
            ? null
            : folder;

        if (parent is null)
            ShowPlaces();
        else
            Navigate(parent!.FullName);
    }

    void Up_Click(object? sender, RoutedEventArgs e) => GoUp();

    void Home_Click(object? sender, RoutedEventArgs e) =>
        Navigate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    void Refresh_Click(object? sender, RoutedEventArgs e) => Refresh();

    void PathBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;

        // The name shown for the list of places is not a folder of the computer.
        var path = (PathBox.Text ?? "").Trim();
        Navigate(path == "Este computador" ? "" : SftpLogin.ExpandHome(path));
    }

    /// <summary>
    /// Refreshes the folder from the keyboard, unless a control has handled the key already.
    /// </summary>
    void Panel_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled)
            return;

        // F5, or the command key with R.
        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.None ||
            FileUi.IsCommand(e, Key.R))
        {
            e.Handled = true;
            Refresh();
        }
    }

    /// <summary>
    /// Keys on the list: Backspace goes up, Enter opens, and Delete or the command key with
    /// Backspace moves to the bin, as in the Finder.
    /// </summary>
    async void EntryList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (FileUi.IsCommand(e, Key.Back))
        {
            e.Handled = true;
            await DeleteAsync();
            return;
        }

        if (e.KeyModifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.Back:
                e.Handled = true;
                GoUp();
                break;

            case Key.Enter:
                e.Handled = true;
                Activate();
                break;

            case Key.Delete:
                e.Handled = true;
                await DeleteAsync();
                break;
        }
    }

    void Open_Click(object? sender, RoutedEventArgs e) => Activate();

    /// <summary>
    /// Opens the chosen folder on the panel, or a file in the program the system opens it with.
    /// </summary>
    void Activate()
    {
        var entry = Selected().FirstOrDefault();
        if (entry is null)
            return;

        if (entry.IsDirectory)
            Navigate(entry.FullPath);
        else if (!SystemOpener.Open(entry.FullPath))
            ShowStatus($"Nenhuma aplicação abre {entry.Name}.");
    }

    void Upload_Click(object? sender, RoutedEventArgs e)
    {
        var selected = Selected().Select(entry => entry.FullPath).ToArray();
        if (selected.Length == 0)
        {
            ShowStatus("Escolha primeiro o que quer enviar.");
            return;
        }

        UploadRequested?.Invoke(selected);
    }

    /// <summary>
    /// Creates a folder in the open folder, under the name the user gives.
    /// </summary>
    async void NewFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (_current.Length == 0)
        {
            ShowStatus("Escolha primeiro um local.");
            return;
        }

        if (FileUi.OwnerOf(this) is not { } owner ||
            await PromptWindow.AskAsync(owner, "Nova pasta", "Nome da pasta") is not { } name ||
            string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            Directory.CreateDirectory(Path.Combine(_current, name.Trim()));
            Refresh();
        }
        catch (Exception exception)
        {
            ShowStatus(Describe(exception));
        }
    }

    async void Rename_Click(object? sender, RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is not { } entry ||
            FileUi.OwnerOf(this) is not { } owner)
            return;

        var name = await PromptWindow.AskAsync(owner, "Mudar o nome", "Novo nome", entry.Name);
        if (name is null || string.IsNullOrWhiteSpace(name) || name == entry.Name)
            return;

        try
        {
            var target = Path.Combine(Path.GetDirectoryName(entry.FullPath)!, name.Trim());

            if (entry.IsDirectory)
                Directory.Move(entry.FullPath, target);
            else
                File.Move(entry.FullPath, target);

            Refresh();
        }
        catch (Exception exception)
        {
            ShowStatus(Describe(exception));
        }
    }

    async void CopyPath_Click(object? sender, RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is { } entry)
            await ClipboardHelper.CopyAsync(this, entry.FullPath);
    }

    void Reveal_Click(object? sender, RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is { } entry)
            SystemOpener.Reveal(entry.FullPath);
    }

    async void Delete_Click(object? sender, RoutedEventArgs e) => await DeleteAsync();

    /// <summary>
    /// Moves the chosen files to the bin, after asking.
    /// </summary>
    async Task DeleteAsync()
    {
        var chosen = Selected();
        if (chosen.Length == 0 || _current.Length == 0 ||
            FileUi.OwnerOf(this) is not { } owner)
            return;

        var what = chosen.Length == 1 ? chosen[0].FullPath : $"{chosen.Length} itens";
        if (!await ConfirmWindow.AskDeleteAsync(owner, "Eliminar", $"Enviar {what} {Trash.ToTheBin}?", "Eliminar"))
            return;

        foreach (var entry in chosen)
            if (Trash.Move(entry.FullPath) is null)
                ShowStatus($"Não foi possível pôr {entry.Name} {Trash.InTheBin}. Nada foi apagado.");

        Refresh();
    }

    // Files from the system, or remote paths from the other panel, can be dropped on an open
    // folder.
    void OnDragOver(object? sender, DragEventArgs e)
    {
        var wanted = e.DataTransfer.Contains(DataFormat.File)
            || e.DataTransfer.Contains(SftpPanel.RemoteClipboardFormat);

        e.DragEffects = _current.Length > 0 && wanted ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled     = true;
    }

    void OnDrop(object? sender, DragEventArgs e)
    {
        if (_current.Length == 0)
            return;

        // Remote paths are downloaded into the open folder.
        if (e.DataTransfer.Contains(SftpPanel.RemoteClipboardFormat) &&
            e.DataTransfer.TryGetValue(SftpPanel.RemoteClipboardFormat) is { } remote)
        {
            e.Handled = true;

            var paths = remote.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length > 0)
                DownloadRequested?.Invoke(paths, _current);

            return;
        }

        var files = e.DataTransfer.TryGetFiles()?
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .ToArray();

        if (files is not { Length: > 0 })
            return;

        e.Handled = true;
        CopyIn(files);
    }

    /// <summary>
    /// Copies local files or folders into the open folder. A name that is taken gets a new one.
    /// </summary>
    public void CopyIn(IEnumerable<string> paths)
    {
        int copied = 0;
        string? failure = null;

        foreach (var path in paths)
        {
            try
            {
                var target = Path.Combine(_current, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)));

                // What is dropped onto its own folder is left alone.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.Ordinal))
                    continue;

                if (Directory.Exists(path))
                    CopyTree(path, RemoteOperations.UniqueLocalPath(target));
                else if (File.Exists(path))
                    File.Copy(path, RemoteOperations.UniqueLocalPath(target));

                copied++;
            }
            catch (Exception exception)
            {
                failure = Describe(exception);
                ShowStatus(failure);
            }
        }

        if (copied > 0)
            Refresh();

        if (failure is not null)
            ShowStatus(failure);
    }

    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);

        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));

        foreach (var folder in Directory.EnumerateDirectories(from))
            CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    void EntryList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point   = e.GetCurrentPoint(this);
        _pressing   = point.Properties.IsLeftButtonPressed && EntryUnder(e.Source as Visual) is not null;
        _press      = _pressing ? e : null;
        _dragOrigin = point.Position;
    }

    /// <summary>
    /// Starts dragging the chosen entries out once the pointer has moved far enough with the left
    /// button down, unless the menu is open or a marquee selection is running.
    /// </summary>
    async void EntryList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressing || _press is not { } press || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _pressing &= e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
            return;
        }

        if (EntryMenu.IsOpen || MarqueeSelection.IsActive(EntryList) ||
            DeferredSelection.ShouldCollapse(e.GetPosition(this) - _dragOrigin))
            return;

        var paths = Selected().Select(entry => entry.FullPath).ToArray();
        _pressing = false;

        if (paths.Length == 0 || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;

        var data = new DataTransfer();

        foreach (var path in paths)
        {
            IStorageItem? item;
            if (Directory.Exists(path))
                item = await storage.TryGetFolderFromPathAsync(path);
            else
                item = await storage.TryGetFileFromPathAsync(path);

            if (item is not null)
                data.Add(DataTransferItem.CreateFile(item));
        }

        if (data.Items.Count == 0)
            return;

        try
        {
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
        }
        catch
        {
        }
    }

    void EntryList_PointerReleased(object? sender, PointerReleasedEventArgs e) => _pressing = false;

    void EntryList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (EntryUnder(e.Source as Visual) is not null)
            Activate();
    }

    void EntryMenu_Opening(object? sender, CancelEventArgs e)
    {
        _pressing = false;
        NameTheOtherPanel();
    }

    void Columns_OrderChanged(FileListOrder order) => ShowEntries();

    /// <summary>
    /// Selects the entries with these names.
    /// </summary>
    public void Select(params string[] names)
    {
        EntryList.Selection.Clear();

        var entries = Entries;

        for (int index = 0; index < entries.Count; index++)
            if (names.Contains(entries[index].Name, StringComparer.Ordinal))
                EntryList.Selection.Select(index);
    }

    LocalEntry[] Selected() => EntryList.Selection.SelectedItems.OfType<LocalEntry>().ToArray();

    /// <summary>
    /// The entry of the row the event came from, or null outside the rows.
    /// </summary>
    LocalEntry? EntryUnder(Visual? source)
    {
        while (source is not null and not ListBoxItem)
        {
            if (source == EntryList)
                return null;

            source = source.GetVisualParent();
        }

        return (source as ListBoxItem)?.DataContext as LocalEntry;
    }

    void ShowStatus(string message)
    {
        StatusText.Text      = message;
        StatusStrip.IsVisible = true;
    }

    void ClearStatus() => StatusStrip.IsVisible = false;
}

/// <summary>One file or folder on this computer, as the local list shows it.</summary>
public sealed record LocalEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime Modified)
{
    public string SizeText => IsDirectory ? "" : TransferText.Size(Size);

    public string ModifiedText => Modified == default ? "" : Modified.ToString("yyyy-MM-dd HH:mm");
}
