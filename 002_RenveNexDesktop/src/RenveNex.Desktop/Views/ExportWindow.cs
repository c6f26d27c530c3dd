/*
 * A window that asks for a password and its confirmation, shows a strength score while typing,
 * asks where to save, and writes the vault document to that path on a background task.
 * Export_Click starts ExportAsync and keeps its task in Pending. SetBusy disables the inputs, and
 * the busy flag both blocks a second export and cancels closing while the write runs. On success
 * the window records the path and connection count and closes with true, while Cancel closes with
 * false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenveNex.Core.Import;
using RenveNex.Core.Model;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Views;

// Exportar o que está no cofre para um ficheiro CYMENEX Connect cifrado com uma palavra-passe.
public partial class ExportWindow : Window
{
    /// <summary>
    /// Read by Describe for the subtitle and handed to the writer on export.
    /// </summary>
    private readonly VaultDocument _document;
    /// <summary>
    /// Changed only through SetBusy; checked by Export_Click and Window_Closing.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Falls back to a new, empty document.
    /// </summary>
    public ExportWindow() : this(new VaultDocument()) { }
    public ExportWindow(VaultSession session) : this(session.Document) { }

    public ExportWindow(VaultDocument document)
    {
        InitializeComponent();
        _document = document;
        SubtitleText.Text = Describe(document);
        // The save step is a replaceable delegate; ExportAsync calls it only after both password
        // checks pass.
        ChooseFile = AskWhereToSaveAsync;
        Opened += Window_Opened;
        Closing += Window_Closing;
    }

    /// <summary>
    /// Set only after a successful write, so callers read these once the window has closed with
    /// true.
    /// </summary>
    public string? ExportedTo { get; private set; }
    public int Exported { get; private set; }

    /// <summary>
    /// Task of the last export the button started, so callers can await its end.
    /// </summary>
    internal Task? Pending { get; private set; }
    internal Func<Task<string?>>? ChooseFile { get; set; }

    internal static FilePickerFileType ExportFileType { get; } = new("Exportação CYMENEX Connect (*.xml)")
    {
        Patterns = ["*.xml"],
        AppleUniformTypeIdentifiers = ["public.xml"],
        MimeTypes = ["application/xml", "text/xml"],
    };

    /// <summary>
    /// Example: 3 connections, 1 group and 0 snippets give "3 ligações em 1 pasta, …"; the group
    /// and snippet parts drop out at zero, but the connection count is always shown.
    /// </summary>
    private static string Describe(VaultDocument document)
    {
        int c = document.Connections.Count, g = document.Groups.Count, s = document.Snippets.Count;
        string text = c == 1 ? "1 ligação" : $"{c} ligações";
        text += g switch { 0 => "", 1 => " em 1 pasta", _ => $" em {g} pastas" };
        text += s switch { 0 => "", 1 => " e 1 snippet", _ => $" e {s} snippets" };
        return text + ", para abrir noutro computador com Importar, CYMENEX Connect.";
    }

    private void Password_Changed(object? sender, TextChangedEventArgs e)
    {
        // A null Text counts as empty, so the meter and the length test still work.
        string password = PasswordBox.Text ?? "";
        var strength = PasswordStrengthMeter.Evaluate(password);
        StrengthBar.Value = strength.Score;
        StrengthWord.Text = password.Length == 0 ? "" : strength.Label;
        // Any edit hides an earlier error.
        ErrorText.IsVisible = false;
    }

    private void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored while busy, so two writes never overlap.
        if (!_busy)
            Pending = ExportAsync();
    }

    private async Task ExportAsync()
    {
        // O que entrou no ecrã, entregue ao momento: trocar a palavra-passe durante a cifragem
        // não pode mudar o que se escreve.
        var password = PasswordBox.Text ?? "";

        // Scores below 2 are rejected before the confirmation is compared.
        if (PasswordStrengthMeter.Evaluate(password).Score < 2)
        {
            ShowError("Escolha uma palavra-passe mais longa (pelo menos 12 caracteres com tipos variados).");
            PasswordBox.Focus();
            return;
        }
        if (password != (ConfirmBox.Text ?? ""))
        {
            ShowError("As duas palavras-passe não coincidem.");
            ConfirmBox.Focus();
            return;
        }

        // A null path means nothing was chosen, so the export stops with no change.
        var file = await ChooseFile!.Invoke();
        if (file is null)
            return;

        // Locals fix what the background lambda captures.
        var document = _document;
        // The version is cut to three parts, e.g. "1.4.2"; with no version the name ends in a bare
        // space.
        var product = "CYMENEX Connect " + (typeof(ExportWindow).Assembly.GetName().Version?.ToString(3) ?? "");
        SetBusy(true);
        StatusText.Text = "A cifrar…";
        try
        {
            // The write runs on the thread pool so the window keeps responding.
            await System.Threading.Tasks.Task.Run(() => PrilaFenExport.WriteFile(
                document, password, file, product: product));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; the busy state is cleared so the user
            // can retry.
            StatusText.Text = "";
            SetBusy(false);
            ShowError("Não consegui gravar o ficheiro: " + ex.Message);
            return;
        }

        SetBusy(false);
        ExportedTo = file;
        Exported = document.Connections.Count;
        // Busy was cleared first, so Window_Closing lets this close through.
        Close(true);
    }

    private async Task<string?> AskWhereToSaveAsync()
    {
        // No save support gives null, which ExportAsync treats like a cancel.
        if (!StorageProvider.CanSave)
            return null;

        var options = new FilePickerSaveOptions
        {
            Title = "Exportar as ligações da CYMENEX Connect",
            SuggestedFileName = $"CYMENEX Connect exportação {DateTime.Now:yyyy-MM-dd}.xml",
            SuggestedStartLocation = await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents),
            DefaultExtension = "xml",
            ShowOverwritePrompt = true,
        };
        options.FileTypeChoices = [ExportFileType];
        var file = await StorageProvider.SaveFilePickerAsync(options);
        if (file is null)
            return null;

        // The writer takes a path string, so a pick with no local path shows an error and yields
        // null.
        string? path = file.TryGetLocalPath();
        if (path is null)
            ShowError("Não consegui gravar o ficheiro: " + file.Name);
        return path;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ExportButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        ConfirmBox.IsEnabled = !busy;
        Cursor = busy ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void Window_Opened(object? sender, EventArgs e) => PasswordBox.Focus();

    /// <summary>
    /// The |= keeps a cancel set by another handler and adds one while busy.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e) => e.Cancel |= _busy;

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
