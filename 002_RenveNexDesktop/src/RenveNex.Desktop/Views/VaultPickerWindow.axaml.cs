/*
 * Lets the user search their vaults, pick one record, then enter a six-digit PIN to fetch that
 * record's password. Each edit of the search box starts a delayed search through the session
 * client and fills the list with rows that carry their record in `Tag`. Choosing a row switches to
 * the PIN panel. Filling the last PIN cell, or pressing Next, runs a reveal: it opens a transport
 * once and reuses it, asks for the password with the PIN, and closes the window with true on
 * success. The `_onPin` and `_revealing` flags decide which panel is shown and what the two
 * buttons say and allow.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RenveNex.Core.Gestao360;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

public partial class VaultPickerWindow : Window
{
    /// <summary>
    /// Sizes the cell array, and `Pin()` must reach this length before a reveal is allowed.
    /// </summary>
    private const int PinLength = 6;

    private readonly Gestao360Session _session;
    private readonly TextBox[] _pinBoxes;
    /// <summary>
    /// Created by the first reveal and reused by later ones. It is dropped when the session expires
    /// and disposed when the window closes.
    /// </summary>
    private VaultTransport? _transport;
    /// <summary>
    /// Cancellation for the latest search. Each new search cancels the previous one through this
    /// field.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// The record the PIN panel is for. `GoToPin` sets it, going back clears it, and the public
    /// record properties read from it.
    /// </summary>
    private VaultRecord? _chosen;
    /// <summary>
    /// True while the PIN panel is shown.
    /// </summary>
    private bool _onPin;
    /// <summary>
    /// True while a reveal is in flight. This keeps Next disabled and stops a completed PIN from
    /// starting a second reveal.
    /// </summary>
    private bool _revealing;

    /// <summary>
    /// Builds its own session whose store file sits under a new random folder in the temp
    /// directory, so each instance gets a separate path.
    /// </summary>
    public VaultPickerWindow()
        : this(new Gestao360Session(
            new PortableMachineProtector(),
            Path.Combine(Path.GetTempPath(), "renvenex-design-" + Guid.NewGuid().ToString("N"), "gestao360.bin"),
            null))
    {
    }

    public VaultPickerWindow(Gestao360Session session)
    {
        // Must run before `BuildPinCells`, which adds the cells to `PinCells` from the markup.
        InitializeComponent();
        _session = session;
        _pinBoxes = new TextBox[PinLength];
        BuildPinCells();
        Opened += Window_Opened;
        Closed += Window_Closed;
    }

    /// <summary>The password fetched from the vault, held protected.</summary>
    public ProtectedSecret? Password { get; private set; }

    /// <summary>The same password in plaintext, set together with <see cref="Password"/>.</summary>
    public string? PlainPassword { get; private set; }

    public string? RecordTitle => _chosen?.Titulo;
    public string? Username => _chosen?.Name;
    /// <summary>
    /// `Host` and `Port` parse the chosen record's URL again on every read.
    /// </summary>
    public string? Host => VaultAddress.Parse(_chosen?.Url).Host;
    public int? Port => VaultAddress.Parse(_chosen?.Url).Port;
    /// <summary>
    /// For example, trail "Clientes" and title "Servidor" give "Clientes · Servidor".
    /// </summary>
    public string? Origin => _chosen is null ? null : $"{_chosen.Trail} · {_chosen.Titulo}";

    /// <summary>The latest background operation started by the window, so callers can await it.</summary>
    internal Task? PendingWork { get; private set; }

    internal IReadOnlyList<TextBox> PinBoxes => _pinBoxes;

    private void Window_Opened(object? sender, EventArgs e)
    {
        SearchBox.Focus();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _search?.Cancel();
        _transport?.Dispose();
    }

    private void Search_Changed(object? sender, TextChangedEventArgs e)
    {
        // Each edit replaces `PendingWork`, so awaiting it waits only for the newest search.
        PendingWork = RunSearchAsync(SearchBox.Text ?? "");
    }

    private void Search_KeyDown(object? sender, KeyEventArgs e)
    {
        // The Down arrow moves focus to the first row; with no rows the key is left to the text
        // box.
        if (e.Key != Key.Down || List.ItemCount == 0)
        {
            return;
        }

        List.SelectedIndex = 0;
        (List.ContainerFromIndex(0) as InputElement)?.Focus();
        e.Handled = true;
    }

    private async Task RunSearchAsync(string query)
    {
        // Cancels the search still running before this one becomes current, so a later keystroke
        // or closing the window can cancel it in turn.
        _search?.Cancel();
        var cancellation = new CancellationTokenSource();
        _search = cancellation;

        // The client is not called for fewer than two characters after trimming; for example, " a
        // " becomes "a" and just clears the list.
        if (query.Trim().Length < 2)
        {
            List.Items.Clear();
            ShowEmpty("Escreva para procurar nos seus cofres.");
            UpdateButtons();
            return;
        }

        try
        {
            // Acts as a debounce: a keystroke within 250 ms cancels this token, and the delay
            // throws `OperationCanceledException`, which is caught below.
            await Task.Delay(250, cancellation.Token);
            var results = await _session.Client.SearchAsync(query.Trim(), cancellation.Token);
            // Checked again after the search returns, so results from a superseded query never
            // overwrite newer ones.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            Fill(results);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this search.
        }
        catch (Gestao360Exception e)
        {
            // A client error empties the list and shows its message in place of results.
            List.Items.Clear();
            ShowEmpty(e.Message);
            UpdateButtons();
        }
    }

    private void Fill(IReadOnlyList<VaultRecord> results)
    {
        List.Items.Clear();
        foreach (var record in results)
        {
            List.Items.Add(NewRow(record));
        }

        // An empty panel has to say something.
        if (results.Count == 0)
        {
            ShowEmpty("Nenhum registo encontrado.");
        }
        else
        {
            EmptyState.IsVisible = false;
        }

        // Singular only for exactly one result; zero gives "0 registos".
        StatusText.Text = results.Count == 1 ? "1 registo" : $"{results.Count} registos";
        UpdateButtons();
    }

    private ListBoxItem NewRow(VaultRecord record)
    {
        var title = new TextBlock { Text = record.Titulo, FontSize = 13, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var detail = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(record.Url) ? record.Name : $"{record.Name}   ·   {record.Url}",
            FontSize = 11.5,
            Margin = new Avalonia.Thickness(0, 2, 0, 0),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        detail.Classes.Add("muted");

        var text = new StackPanel
        {
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        text.Children.Add(title);
        text.Children.Add(detail);

        // Where the record lives: its category trail.
        var origin = new TextBlock { Text = record.Trail, FontSize = 10.5 };
        origin.Classes.Add("muted");
        var chip = new Border
        {
            Child = origin,
            CornerRadius = new Avalonia.CornerRadius(5),
            Padding = new Avalonia.Thickness(7, 2),
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            BorderThickness = new Avalonia.Thickness(1),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Bound rather than set once, so the chip border follows the "Border" resource if it
        // changes.
        chip.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Border"));

        var lock_ = new Avalonia.Controls.Shapes.Path
        {
            Data = Avalonia.Application.Current?.FindResource("IconLock") as Avalonia.Media.Geometry,
            Width = 16,
            Height = 16,
        };
        lock_.Classes.Add("icon");

        // The icon stays in column 0 by default, the text fills the star column, and the chip sits
        // in the right-hand auto column.
        var row = new Grid
        {
            Margin = new Avalonia.Thickness(4),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetColumn(text, 1);
        Grid.SetColumn(chip, 2);
        row.Children.Add(lock_);
        row.Children.Add(text);
        row.Children.Add(chip);

        // `Tag` carries the record; `Selected()` reads it back from here.
        var item = new ListBoxItem { Content = row, Tag = record };

        // A record without a password is still listed, but can never be filled in.
        item.IsEnabled = record.HasPassword;
        item.Opacity = record.HasPassword ? 1 : 0.5;
        return item;
    }

    private void ShowEmpty(string message)
    {
        EmptyText.Text = message;
        EmptyState.IsVisible = true;
        StatusText.Text = "";
    }

    private void List_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void List_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Selected() is not null)
        {
            GoToPin();
        }
    }

    private VaultRecord? Selected()
    {
        return (List.SelectedItem as ListBoxItem)?.Tag as VaultRecord;
    }

    private void UpdateButtons()
    {
        // On the PIN panel, Next needs all six digits and no reveal in progress. On the list, it
        // needs a selected row.
        NextButton.IsEnabled = _onPin ? Pin().Length == PinLength && !_revealing : Selected() is not null;
        NextButton.Content = _onPin ? "Preencher password" : "Continuar";
        BackButton.Content = _onPin ? "Voltar" : "Cancelar";
    }

    private void BuildPinCells()
    {
        for (var index = 0; index < PinLength; index++)
        {
            // Copies the index so each lambda captures its own cell position rather than the loop
            // variable.
            var position = index;
            var box = new TextBox();
            box.Classes.Add("pin");
            box.TextChanged += (_, _) => OnPinCellChanged(position);
            // Tunnel routing lets this handler see Backspace and the arrow keys before the text
            // box acts on them itself.
            box.AddHandler(InputElement.KeyDownEvent, (_, e) => OnPinCellKey(position, e), Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Selecting the whole cell on focus means a typed digit replaces the old one.
            box.GotFocus += (_, _) => box.SelectAll();
            _pinBoxes[index] = box;
            PinCells.Children.Add(box);
        }
    }

    private void OnPinCellChanged(int position)
    {
        var box = _pinBoxes[position];
        var text = box.Text ?? "";
        // An emptied cell only refreshes the buttons; focus stays put.
        if (text.Length == 0)
        {
            UpdateButtons();
            return;
        }

        PinError.IsVisible = false;

        // A paste or an IME commit can land several characters in one cell; keep the last one.
        var character = text[^1];
        // Any non-digit clears the cell; for example, pasting "12a" ends in 'a', so the cell is
        // emptied.
        if (!char.IsAsciiDigit(character))
        {
            box.Text = "";
            UpdateButtons();
            return;
        }

        // For example, "47" is cut down to "7".
        if (text.Length > 1)
        {
            // Setting the text raises this handler again, and the re-entry lands on the branch below.
            box.Text = character.ToString();
            return;
        }

        // Moves on to the next cell unless this is the last one.
        if (position < PinLength - 1)
        {
            _pinBoxes[position + 1].Focus();
        }

        UpdateButtons();
        // Finishing the sixth digit starts the reveal without a click. `_revealing` stops a second
        // one from starting while the first is still running.
        if (Pin().Length == PinLength && !_revealing)
        {
            // Completing the PIN is enough: the password fills in.
            PendingWork = RevealAsync();
        }
    }

    private void OnPinCellKey(int position, KeyEventArgs e)
    {
        // Backspace only steps back from a cell that is already empty; otherwise the text box
        // deletes its own digit as usual.
        if (e.Key == Key.Back && (_pinBoxes[position].Text ?? "").Length == 0 && position > 0)
        {
            // Backspace on an empty cell steps back and clears the one it lands on.
            _pinBoxes[position - 1].Text = "";
            _pinBoxes[position - 1].Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Left && position > 0)
        {
            _pinBoxes[position - 1].Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Right && position < PinLength - 1)
        {
            _pinBoxes[position + 1].Focus();
            e.Handled = true;
        }
    }

    private string Pin()
    {
        // Joins the cells in order. The change handler trims each cell to one digit, so the length
        // counts the filled cells.
        return string.Concat(_pinBoxes.Select(box => box.Text ?? ""));
    }

    private void ClearPin()
    {
        foreach (var box in _pinBoxes)
        {
            box.Text = "";
        }

        // Clearing raises the change handler with empty text, which only refreshes the buttons.
        _pinBoxes[0].Focus();
    }

    private void Next_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_onPin)
        {
            GoToPin();
            return;
        }

        // On the PIN panel, Next starts a reveal; the button stays disabled until the PIN is
        // complete.
        PendingWork = RevealAsync();
    }

    private void GoToPin()
    {
        var record = Selected();
        if (record is null)
        {
            return;
        }

        // Fixes the record before switching panels. The search box is disabled so the list cannot
        // change behind the PIN panel.
        _chosen = record;
        _onPin = true;
        ChosenTitle.Text = record.Titulo;
        ChosenDetail.Text = string.IsNullOrWhiteSpace(record.Url) ? record.Name : $"{record.Name}   ·   {record.Url}";
        SubtitleText.Text = "Só o PIN liberta o segredo, tal como na extensão.";
        ListPanel.IsVisible = false;
        PinPanel.IsVisible = true;
        SearchBox.IsEnabled = false;
        StatusText.Text = "";
        ClearPin();
        UpdateButtons();
    }

    private void Back_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_onPin)
        {
            // On the list panel, Back closes with false. On the PIN panel, it returns to the list,
            // forgets the record and keeps the earlier results.
            Close(false);
            return;
        }

        _onPin = false;
        _chosen = null;
        SubtitleText.Text = "Escolha o registo. A password nunca aparece numa listagem.";
        PinPanel.IsVisible = false;
        ListPanel.IsVisible = true;
        SearchBox.IsEnabled = true;
        PinError.IsVisible = false;
        ClearPin();
        SearchBox.Focus();
        UpdateButtons();
    }

    private async Task RevealAsync()
    {
        if (_chosen is null)
        {
            return;
        }

        // The flag and the disabled button are set before the first await, so nothing can start a
        // second reveal in the meantime.
        _revealing = true;
        NextButton.IsEnabled = false;
        StatusText.Text = "A pedir o segredo…";

        try
        {
            // First use does the handshake; later reveals reuse the open transport.
            _transport ??= await _session.Client.HandshakeAsync();
            var password = await _session.Client.RecordPasswordAsync(_transport, _chosen.Id, Pin());
            // A null or empty password counts as no stored password and is reported as an error.
            if (string.IsNullOrEmpty(password))
            {
                Fail("Este registo não tem password guardada.");
                return;
            }

            // Both properties are set before `Close(true)`, so callers read them once the window
            // reports success.
            Password = ProtectedSecret.FromChars(password);
            PlainPassword = password;
            Close(true);
        }
        catch (Gestao360Exception e)
        {
            // Only an expired session discards the transport; other failures keep it for the next
            // attempt.
            if (e.Failure == Gestao360Failure.SessionExpired && _transport is not null)
            {
                // The session is gone; the cached transport can't be reused.
                _transport.Dispose();
                _transport = null;
            }

            Fail(e.Message);
        }
        catch (VaultEnvelopeException e)
        {
            Fail(e.Message);
        }
        finally
        {
            // Reset on every path, including success, where the window is already closing.
            _revealing = false;
        }
    }

    private void Fail(string message)
    {
        // Any failure clears all six cells and puts focus on the first, so the user retypes the
        // whole PIN.
        ClearPin();
        PinError.Text = message;
        PinError.IsVisible = true;
        StatusText.Text = "";
        UpdateButtons();
    }
}
