using System.Windows;
using System.Windows.Input;

namespace RenveNex.App.Views;

/// <summary>Minimal modal for a single line of input (e.g. the new folder's name).</summary>
public partial class PromptWindow : ChromeWindow
{
    public PromptWindow(string title, string label)
    {
        InitializeComponent();
        TitleText.Text = title;
        PromptLabel.Content = label;
        Loaded += (_, _) => InputBox.Focus();
        KeyDown += (_, e) => { if (e.Key == Key.Enter) Ok_Click(this, new RoutedEventArgs()); };
    }

    public string Value => InputBox.Text;

    /// <summary>Modal dialog pre-filled with <paramref name="initial"/> (selected, ready to overwrite).
    /// Null when cancelled.</summary>
    public static string? Ask(Window owner, string title, string label, string? initial = null)
    {
        var dialog = new PromptWindow(title, label) { Owner = owner };
        if (!string.IsNullOrEmpty(initial))
        {
            dialog.InputBox.Text = initial;
            dialog.InputBox.SelectAll();
        }
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
