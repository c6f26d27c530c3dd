using Avalonia.Controls;

namespace RenveNex.Desktop.Views;

public partial class ConnectionEditor : Window
{
}
