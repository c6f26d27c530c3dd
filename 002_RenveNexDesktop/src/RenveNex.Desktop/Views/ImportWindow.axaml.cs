/*
 * A dialog that reads connections either from a data folder (ImportSource.Terminals) or from an
 * encrypted export file (ImportSource.PrilaFen), lists them as checkable rows, and adds the chosen
 * ones to the open vault. Choosing or editing the location runs DescribeLocation to enable Read;
 * Read fills _rows through FromTerminals or FromExport and AddRow; Import_Click writes the checked
 * rows into _session.Document and saves. Reset is the common way back to an empty list: it runs on
 * any new location, on any password edit, and at the start of every read, so rows never outlive
 * the inputs they came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class ImportWindow : Window
{
    /// <summary>O texto da etiqueta das ligações que já estão no cofre.</summary>
    private const string AlreadyThere = "já existe";

    /// <summary>
    /// The session whose document receives the imports; it is also the reference for duplicate
    /// checks and for the target group list.
    /// </summary>
    private readonly VaultSession _session;
    private readonly ImportSource _source;
    /// <summary>
    /// One entry per ListBoxItem added to List, in the same order; Reset clears both together.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// The decoded export, set only after a successful file read. FromExport, NewSnippets and the
    /// duplicate checks all depend on it.
    /// </summary>
    private ExportedVault? _export;
    /// <summary>
    /// The trimmed path of the last successful export read, so that Folder_LostFocus can tell
    /// whether the text box now names a different file.
    /// </summary>
    private string? _readFrom;

    /// <summary>Usado pelo designador de XAML.</summary>
    public ImportWindow()
        : this(new VaultSession(
            new RenveNex.Core.Storage.VaultStore(
                Path.Combine(Path.GetTempPath(), "renvenex-design.mcv"),
                new RenveNex.Core.Vault.PortableMachineProtector()),
            new AppSettings(),
            null,
            null,
            null))
    {
    }

    /// <summary>
    /// Without an explicit source, the dialog imports from a data folder.
    /// </summary>
    public ImportWindow(VaultSession session)
        : this(session, ImportSource.Terminals)
    {
    }

    public ImportWindow(VaultSession session, ImportSource source)
    {
        // This must run first, because every line below uses named controls that
        // InitializeComponent creates.
        InitializeComponent();
        _session = session;
        _source = source;
        if (source == ImportSource.PrilaFen)
        {
            // The chained assignment gives the window title and the heading the same text.
            Title = HeadingText.Text = "Importar da CYMENEX Connect";
            LocationLabel.Text = "Ficheiro";
        }
        // Reset comes before DescribeLocation because the hint and the enabled state of Read
        // depend only on the location text, not on list state.
        Reset();
        DescribeLocation();
    }

    /// <summary>
    /// The number of connections added. Only Import_Click sets it, just before the window closes
    /// with true.
    /// </summary>
    public int Imported { get; private set; }

    /// <summary>Quantos snippets o cofre ganhou.</summary>
    public int ImportedSnippets { get; private set; }

    /// <summary>
    /// A leitura em curso. É isto, e não o evento <c>Opened</c>, o que o resto da app
    /// espera antes de mostrar que leu: o ficheiro decifra-se numa worker thread e o
    /// evento dispara antes de chegar lá.
    /// </summary>
    internal Task? PendingRead { get; private set; }

    private void DescribeLocation()
    {
        // Routes to the check that fits the source. Both checks leave the Read button disabled
        // whenever the location cannot be read.
        if (_source == ImportSource.PrilaFen) DescribeFile(); else DescribeFolder();
    }

    private void DescribeFolder()
    {
        var folder = (FolderBox.Text ?? "").Trim();
        // A folder that fails this check also disables the password box, so Enter cannot start a
        // read either.
        if (!TerminalsImport.LooksLikeDataDirectory(folder))
        {
            HintText.Text = "Não encontrei o Favorites.xml nessa pasta. Escolha a pasta de dados do Terminals.";
            SetForeground(HintText, "Warning");
            PasswordBox.IsEnabled = false;
            ReadButton.IsEnabled = false;
            return;
        }

        PasswordBox.IsEnabled = true;
        ReadButton.IsEnabled = true;
        SetForeground(HintText, "Muted");
        // The hint depends on whether the data is protected by a master password. Without one, an
        // empty field is the expected input.
        HintText.Text = TerminalsImport.RequiresMasterPassword(folder)
            ? "É a palavra-passe mestra do Terminals. Fica nesta janela, não é guardada."
            : "Este Terminals não tem palavra-passe mestra. Deixe o campo vazio e clique em Ler; " +
              "as palavras-passe ficam presas à conta do Windows e vêm vazias.";
    }

    private void DescribeFile()
    {
        var file = (FolderBox.Text ?? "").Trim();
        // An empty path is not an error. The hint stays muted and only asks for a file.
        if (file.Length == 0)
        {
            HintText.Text = "Escolha o ficheiro que a CYMENEX Connect exportou (Exportar…).";
            SetForeground(HintText, "Muted");
            PasswordBox.IsEnabled = false;
            ReadButton.IsEnabled = false;
            return;
        }

        if (!PrilaFenExport.LooksLikeExport(file))
        {
            HintText.Text = "Esse ficheiro não é uma exportação da CYMENEX Connect.";
            SetForeground(HintText, "Warning");
            PasswordBox.IsEnabled = false;
            ReadButton.IsEnabled = false;
            return;
        }

        PasswordBox.IsEnabled = true;
        ReadButton.IsEnabled = true;
        SetForeground(HintText, "Muted");
        HintText.Text = "É a palavra-passe escolhida ao exportar. Fica nesta janela, não é guardada.";
    }

    /// <summary>
    /// For the export source, this opens a file picker and returns early. Otherwise it opens a
    /// folder picker, starting in the current folder when that folder exists.
    /// </summary>
    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        if (_source == ImportSource.PrilaFen)
        {
            var file = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Exportação da CYMENEX Connect",
                AllowMultiple = false,
                SuggestedStartLocation = await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents),
                FileTypeFilter = new[]
                {
                    ExportWindow.ExportFileType,
                    new FilePickerFileType("Todos os ficheiros (*.*)") { Patterns = new[] { "*" } },
                },
            });
            if (file.Count > 0)
            {
                // Picked items with no local path are ignored, leaving the previous location in
                // place.
                var path = file[0].TryGetLocalPath();
                if (path is not null)
                {
                    FolderBox.Text = path;
                    // The description runs before Reset, and the focus call runs after it. Focus
                    // goes to the password box only when DescribeFile enabled it, meaning the file
                    // looked like an export.
                    DescribeFile();
                    Reset();

                    if (PasswordBox.IsEnabled) PasswordBox.Focus();
                }
            }
            return;
        }

        var current = Directory.Exists(FolderBox.Text)
            ? await StorageProvider.TryGetFolderFromPathAsync(FolderBox.Text!)
            : null;

        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pasta de dados do Terminals",
            AllowMultiple = false,
            SuggestedStartLocation = current,
        });
        if (picked.Count > 0)
        {
            var path = picked[0].TryGetLocalPath();
            if (path is not null)
            {
                FolderBox.Text = path;
                DescribeFolder();
                Reset();
            }
        }
    }

    /// <summary>
    /// A pasta escrita à mão também conta como escolha: sem isto, o botão Ler continua a
    /// ler a pasta da escolha anterior.
    /// </summary>
    private void Folder_LostFocus(object? _, RoutedEventArgs e)
    {
        DescribeLocation();
        // A reset happens only when a read has stored _readFrom and the trimmed text now differs
        // from it by ordinal comparison. Retyping the same path keeps the list.
        if (_readFrom is not null && !string.Equals(_readFrom, (FolderBox.Text ?? "").Trim(), StringComparison.Ordinal))
            Reset();
    }

    /// <summary>
    /// Any password edit throws away the listed rows, because they were decrypted with the previous
    /// password.
    /// </summary>
    private void Password_Changed(object? _, TextChangedEventArgs e) => Reset();

    private void Password_KeyDown(object? _, KeyEventArgs e)
    {
        // Enter only reads when the button itself would. Marking the key handled stops it from
        // reaching other handlers.
        if (e.Key == Key.Enter && ReadButton.IsEnabled)
        {
            e.Handled = true;
            Read();
        }
    }

    private void Read_Click(object? sender, RoutedEventArgs e) => Read();

    /// <summary>
    /// Each read starts from an empty list. The export source runs asynchronously and exposes its
    /// task through PendingRead. The folder source reads synchronously on the UI thread, with a
    /// wait cursor around the call.
    /// </summary>
    private void Read()
    {
        Reset();

        if (_source == ImportSource.PrilaFen)
        {
            PendingRead = ReadExportAsync();
            return;
        }

        var folder = (FolderBox.Text ?? "").Trim();
        IReadOnlyList<TerminalsFavourite> favourites;
        try
        {
            Cursor = new Cursor(StandardCursorType.Wait);
            favourites = TerminalsImport.Read(folder, PasswordBox.Text ?? "");
        }
        catch (TerminalsException ex)
        {
            // Only TerminalsException is turned into a message here; any other exception leaves
            // this method. The finally block still restores the cursor in both cases.
            string message = ex.Failure switch
            {
                TerminalsFailure.DataNotFound => "Não encontrei dados do Terminals nessa pasta.",
                TerminalsFailure.WrongPassword => "Palavra-passe mestra incorreta.",
                _ => "Não consegui ler o Favorites.xml.",
            };
            ShowFailure(message);
            return;
        }
        finally
        {
            Cursor = Cursor.Default;
        }

        SetForeground(EmptyText, "Muted");
        // A successful read with no favourites shows a muted note and never calls ShowList, so the
        // empty state stays visible.
        if (favourites.Count == 0)
        {
            EmptyText.Text = "O Terminals não tem ligações guardadas.";
            return;
        }

        // Rows are ordered by name, case-insensitive, in the current culture. Unsupported
        // favourites are added too, but they can't be checked.
        foreach (var f in favourites.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            AddRow(FromTerminals(f), canCheck: f.CanImport);

        ShowList();
    }

    /// <summary>
    /// A leitura em si. Salta para uma thread de pool: decifrar e ler um registo por
    /// ligação não pode pregar a interface.
    /// </summary>
    private async Task ReadExportAsync()
    {
        // The file and password are captured before the first await, so edits made during the read
        // cannot change what is read.
        string file = (FolderBox.Text ?? "").Trim();
        string password = PasswordBox.Text ?? "";

        ExportedVault? export = null;
        string? failure = null;

        // SetReading disables the inputs for as long as the worker runs, and the finally block
        // turns them back on even after a failure.
        SetReading(true);
        try
        {
            export = await Task.Run(() => PrilaFenExport.Read(file, password));
        }
        catch (PrilaFenExportException ex)
        {
            // Na mão, porque uma senha errada não é igual a um ficheiro morto.
            failure = ex.Failure switch
            {
                PrilaFenExportFailure.NotAnExport => "Esse ficheiro não é uma exportação da CYMENEX Connect.",
                PrilaFenExportFailure.WrongPassword => "Palavra-passe incorreta.",
                _ => ex.Message,
            };
        }
        catch (Exception ex) when (ex is VaultException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            // Tampering and corruption share one message, whether the failure surfaces as a vault,
            // format or cryptographic error.
            failure = "O ficheiro foi alterado ou está danificado.";
        }
        finally
        {
            SetReading(false);
        }

        if (export is null)
        {
            // A null result without a mapped failure still gets the "not an export" message.
            ShowFailure(failure ?? "Esse ficheiro não é uma exportação da CYMENEX Connect.");
            return;
        }

        _export = export;
        _readFrom = file;
        SetForeground(EmptyText, "Muted");

        // An export with only snippets skips the list entirely. Import stays enabled when at least
        // one new snippet would enter, and Import_Click accepts that case with no rows checked.
        if (export.Connections.Count == 0)
        {
            int taken = NewSnippets();
            EmptyText.Text = taken > 0
                ? $"A exportação não tem ligações, só {SnippetCount(taken)}."
                : "A exportação não tem ligações.";
            ImportButton.IsEnabled = taken > 0;
            ImportButton.Content = taken > 0 ? "Importar snippets" : "Importar";
            return;
        }

        // *Antes* das linhas: destino e duplicados são uma só pergunta ("o que é que já estará
        // no cofre *daqui*").
        FillTargetFolders();

        // The combo box was just filled with index 0 selected, so this is null (the root) for the
        // first listing.
        var target = ResolveTargetGroup();
        // Rows are ordered by group path joined with "/", then by name. For example, a root
        // connection (empty path) comes before "Lab/Web", which comes before "Prod".
        foreach (var c in export.Connections
            .OrderBy(c => string.Join("/", PrilaFenImport.PathOf(export, c.GroupId)), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            bool duplicate = PrilaFenImport.IsDuplicate(_session.Document, export, c, target);
            var candidate = FromExport(c, duplicate);
            // Duplicates are listed unchecked but stay enabled, because CanImport is true for
            // every export row, so the user can still tick one.
            AddRow(candidate, canCheck: candidate.Badge != AlreadyThere);
        }

        ShowList();

        // Só o que convém saber: as ligações que faltam e os snippets que vêm. O resto — quantas
        // são, a que grupos vão — já se vê na lista, e dito outra vez aqui é ruído.
        var notes = new List<string>();
        // The wording switches between singular and plural: 1 gives the single-connection
        // sentence, and 3 gives "3 ligações usam…".
        if (export.Unsupported > 0)
            notes.Add(export.Unsupported == 1
                ? "1 ligação usa um protocolo que esta versão não tem e ficou de fora."
                : $"{export.Unsupported} ligações usam protocolos que esta versão não tem e ficaram de fora.");

        // This counts snippets without changing the vault; see NewSnippets.
        int snippets = NewSnippets();
        if (snippets > 0)
            notes.Add($"Entram também {SnippetCount(snippets)}.");

        StatusText.Text = string.Join(" ", notes);
    }

    private void SetReading(bool reading)
    {
        // The chained assignment sets all four controls' IsEnabled to the same value.
        FolderBox.IsEnabled = BrowseButton.IsEnabled = PasswordBox.IsEnabled = ReadButton.IsEnabled = !reading;
        Cursor = reading ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
    }

    /// <summary>Os snippets ainda sem morada no cofre. Sem mexer no que lá está: o botão pode fechar a janela sem aplicar.</summary>
    private int NewSnippets()
    {
        // Works on a throwaway document that holds a ToList copy of the session's snippet list, so
        // adding to it leaves the session's list unchanged. The return value is the number the
        // export would add.
        if (_export is null) return 0;
        var seen = _session.Document.Snippets.ToList();
        return PrilaFenImport.ApplySnippets(new VaultDocument { Snippets = seen }, _export);
    }

    /// <summary>
    /// Gives "1 snippet" for 1 and "4 snippets" for 4.
    /// </summary>
    private static string SnippetCount(int count) => count == 1 ? "1 snippet" : $"{count} snippets";

    private void ShowFailure(string message)
    {
        EmptyText.Text = message;
        SetForeground(EmptyText, "Danger");

        // The password is selected, so typing again replaces the wrong one.
        PasswordBox.SelectAll();
        PasswordBox.Focus();
    }

    private void ShowList()
    {
        // On the folder path the combo box is still empty at this point. On the export path it was
        // already filled before the rows were built, and is kept.
        if (TargetFolderBox.ItemCount == 0)
            FillTargetFolders();

        EmptyState.IsVisible = false;
        SelectAllBox.IsEnabled = TargetFolderBox.IsEnabled = true;
        UpdateCount();
    }

    private static Candidate FromTerminals(TerminalsFavourite favourite)
    {
        // Detail joins its parts with three spaces. For example, "RDP · host:3389   CORP\ann",
        // where the domain appears only when it is non-empty.
        var detail = new List<string> { $"{favourite.ProtocolName.ToUpperInvariant()} · {favourite.Host}:{favourite.Port}" };
        if (favourite.Username.Length > 0)
            detail.Add(favourite.Domain.Length > 0 ? $"{favourite.Domain}\\{favourite.Username}" : favourite.Username);

        (string Badge, string Brush) badge;
        // The badge is chosen in priority order: unsupported protocol, then unreadable secrets,
        // then password present, then none.
        if (!favourite.CanImport)
        {
            // Uma linha de aviso, não um erro: explica porque é que esta não nasce ligável.
            badge = (favourite.ProtocolName + " não suportado", "Warning");
        }
        else if (favourite.SecretsUnreadable)
        {
            badge = ("segredo ilegível", "Warning");
        }
        else if (favourite.Password is not null)
            badge = ("com palavra-passe", "Success");
        else
            badge = ("sem palavra-passe", "Muted");

        return new Candidate(
            Name: favourite.Name.Length > 0 ? favourite.Name : favourite.Host,
            Detail: string.Join("   ", detail),
            Badge: badge.Badge,
            BadgeBrush: badge.Brush,
            CanImport: favourite.CanImport,
            Favourite: favourite);
    }

    private Candidate FromExport(Connection connection, bool duplicate)
    {
        var detail = new List<string>
        {
            $"{connection.Protocol.ToString().ToUpperInvariant()} · {connection.Host}:{connection.Port}",
        };

        if (connection.Username.Length > 0)
            detail.Add(connection.Rdp.Domain.Length > 0 && connection.Protocol == ConnectionProtocol.Rdp
                ? $"{connection.Rdp.Domain}\\{connection.Username}"
                : connection.Username);

        // Relies on _export being set; ReadExportAsync assigns it before building any row.
        var path = PrilaFenImport.PathOf(_export!, connection.GroupId);
        if (path.Count > 0)
            detail.Add(string.Join(" / ", path));

        // Uma ligação que já cá está ganha o lugar na etiqueta: não há nada a dizer sobre a
        // palavra-passe numa linha que não vai ser importada.
        (string Badge, string Brush) badge;
        if (duplicate)
            badge = (AlreadyThere, "Warning");
        else if (connection.Password is not null)
            badge = ("com palavra-passe", "Success");
        else
            badge = ("sem palavra-passe", "Muted");

        return new Candidate(
            Name: connection.Name.Length > 0 ? connection.Name : connection.Host,
            Detail: string.Join("   ", detail),
            Badge: badge.Badge,
            BadgeBrush: badge.Brush,
            CanImport: true,
            Connection: connection);
    }

    private void AddRow(Candidate candidate, bool canCheck)
    {
        // A box starts checked only when the row is importable and the caller allows it. Whether
        // it is enabled depends on CanImport alone.
        var check = new CheckBox
        {
            IsChecked = candidate.CanImport && canCheck,
            IsEnabled = candidate.CanImport,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        check.Click += (_, _) => UpdateCount();

        var title = new StackPanel
        {
            Margin = new Avalonia.Thickness(10, 0, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        title.Children.Add(new TextBlock
        {
            Text = candidate.Name,
            FontSize = 13,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        title.Children.Add(Muted(candidate.Detail, 11.5));

        var (badgeBorder, badgeText) = Badge(candidate.Badge, candidate.BadgeBrush);
        var right = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children = { badgeBorder },
        };

        // Three columns: the check box in column 0 (the default), the title filling the middle,
        // and the badge on the right.
        var grid = new Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto"),
            Margin = new Avalonia.Thickness(6, 5),
            Children = { check, title, right },
        };
        Grid.SetColumn(title, 1);
        Grid.SetColumn(right, 2);

        var item = new ListBoxItem { Content = grid, Padding = new Avalonia.Thickness(4), IsEnabled = candidate.CanImport };

        // Carregar na linha marca a caixa. O toque na própria caixa fica de fora: já a muda o
        // clique dela, e contá-lo aqui dava dois toggles.
        item.Tapped += (_, e) =>
        {
            // Taps that start on the check box, and taps on non-importable rows, are ignored.
            if (e.Source is CheckBox || !candidate.CanImport)
                return;
            check.IsChecked = !(check.IsChecked ?? false);
            UpdateCount();
        };

        List.Items.Add(item);
        // The badge TextBlock is stored so TargetFolder_Changed can relabel it later without
        // rebuilding the row.
        _rows.Add(new Row(candidate, check, badgeText));
    }

    private static TextBlock Muted(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        Margin = new Avalonia.Thickness(0, 2, 0, 0),
        Classes = { "muted" },
    };

    /// <summary>
    /// Returns the label as well as the border, because the label's text and brush change when the
    /// duplicate status flips.
    /// </summary>
    private static (Border Border, TextBlock Text) Badge(string text, string brushKey)
    {
        var label = new TextBlock { Text = text, FontSize = 10.5 };
        SetForeground(label, brushKey);

        var border = new Border
        {
            Child = label,
            CornerRadius = new Avalonia.CornerRadius(5),
            Padding = new Avalonia.Thickness(7, 2),
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            BorderThickness = new Avalonia.Thickness(1),
        };
        // The outline brush is bound to the "Border" resource, so it follows that resource's
        // value.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));

        return (border, label);
    }

    private static void SetForeground(TextBlock block, string key) =>
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable(key));

    /// <summary>"Raiz" primeiro, depois os grupos por ordem alfabética.</summary>
    private void FillTargetFolders()
    {
        // The root entry carries Guid.Empty, and ResolveTargetGroup maps it to null. Groups appear
        // as one flat list sorted by name.
        var items = new List<ComboBoxItem>
        {
            new() { Content = "Raiz", Tag = Guid.Empty },
        };

        foreach (var group in _session.Document.Groups
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            items.Add(new ComboBoxItem { Content = group.Name, Tag = group.Id });

        TargetFolderBox.ItemsSource = items;
        // Selecting index 0 raises TargetFolder_Changed. During a read it returns early because no
        // rows exist yet.
        TargetFolderBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Avisa as ligações que já existem *nessa pasta* (e só nas que mudaram de estado).
    /// </summary>
    private void TargetFolder_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only export rows have a target-dependent duplicate status. With no export or no rows
        // there is nothing to recompute, and that includes the moments during Reset and
        // FillTargetFolders.
        if (_source != ImportSource.PrilaFen || _export is null || _rows.Count == 0)
            return;

        var target = ResolveTargetGroup();
        foreach (var row in _rows)
        {
            if (row.Item.Connection is not { } connection) continue;

            bool duplicate = PrilaFenImport.IsDuplicate(_session.Document, _export, connection, target);
            bool noted = row.Item.Badge == AlreadyThere;
            // Rows whose status did not change keep whatever check the user gave them.
            if (duplicate == noted) continue;

            row.Item = FromExport(connection, duplicate);
            row.Badge.Text = row.Item.Badge;
            SetForeground(row.Badge, row.Item.BadgeBrush);
            // A row that becomes a duplicate is unchecked, and one that stops being a duplicate is
            // checked.
            row.Box.IsChecked = !duplicate;
        }

        UpdateCount();
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        // An indeterminate state counts as false, so clicking a mixed box clears every importable
        // row.
        bool value = SelectAllBox.IsChecked ?? false;
        // Disabled rows are skipped, so they stay unchecked.
        foreach (var row in _rows.Where(r => r.Item.CanImport))
            row.Box.IsChecked = value;
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Only importable rows can be checked, so selected never exceeds total.
        int selected = _rows.Count(r => r.Box.IsChecked ?? false);
        int total = _rows.Count(r => r.Item.CanImport);
        int skipped = _rows.Count - total;
        int redundant = _rows.Count(r => r.Item.Badge == AlreadyThere);

        // The ignored count wins over the duplicate count. For example, with 10 rows, 2
        // unsupported and 3 checked, the text is "3 de 8 selecionadas · 2 ignoradas".
        CountText.Text = skipped > 0
            ? $"{selected} de {total} selecionadas · {skipped} ignoradas"
            : redundant > 0
                ? $"{selected} de {total} selecionadas · {redundant} já existem"
                : $"{selected} de {total} selecionadas";

        ImportButton.IsEnabled = selected > 0;
        ImportButton.Content = selected > 0 ? $"Importar {selected}" : "Importar";

        // The select-all box is false when nothing is checked, true when every importable row is
        // checked, and indeterminate in between.
        SelectAllBox.IsChecked = selected == 0 ? false : selected == total ? true : null;
    }

    private void Reset()
    {
        // The list and _rows are cleared together, keeping them in step. _export goes before the
        // combo box's items are dropped, so the change handler finds nothing to recompute.
        List.Items.Clear();
        _rows.Clear();
        _export = null;
        _readFrom = null;

        TargetFolderBox.ItemsSource = null;
        TargetFolderBox.IsEnabled = false;

        SelectAllBox.IsEnabled = false;
        SelectAllBox.IsChecked = false;
        EmptyState.IsVisible = true;
        EmptyText.Text = "Escreva a palavra-passe e clique em Ler.";
        SetForeground(EmptyText, "Muted");
        CountText.Text = "";
        StatusText.Text = "";
        ImportButton.IsEnabled = false;
        ImportButton.Content = "Importar";
    }

    /// <summary>
    /// Collects the checked rows, applies them to the session's document according to the source,
    /// and saves.
    /// </summary>
    private void Import_Click(object? sender, RoutedEventArgs e)
    {
        var selected = _rows.Where(r => r.Box.IsChecked ?? false).Select(r => r.Item).ToList();

        // Uma exportação sem ligações ainda pode trazer snippets, e fecha pela mesma porta.
        bool snippetsOnly = _source == ImportSource.PrilaFen && _export is { Connections.Count: 0 };
        if (selected.Count == 0 && !snippetsOnly)
            return;

        var target = ResolveTargetGroup();

        if (_source == ImportSource.PrilaFen && _export is not null)
        {
            // Export rows always carry a Connection, so the null-forgiving operator holds here.
            // Snippets are applied to the real document only at this point.
            Imported = PrilaFenImport.Apply(_session.Document, _export, selected.Select(s => s.Connection!), target);
            ImportedSnippets = PrilaFenImport.ApplySnippets(_session.Document, _export);
        }
        else
        {
            foreach (var s in selected)
                _session.Document.Connections.Add(TerminalsImport.ToConnection(s.Favourite!, target));

            Imported = selected.Count;
        }

        // If Save throws, Close is never reached, and the window stays open with the selection
        // intact.
        _session.Save();

        // Fechar *depois* do cofre: se a gravação rebentar, a janela fica aberta para tentar outra vez.
        Close(true);
    }

    private Guid? ResolveTargetGroup()
    {
        // Returns null when nothing is selected or when the root entry is selected.
        if (TargetFolderBox.SelectedItem is ComboBoxItem { Tag: Guid id } && id != Guid.Empty)
            return id;
        return null;
    }

    /// <summary>
    /// A false result tells the caller that nothing was imported.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>Uma ligação à espera, já com o cartão onde aparece.</summary>
    private sealed record Candidate(
        string Name,
        string Detail,
        string Badge,
        string BadgeBrush,
        bool CanImport,
        TerminalsFavourite? Favourite = null,
        Connection? Connection = null);

    /// <summary>O cartão e a sua etiqueta, ligados ao item que mostram.</summary>
    private sealed class Row
    {
        public Row(Candidate item, CheckBox box, TextBlock badge)
        {
            Item = item;
            Box = box;
            Badge = badge;
        }

        public Candidate Item { get; set; }
        public CheckBox Box { get; }
        public TextBlock Badge { get; }
    }
}
