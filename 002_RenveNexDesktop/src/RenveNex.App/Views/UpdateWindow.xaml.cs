/*
 * Drives a single update dialog through the states in Mode. Most public state methods start from
 * Show, which records the state and collapses every optional panel, so each one only turns on what
 * it needs. Downloading and Installing instead patch the current view, so they expect Available to
 * have built it. The window does no update work itself: button clicks and closing raise events
 * whose meaning depends on Current. Entry, the mandatory flag, the install permission and the
 * open-session count persist across states and feed RefreshInstallButton.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RenveNex.Core.Updates;

namespace RenveNex.App.Views
{
    /// <summary>Janela da atualização: verificar, decidir, descarregar e instalar.</summary>
    public partial class UpdateWindow : ChromeWindow
    {
        /// <summary>
        /// The current value decides what Install_Click, Later_Click and OnClosed do, and
        /// RefreshInstallButton acts only in Available.
        /// </summary>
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

        /// <summary>
        /// Set by OpenSessions; it only changes the button and note text while Available is shown.
        /// </summary>
        private int _openSessions;
        /// <summary>
        /// False when Available was given a cannotInstall reason, which keeps the install button
        /// disabled through RefreshInstallButton.
        /// </summary>
        private bool _canInstall = true;
        /// <summary>
        /// Kept so Error can rebuild Available with the same title and, when mandatory, without the
        /// postpone button.
        /// </summary>
        private bool _mandatory;

        /// <summary>
        /// service == false picks the note that adds the Windows authorization sentence; null and
        /// true give the shorter one. The window then opens in Checking with an empty version,
        /// which leaves the subtitle collapsed.
        /// </summary>
        public UpdateWindow(bool? service)
        {
            InitializeComponent();
            NoteText.Text = service == false ? "A CYMENEX Connect fecha-se, instala a versão nova e volta a abrir sozinha. O Windows pede autorização para instalar."
                                             : "A CYMENEX Connect fecha-se, instala a versão nova e volta a abrir sozinha.";
            Checking(string.Empty);
        }

        public ReleaseEntry? Entry { get; private set; }
        public Mode Current { get; private set; }

        public event System.Action? InstallRequested;
        public event System.Action? CheckRequested;
        public event System.Action? Postponed;
        public event System.Action? CancelRequested;

        /// <summary>
        /// Each access looks the geometry up in resources again; FindResource throws if the key is
        /// missing.
        /// </summary>
        private Geometry IconRefresh => (Geometry)FindResource("IconRefresh");
        private Geometry IconDownload => (Geometry)FindResource("IconDownload");
        private Geometry IconCheck => (Geometry)FindResource("IconCheck");
        private Geometry IconWarning => (Geometry)FindResource("IconWarning");
        private Geometry IconShield => (Geometry)FindResource("IconShield");

        public void Checking(string current)
        {
            Show(Mode.Checking, "A procurar atualizações…", IconRefresh);
            Subtitle(current.Length > 0 ? $"Tem a versão {current}." : string.Empty);
            Buttons(null, "Fechar");
        }

        /// <summary>
        /// cannotInstall, when given, replaces the subtitle and disables installing. The warning
        /// card shows only when failed equals entry.Version: failed "2.1.0" with entry "2.1.0"
        /// shows it, with entry "2.2.0" it stays hidden. Buttons runs before RefreshInstallButton
        /// because Buttons enables the install button and RefreshInstallButton then narrows that to
        /// _canInstall.
        /// </summary>
        public void Available(ReleaseEntry entry, string current, bool mandatory, string? failed = null, string? cannotInstall = null, string? failureReason = null)
        {
            Entry = entry;
            _mandatory = mandatory;
            _canInstall = cannotInstall is null;
            Show(Mode.Available, mandatory ? "Atualização obrigatória" : "Há uma versão nova", IconDownload);
            CurrentText.Text = current;
            NewText.Text = entry.Version;
            VersionsPanel.Visibility = Visibility.Visible;
            Subtitle(cannotInstall ?? (mandatory
                ? "Esta atualização é obrigatória: instala-se sozinha assim que não houver sessões abertas."
                : string.Empty));
            WarningCard.Visibility = failed == entry.Version ? Visibility.Visible : Visibility.Collapsed;
            // The text is always filled in; only the visibility set above decides whether it
            // appears.
            WarningText.Text = $"A instalação da versão {entry.Version} não terminou{(failureReason is null ? "." : ": " + failureReason + ".")} Pode tentar de novo.";
            ShowNotes(entry.Notes);
            TrustLine.Visibility = Visibility.Visible;
            NoteText.Visibility = _canInstall ? Visibility.Visible : Visibility.Collapsed;
            Buttons("Instalar e reiniciar", mandatory ? null : "Mais tarde");
            RefreshInstallButton();
        }

        /// <summary>
        /// Meant to be called repeatedly with a fraction from 0 to 1. The layout switch runs only
        /// on the first call, when Current changes; later calls just move the bar and text. Show is
        /// not called, so the versions, notes and trust line from Available stay visible.
        /// </summary>
        public void Downloading(double fraction)
        {
            if (Current != Mode.Downloading)
            {
                Current = Mode.Downloading;
                ErrorText.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Visible;
                Buttons("A descarregar…", "Cancelar");
                InstallButton.IsEnabled = false;
            }
            Progress.Value = fraction;
            // With size 52428800 bytes and fraction 0.5 the text reads "50 % · 25 de 50 MB". With
            // no Entry or a size of 0, only the plain label is shown.
            var size = Entry?.Size ?? 0;
            ProgressText.Text = size > 0
                ? $"A descarregar… {((int)(fraction * 100)).ToString(CultureInfo.InvariantCulture)} % · {Megabytes((long)(size * fraction))} de {Megabytes(size)} MB"
                : "A descarregar…";
        }

        /// <summary>
        /// Reuses the progress panel with a full bar. Only a disabled primary button remains, so
        /// there is no way to cancel or close from the buttons.
        /// </summary>
        public void Installing()
        {
            Current = Mode.Installing;
            ProgressPanel.Visibility = Visibility.Visible;
            Progress.Value = 1;
            ProgressText.Text = "Verificada. A instalar — a CYMENEX Connect fecha-se e volta a abrir sozinha dentro de momentos.";
            Buttons("A instalar…", null);
            InstallButton.IsEnabled = false;
        }

        /// <summary>
        /// With an Entry, this rebuilds Available, which clears ErrorText through Show, and
        /// relabels the primary button. The message is set afterwards so it stays visible. Without
        /// an Entry, the message appears over whatever state is current.
        /// </summary>
        public void Error(string message)
        {
            if (Entry is { } entry)
            {
                Available(entry, CurrentText.Text ?? string.Empty, _mandatory);
                Buttons("Tentar de novo", _mandatory ? null : "Mais tarde");
                RefreshInstallButton();
            }
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        public void Done(string version, IReadOnlyList<string> notes)
        {
            Show(Mode.Done, $"Atualizado para a versão {version}", IconCheck);
            Subtitle("A atualização foi instalada e verificada.");
            ShowNotes(notes);
            Buttons(null, "Fechar");
        }

        public void UpToDate(string current, string channel)
        {
            Show(Mode.UpToDate, "Está tudo atualizado", IconCheck);
            // Only a channel equal to "teste" adds the test-channel suffix.
            Subtitle($"Tem a versão mais recente da CYMENEX Connect ({current}{(channel == "teste" ? ", canal de teste" : string.Empty)}).");
            Buttons(null, "Fechar");
        }

        public void NoConnection(string reason)
        {
            Show(Mode.NoConnection, "Não foi possível verificar", IconWarning);
            Subtitle(reason + " Volte a tentar daqui a pouco.");
            Buttons("Tentar de novo", "Fechar");
        }

        public void Rejected()
        {
            Show(Mode.Rejected, "Atualização ignorada", IconShield);
            Subtitle("Foi encontrada uma versão que não passou na verificação de segurança e não vai ser instalada. Continua com a versão que tem.");
            Buttons(null, "Fechar");
        }

        /// <summary>
        /// Can be called in any state. The count is kept and applied when Available next runs.
        /// </summary>
        public void OpenSessions(int count)
        {
            _openSessions = count;
            RefreshInstallButton();
        }

        /// <summary>
        /// The label is swapped only between the two install texts, so a "Tentar de novo" label set
        /// by Error is left alone. NoteText is rewritten only when installing is allowed; otherwise
        /// Available keeps it collapsed.
        /// </summary>
        private void RefreshInstallButton()
        {
            if (Current != Mode.Available) return;
            InstallButton.IsEnabled = _canInstall;
            if (InstallText.Text == "Instalar e reiniciar" || InstallText.Text == "Fechar as sessões e instalar")
                InstallText.Text = _openSessions > 0 ? "Fechar as sessões e instalar" : "Instalar e reiniciar";
            if (_canInstall && _openSessions > 0)
                NoteText.Text = (_openSessions == 1 ? "Tem 1 sessão aberta" : $"Tem {_openSessions.ToString(CultureInfo.InvariantCulture)} sessões abertas")
                    + ": fecham-se para instalar. A CYMENEX Connect volta a abrir sozinha.";
            else if (_canInstall)
                NoteText.Text = "A CYMENEX Connect fecha-se, instala a versão nova e volta a abrir sozinha.";
        }

        /// <summary>
        /// Blank and whitespace-only lines are skipped. The card is hidden when no lines remain.
        /// </summary>
        private void ShowNotes(IReadOnlyList<string> notes)
        {
            NewsList.Children.Clear();
            foreach (var line in notes.Where(l => !string.IsNullOrWhiteSpace(l)))
                NewsList.Children.Add(Note(line));
            NewsCard.Visibility = NewsList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Show(Mode mode, string title, Geometry icon)
        {
            Current = mode;
            TitleText.Text = title;
            Glyph.Data = icon;
            VersionsPanel.Visibility = Visibility.Collapsed;
            WarningCard.Visibility = Visibility.Collapsed;
            NewsCard.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            TrustLine.Visibility = Visibility.Collapsed;
            NoteText.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void Subtitle(string text)
        {
            SubtitleText.Text = text;
            SubtitleText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A null primary hides and disables the install button. A null secondary hides the second
        /// button and clears IsCancel, so Escape no longer presses it. The install icon follows
        /// Current, so callers set the mode before calling this.
        /// </summary>
        private void Buttons(string? primary, string? secondary)
        {
            InstallButton.Visibility = primary is null ? Visibility.Collapsed : Visibility.Visible;
            InstallButton.IsEnabled = primary is not null;
            InstallText.Text = primary ?? string.Empty;
            InstallIcon.Visibility = Current == Mode.Available ? Visibility.Visible : Visibility.Collapsed;
            LaterButton.Visibility = secondary is null ? Visibility.Collapsed : Visibility.Visible;
            LaterButton.Content = secondary;
            LaterButton.IsCancel = secondary is not null;
        }

        /// <summary>
        /// Builds one notes row: a check mark in an auto-width column and wrapping text in the star
        /// column. SetResourceReference makes the style and brushes follow later resource changes.
        /// </summary>
        private Grid Note(string text)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = new Path
            {
                Data = IconCheck,
                Width = 12,
                Height = 12,
                Margin = new Thickness(0, 3, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            mark.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
            mark.SetResourceReference(Shape.StrokeProperty, "Accent");
            var body = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            body.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            Grid.SetColumn(body, 1);
            grid.Children.Add(mark);
            grid.Children.Add(body);
            return grid;
        }

        /// <summary>
        /// Converts bytes to mebibytes rounded to a whole number, for example 3145728 gives "3".
        /// </summary>
        private static string Megabytes(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Acts only in NoConnection, where it requests a new check, and in Available, where it
        /// requests the install. The retry after Error also lands here, because Error rebuilds
        /// Available. In every other state a click does nothing.
        /// </summary>
        private void Install_Click(object sender, RoutedEventArgs e)
        {
            if (Current == Mode.NoConnection) CheckRequested?.Invoke();
            else if (Current == Mode.Available) InstallRequested?.Invoke();
        }

        /// <summary>
        /// During a download this button cancels and leaves the window open. Otherwise it closes
        /// the window, which runs OnClosed.
        /// </summary>
        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (Current == Mode.Downloading) CancelRequested?.Invoke();
            else Close();
        }

        /// <summary>
        /// Closing while an update is offered counts as postponing it, including closing through
        /// the second button. Closing during a download raises a cancel.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            switch (Current)
            {
                case Mode.Available: Postponed?.Invoke(); break;
                case Mode.Downloading: CancelRequested?.Invoke(); break;
            }
            base.OnClosed(e);
        }
    }
}
