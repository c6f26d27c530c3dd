/*
 * A modal dialog shows a title, message and icon with confirm and cancel buttons, and resolves its
 * ShowDialog task to true on confirm or false on cancel. The static helpers build it in three
 * ways: a danger-styled delete prompt, a neutral accent-styled question, or an information notice
 * with a single close button.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RenveNex.Desktop.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
        : this("CYMENEX Connect", "", "Confirmar", "IconTrash", true)
    {
    }

    public ConfirmWindow(string title, string message, string confirmLabel, string iconKey, bool danger)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmLabel;
        // The icon is looked up by key for the current theme variant; if it is missing or is not a
        // Geometry, Glyph keeps its existing Data.
        if (Application.Current?.Resources.TryGetResource(iconKey, ActualThemeVariant, out var geometry) == true
            && geometry is Geometry glyph)
            Glyph.Data = glyph;
        if (!danger)
        {
            // Clears any locally set stroke so that the accent class can style the glyph.
            Glyph.ClearValue(Shape.StrokeProperty);
            Glyph.Classes.Add("accent");
            ConfirmButton.Classes.Remove("danger");
        }
    }

    public static Task<bool> AskDeleteAsync(Window owner, string title, string message, string confirmLabel = "Eliminar")
        => new ConfirmWindow(title, message, confirmLabel, "IconTrash", true).ShowDialog<bool>(owner);

    public static Task<bool> AskAsync(Window owner, string title, string message, string confirmLabel,
        string iconKey = "IconLock")
        => new ConfirmWindow(title, message, confirmLabel, iconKey, false).ShowDialog<bool>(owner);

    public static Task InformAsync(Window owner, string title, string message, string iconKey = "IconInfo")
    {
        var window = new ConfirmWindow(title, message, "Fechar", iconKey, false);
        window.CancelButton.IsVisible = false;
        // With cancel hidden, Escape triggers the close button, which closes with true; callers
        // only await completion.
        window.ConfirmButton.IsCancel = true;
        return window.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Close(result) ends the dialog and completes the awaiting ShowDialog task with this value.
    /// </summary>
    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(true);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
