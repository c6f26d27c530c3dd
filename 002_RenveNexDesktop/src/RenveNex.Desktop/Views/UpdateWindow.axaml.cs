/*
 * Shows the state of an application update in one window, switched by public methods that a caller
 * drives, for example Checking, Available, Downloading, Installing and Done, or Error back to
 * Available. Each state method calls Show first, which records the mode and hides every optional
 * panel, and then turns on only what that state needs. The two buttons and closing the window turn
 * the current mode into events to install, check again, cancel or postpone, so what a click means
 * depends on Current. OpenSessions may be called at any time, but it only changes the install
 * label and note while an update is available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RenveNex.Core.Updates;

namespace RenveNex.Desktop.Views;

/// <summary>
/// A atualização é uma janela com a identidade da aplicação: a barra é da casa (o
/// <see cref="Controls.TitleBar"/> da CYMENEX) e apresenta a CYMENEX Connect, o componente
/// que faz a atualização.
/// </summary>
public partial class UpdateWindow : Window
{
    public enum Mode
    {
        Checking,
        Available,
        Downloading,
        Installing,
        Done,
        UpToDate,
        NoConnection,
        Rejected
    }

    private const string InstallLabel = "Instalar e reiniciar";
    private const string CloseSessionsLabel = "Fechar as sessões e instalar";

    private bool _mandatory;
    private int _openSessions;
    /// <summary>
    /// Note shown when no sessions are open. It is fixed by the constructor's flag and restored by
    /// RefreshInstallButton when the session count drops to zero.
    /// </summary>
    private readonly string _byItself;

    /// <summary>
    /// The parameterless constructor uses the daemon text, which lacks the administrator-password
    /// sentence.
    /// </summary>
    public UpdateWindow() : this(true)
    {
    }

    /// <summary>
    /// Set to false when Available receives a cannotInstall message. It keeps the install button
    /// disabled and the note hidden until the next Available call.
    /// </summary>
    private bool _canInstall = true;

    public UpdateWindow(bool daemon)
    {
        InitializeComponent();
        _byItself = daemon
            ? "A CYMENEX Connect fecha-se, instala a versão nova e volta a abrir sozinha."
            : "A CYMENEX Connect fecha-se, instala a versão nova e volta a abrir sozinha. O macOS pede a palavra-passe de administrador.";
        NoteText.Text = _byItself;
        // An empty version hides the subtitle, so the window opens in the checking state with only
        // a Close button.
        Checking(string.Empty);
    }

    public event Action? InstallRequested;
    public event Action? CheckRequested;

    /// <summary>O utilizador fechou a janela com a atualização à espera: é a única
    /// saída que a trata como "agora não".</summary>
    public event Action? Postponed;

    public event Action? CancelRequested;

    public Mode Current { get; private set; }
    public ReleaseEntry? Entry { get; private set; }

    private void Install_Click(object? sender, RoutedEventArgs e)
    {
        // The primary button is reused. In NoConnection it means "try again" and asks for a new
        // check. In Downloading and Installing it is disabled, and clicks are ignored here.
        if (Current == Mode.NoConnection) CheckRequested?.Invoke();
        else if (Current == Mode.Available) InstallRequested?.Invoke();
    }

    private void Later_Click(object? sender, RoutedEventArgs e)
    {
        // During a download the secondary button reads "Cancelar", so it cancels and leaves the
        // window open.
        if (Current == Mode.Downloading) CancelRequested?.Invoke();
        else Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing by any route, including the secondary button, raises Postponed only from
        // Available and CancelRequested only from Downloading. Every other mode closes without an
        // event.
        switch (Current)
        {
            // Fechar a janela com a atualização à espera é "agora não"; o pacote a
            // meio é cancelado.
            case Mode.Available:
                Postponed?.Invoke();
                break;
            case Mode.Downloading:
                CancelRequested?.Invoke();
                break;
        }
        base.OnClosed(e);
    }

    public void Checking(string current)
    {
        Show(Mode.Checking, "A procurar atualizações…", "IconRefresh");
        Subtitle(current.Length > 0 ? $"Tem a versão {current}." : string.Empty);
        Buttons(primary: null, secondary: "Fechar");
    }

    public void Available(ReleaseEntry entry, string current, bool mandatory,
                          string? failed = null, string? cannotInstall = null,
                          string? failureReason = null)
    {
        Entry = entry;
        _mandatory = mandatory;
        // Any non-null reason blocks installing, even an empty one, which also leaves the subtitle
        // hidden.
        _canInstall = cannotInstall is null;
        Show(Mode.Available, mandatory ? "Atualização obrigatória" : "Há uma versão nova", "IconDownload");

        CurrentText.Text = current;
        NewText.Text = entry.Version;
        VersionsPanel.IsVisible = true;

        // The cannot-install reason takes the subtitle before the mandatory message. An optional
        // update that can be installed gets no subtitle.
        Subtitle(cannotInstall
            ?? (mandatory
                ? "Esta atualização é obrigatória: instala-se sozinha assim que não houver sessões abertas."
                : string.Empty));

        // The warning shows only when the failed version equals this entry. For example, a failed
        // "2.1.0" with a new "2.2.0" stays hidden.
        WarningCard.IsVisible = failed == entry.Version;
        WarningText.Text = $"A instalação da versão {entry.Version} não terminou"
            + (failureReason is null ? "." : $": {failureReason}.") + " Pode tentar de novo.";

        ShowNotes(entry.Notes);
        TrustLine.IsVisible = true;
        NoteText.IsVisible = _canInstall;

        // Mandatory updates get no secondary button, so there is no "Mais tarde" and Esc does not
        // dismiss the window.
        Buttons(InstallLabel, mandatory ? null : "Mais tarde");
        // This must follow Buttons, which enables the primary button unconditionally. Refresh then
        // applies _canInstall and the session count.
        RefreshInstallButton();
    }

    public void Downloading(double fraction)
    {
        // Only the first progress report switches mode and resets the buttons. Later calls just
        // move the bar and text.
        if (Current != Mode.Downloading)
        {
            Current = Mode.Downloading;
            ErrorText.IsVisible = false;
            ProgressPanel.IsVisible = true;
            Buttons("A descarregar…", "Cancelar");
            InstallButton.IsEnabled = false;
        }

        Progress.Value = fraction;
        var total = Entry?.Size ?? 0;
        // Example: a Size of 52,428,800 bytes at fraction 0.5 gives "50 % · 25 de 50 MB". The int
        // cast truncates, so 0.999 shows 99. With no entry or a size of 0, only the plain text
        // shows.
        ProgressText.Text = total > 0
            ? $"A descarregar… {((int)(fraction * 100)).ToString(CultureInfo.InvariantCulture)} % · {Megabytes((long)(total * fraction))} de {Megabytes(total)} MB"
            : "A descarregar…";
    }

    public void Installing()
    {
        // Show is not called, so the versions, notes and trust panels from Available stay visible.
        Current = Mode.Installing;
        ProgressPanel.IsVisible = true;
        Progress.Value = 1;
        ProgressText.Text = "Verificada. A instalar — a CYMENEX Connect fecha-se e volta a abrir sozinha dentro de momentos.";
        Buttons("A instalar…", null);
        InstallButton.IsEnabled = false;
    }

    public void Error(string message)
    {
        // With a known entry, the Available view is rebuilt from the stored version and mandatory
        // flag. The optional arguments default to null, so _canInstall becomes true again and the
        // warning card is hidden. Without an entry, only the error text is added to the current
        // view.
        if (Entry is { } entry)
        {
            Available(entry, CurrentText.Text ?? string.Empty, _mandatory);
            Buttons("Tentar de novo", _mandatory ? null : "Mais tarde");
            RefreshInstallButton();
        }
        // This is set after Available because Show hides ErrorText.
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    public void Done(string version, IReadOnlyList<string> notes)
    {
        Show(Mode.Done, $"Atualizado para a versão {version}", "IconCheck");
        Subtitle("A atualização foi instalada e verificada.");
        ShowNotes(notes);
        Buttons(primary: null, secondary: "Fechar");
    }

    public void UpToDate(string current, string channel)
    {
        Show(Mode.UpToDate, "Está tudo atualizado", "IconCheck");
        Subtitle($"Tem a versão mais recente da CYMENEX Connect ({current}"
            + (channel == "teste" ? ", canal de teste" : string.Empty) + ").");
        Buttons(primary: null, secondary: "Fechar");
    }

    public void NoConnection(string reason)
    {
        Show(Mode.NoConnection, "Não foi possível verificar", "IconWarning");
        Subtitle(reason + " Volte a tentar daqui a pouco.");
        Buttons("Tentar de novo", "Fechar");
    }

    public void Rejected()
    {
        Show(Mode.Rejected, "Atualização ignorada", "IconShield");
        Subtitle("Foi encontrada uma versão que não passou na verificação de segurança "
            + "e não vai ser instalada. Continua com a versão que tem.");
        Buttons(primary: null, secondary: "Fechar");
    }

    public void OpenSessions(int count)
    {
        _openSessions = count;
        RefreshInstallButton();
    }

    private void RefreshInstallButton()
    {
        // Outside Available the button is left as the mode set it, so a session count that arrives
        // during a download cannot re-enable it.
        if (Current != Mode.Available) return;

        InstallButton.IsEnabled = _canInstall;
        // The label swaps only between the two install labels, so "Tentar de novo" from Error
        // survives session changes.
        if (InstallText.Text == InstallLabel || InstallText.Text == CloseSessionsLabel)
            InstallText.Text = _openSessions > 0 ? CloseSessionsLabel : InstallLabel;
        // When installing is blocked, the note is hidden and its text is left unchanged.
        if (_canInstall)
        NoteText.Text = _openSessions > 0
            ? $"Tem {(_openSessions == 1 ? "1 sessão aberta" : $"{_openSessions.ToString(CultureInfo.InvariantCulture)} sessões abertas")}: fecham-se para instalar. A CYMENEX Connect volta a abrir sozinha."
            : _byItself;
    }

    private void ShowNotes(IReadOnlyList<string> notes)
    {
        NewsList.Children.Clear();
        // Blank lines are skipped, and the card stays hidden if none remain.
        foreach (var line in notes.Where(l => !string.IsNullOrWhiteSpace(l)))
            NewsList.Children.Add(Note(line, Resource("IconCheck")));

        NewsCard.IsVisible = NewsList.Children.Count > 0;
    }

    private void Show(Mode mode, string title, string icon)
    {
        // Every full state change starts here, so a panel shows only if the state method turns it
        // back on.
        Current = mode;
        TitleText.Text = title;
        Glyph.Data = Resource(icon);

        VersionsPanel.IsVisible = false;
        WarningCard.IsVisible = false;
        NewsCard.IsVisible = false;
        ProgressPanel.IsVisible = false;
        TrustLine.IsVisible = false;
        NoteText.IsVisible = false;
        ErrorText.IsVisible = false;
    }

    private void Subtitle(string text)
    {
        SubtitleText.Text = text;
        SubtitleText.IsVisible = text.Length > 0;
    }

    private void Buttons(string? primary, string? secondary)
    {
        InstallButton.IsVisible = primary is not null;
        InstallButton.IsEnabled = primary is not null;
        InstallText.Text = primary ?? string.Empty;
        // This reads Current, so the mode must be set before Buttons is called. Downloading sets
        // it first, which hides the icon.
        InstallIcon.IsVisible = Current == Mode.Available;

        // O secundário responde ao Esc: Mais tarde é a resposta segura a uma
        // atualização que ninguém pediu.
        LaterButton.IsVisible = secondary is not null;
        LaterButton.Content = secondary;
        // Only an existing secondary button answers Esc.
        LaterButton.IsCancel = secondary is not null;
    }

    /// <summary>
    /// Looks up a geometry in the application resources for the current theme. It yields null if
    /// the key is missing or not a geometry, which leaves the path empty.
    /// </summary>
    private Geometry? Resource(string key) =>
        Application.Current?.Resources.TryGetResource(key, ActualThemeVariant, out var v) == true
        && v is Geometry geometry ? geometry : null;

    /// <summary>
    /// Builds one row: an auto-sized icon column beside text that wraps in the remaining width.
    /// </summary>
    internal static Grid Note(string text, Geometry? tick)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = tick, Width = 12, Height = 12,
            Margin = new Thickness(0, 3, 10, 0), VerticalAlignment = VerticalAlignment.Top
        };
        icon.Classes.Add("icon");
        icon.Classes.Add("accent");

        var line = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(line, 1);

        row.Children.Add(icon);
        row.Children.Add(line);
        return row;
    }

    /// <summary>
    /// Binary megabytes rounded to a whole number. For example, 1,300,000 bytes is about 1.24 and
    /// becomes "1".
    /// </summary>
    private static string Megabytes(long bytes) =>
        (bytes / 1024d / 1024d).ToString("0", CultureInfo.InvariantCulture);
}
