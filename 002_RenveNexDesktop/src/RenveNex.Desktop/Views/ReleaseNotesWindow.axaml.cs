/*
 * Shows a window listing published versions and the notes for each. When the window opens, it asks
 * the update coordinator for the release history and puts a status message in the subtitle. It
 * then builds one card per release, with badges, a date and note lines, and the installed
 * version's card gets an accent border. One button starts an update check and the other closes the
 * window.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Layout;
using RenveNex.Core.Updates;
using RenveNex.Desktop.Updates;

namespace RenveNex.Desktop.Views;

/// <summary>
/// "Novidades" – lista de versões com as notas de cada uma.
/// </summary>
public partial class ReleaseNotesWindow : Window
{
    /// <summary>
    /// Null means this copy has no update source: LoadAsync only shows a message and Check_Click
    /// does nothing.
    /// </summary>
    private readonly UpdateCoordinator? _updates;

    public ReleaseNotesWindow() : this(null)
    {
    }

    public ReleaseNotesWindow(UpdateCoordinator? updates)
    {
        _updates = updates;
        InitializeComponent();
        // Loading waits for Opened so the controls set up by InitializeComponent exist before they
        // are filled.
        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_updates == null)
        {
            SubtitleText.Text = "Esta cópia não recebe atualizações automáticas.";
            return;
        }

        SubtitleText.Text = "A obter as novidades…";
        var history = await _updates.HistoryAsync();
        // A null history counts as a failed fetch, and any cards already listed are left
        // untouched.
        if (history == null)
        {
            SubtitleText.Text = "Não foi possível obter as novidades. Volte a tentar daqui a pouco.";
            return;
        }

        // For example, CurrentVersion 1.2.0 on channel "teste" gives "Tem a versão 1.2.0 (canal de
        // teste)."
        SubtitleText.Text = "Tem a versão " + _updates.CurrentVersion
            + (_updates.Channel == "teste" ? " (canal de teste)." : ".");

        // The list is cleared first so that a repeated load does not duplicate cards.
        ReleasesList.Children.Clear();
        if (history.Releases.Count == 0)
        {
            ReleasesList.Children.Add(new TextBlock { Text = "Ainda não há versões publicadas neste canal.", Classes = { "muted" } });
            return;
        }

        foreach (var release in history.Releases)
        {
            // A release is marked installed only when its Version equals CurrentVersion.
            ReleasesList.Children.Add(Card(release, release.Version == _updates.CurrentVersion));
        }
    }

    private Border Card(HistoryRelease release, bool installed)
    {
        // With LastChildFill off, the date docked Right stays at the far edge and the title and
        // badges keep their natural width on the left.
        var header = new DockPanel { LastChildFill = false };
        header.Children.Add(new TextBlock
        {
            Text = "Versão " + release.Version,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });
        if (release.Mandatory)
        {
            header.Children.Add(Badge("obrigatória", "Warning"));
        }

        if (installed)
        {
            header.Children.Add(Badge("instalada", "Success"));
        }

        var date = new TextBlock
        {
            Text = release.Published.ToLocalTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "muted" }
        };
        DockPanel.SetDock(date, Dock.Right);
        header.Children.Add(date);

        var notes = new StackPanel { Spacing = 8 };
        notes.Children.Add(header);
        object? check = null;
        // The check icon is resolved for the current theme variant, and if it is missing or not a
        // Geometry, null is passed on to Note.
        var checkIcon = Application.Current?.Resources.TryGetResource("IconCheck", ActualThemeVariant, out check) == true
            ? check as Geometry
            : null;
        // Empty or whitespace-only note lines are skipped.
        foreach (var line in release.Notes.Where(n => !string.IsNullOrWhiteSpace(n)))
        {
            notes.Children.Add(UpdateWindow.Note(line, checkIcon));
        }

        var card = new Border { Child = notes, Padding = new Thickness(14, 12), Classes = { "card" } };
        if (installed)
        {
            // Binding to the resource lets the highlight follow theme changes.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Accent"));
        }

        return card;
    }

    private static Border Badge(string text, string colour)
    {
        var chip = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold };
        // The colour argument is a resource key such as "Warning", and the text and border both
        // bind to it.
        chip.Bind(TextBlock.ForegroundProperty, chip.GetResourceObservable(colour));
        var border = new Border { Child = chip, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1),
            BorderThickness = new Thickness(1), Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(colour));
        return border;
    }

    private void Check_Click(object? sender, RoutedEventArgs e) => _updates?.CheckNow();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
