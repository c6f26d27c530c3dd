using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RenveNex.Desktop.Views;

/// <summary>Minimal modal for a single line of input (e.g. the new folder's name).</summary>
public partial class PromptWindow : Window
{
    public PromptWindow() : this("", "") { }

    public PromptWindow(string title, string label)
    {
        InitializeComponent();
        TitleText.Text = title;
        PromptLabel.Content = label;
        Opened += (_, _) => InputBox.Focus();
        // Window activation moves the focus away and back, which clears a selection: select again.
        InputBox.GotFocus += (_, _) => InputBox.SelectAll();
        KeyDown += (_, e) => { if (e.Key == Key.Enter) Ok_Click(this, new RoutedEventArgs()); };
    }

    public string Value => InputBox.Text ?? "";

    /// <summary>Modal dialog pre-filled with <paramref name="initial"/> (selected, ready to overwrite).
    /// Null when cancelled.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string label, string? initial = null)
    {
        var dialog = new PromptWindow(title, label);
        if (!string.IsNullOrEmpty(initial))
        {
            dialog.InputBox.Text = initial;
            dialog.InputBox.SelectAll();
        }
        return await dialog.ShowDialog<bool>(owner) ? dialog.Value : null;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) { Close(true); }
    private void Cancel_Click(object? sender, RoutedEventArgs e) { Close(false); }
}
