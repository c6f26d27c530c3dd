/*
 * Fills a window with the published release history. When the window loads, it asks the update
 * coordinator for the history, writes a status line into the subtitle and adds one card per
 * release to the list. Each card shows the version, badges for mandatory and installed releases, a
 * date and the non-blank notes as ticked rows, all built in code. Colours come from dynamic
 * resource references, so they follow resource changes. Without a coordinator the check button is
 * hidden and only an explanatory subtitle is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenveNex.App.Updates;
using RenveNex.Core.Updates;

namespace RenveNex.App.Views;

/// <summary>Shows the published release history and lets the user trigger an update check.</summary>
public partial class ReleaseNotesWindow : ChromeWindow
{
    /// <summary>
    /// Fixed Portuguese culture, so month names in release dates stay in Portuguese whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>
    /// Null means this copy has no update source, which hides the check button and stops LoadAsync
    /// at its first message.
    /// </summary>
    private readonly UpdateCoordinator? _updates;

    public ReleaseNotesWindow(UpdateCoordinator? updates)
    {
        InitializeComponent();
        _updates = updates;
        CheckButton.Visibility = updates is null ? Visibility.Collapsed : Visibility.Visible;
        Loaded += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        if (_updates is null)
        {
            SubtitleText.Text = "Esta cópia não recebe atualizações automáticas.";
            return;
        }
        SubtitleText.Text = "A obter as novidades…";
        // ConfigureAwait(true) resumes on the UI thread, which the subtitle and list updates after
        // this await need.
        var history = await _updates.HistoryAsync().ConfigureAwait(true);
        // A null result counts as a failed fetch; an empty release list is a separate case handled
        // below.
        if (history is null)
        {
            SubtitleText.Text = "Não foi possível obter as novidades. Volte a tentar daqui a pouco.";
            return;
        }
        SubtitleText.Text = "Tem a versão " + _updates.CurrentVersion
            + (_updates.Channel == "teste" ? " (canal de teste)." : ".");

        // Clearing first means a repeated Loaded event rebuilds the list instead of appending a
        // second copy.
        ReleasesList.Children.Clear();
        if (history.Releases.Count == 0)
        {
            ReleasesList.Children.Add(Muted("Ainda não há versões publicadas neste canal."));
            return;
        }
        foreach (var release in history.Releases)
            ReleasesList.Children.Add(Card(release, release.Version == _updates.CurrentVersion));
    }

    private Border Card(HistoryRelease release, bool installed)
    {
        // With LastChildFill off, the right-docked date is not stretched over the leftover space.
        var header = new DockPanel { LastChildFill = false };
        var version = new TextBlock
        {
            Text = "Versão " + release.Version,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        };
        version.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        header.Children.Add(version);

        if (release.Mandatory)
            header.Children.Add(Badge("obrigatória", "Warning"));
        if (installed)
            header.Children.Add(Badge("instalada", "Success"));

        var date = Muted(release.Published.ToLocalTime().ToString("d 'de' MMMM 'de' yyyy", Pt));
        // The date is added last and docked right, so it sits at the far edge while the version
        // and badges stay left.
        DockPanel.SetDock(date, Dock.Right);
        header.Children.Add(date);

        var stack = new StackPanel();
        stack.Children.Add(header);
        foreach (var note in release.Notes.Where(n => !string.IsNullOrWhiteSpace(n)))
            stack.Children.Add(Note(note));

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 8),
            Margin = new Thickness(0, 0, 0, 10),
            Child = stack,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        // The installed release stands out with an accent border; the others get the plain border
        // brush.
        card.SetResourceReference(Border.BorderBrushProperty, installed ? "Accent" : "Border");
        return card;
    }

    private static Border Badge(string text, string colour)
    {
        var label = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold };
        label.SetResourceReference(TextBlock.ForegroundProperty, colour);
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(8, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        // The same resource key colours both the badge text and its border.
        badge.SetResourceReference(Border.BorderBrushProperty, colour);
        return badge;
    }

    private Grid Note(string text)
    {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tick = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconCheck"),
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 3, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        tick.SetResourceReference(StyleProperty, "Icon");
        tick.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");

        var body = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        // The body sits in the star column, so it wraps within the width left after the auto-sized
        // tick.
        Grid.SetColumn(body, 1);

        row.Children.Add(tick);
        row.Children.Add(body);
        return row;
    }

    private static TextBlock Muted(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return t;
    }

    /// <summary>
    /// Does nothing without a coordinator; the button is hidden in that case anyway.
    /// </summary>
    private void Check_Click(object sender, RoutedEventArgs e) { _updates?.CheckNow(); }
    private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
}
