/*
 * Builds, in code, the controls for two kinds of list rows in the SFTP panel: a file row and a
 * label/value info row. Each builder returns a fresh control tree whose text and classes come from
 * bindings by property name, so a row shows data only once its DataContext carries those
 * properties. The file row's name and size widths are bound to FileColumns values read on the
 * cells, so those widths come from FileColumns rather than from each row's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace RenveNex.Desktop.Connections.Sftp;

public partial class SftpPanel : UserControl, IDisposable
{
    /// <summary>
    /// Row of the file list: icon and name (with a tooltip), size and modification date.
    /// </summary>
    static Control BuildFileRow()
    {
        // A transparent background, unlike none, makes the empty parts of the row respond to
        // pointer input; the two Auto columns take the widths of the name cell and the size text.
        var row = new Grid
        {
            Margin = new Thickness(6, 1, 0, 1),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Background = Brushes.Transparent,
        };

        var nameCell = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(nameCell, 0);
        // The width tracks whatever FileColumns.NameWidthProperty holds on this cell; inside it
        // the icon keeps its fixed 14 pixels plus margin, and the name fills the rest, trimming
        // with an ellipsis.
        nameCell.Bind(Layoutable.WidthProperty, nameCell.GetObservable(FileColumns.NameWidthProperty));
        row.Children.Add(nameCell);

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 7, 0),
        };
        Grid.SetColumn(icon, 0);
        icon.Classes.Add("icon");
        icon.Classes.Add("rowicon");
        // The "folder" class is set only while the item's IsDirectory is true, so styles can tell
        // folders from files.
        icon.BindClass("folder", new Binding("IsDirectory"), null!);
        nameCell.Children.Add(icon);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var tip = new StackPanel();
        var tipTitle = new TextBlock();
        tipTitle.Classes.Add("tiptitle");
        tipTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
        tip.Children.Add(tipTitle);
        var tipText = new TextBlock();
        tipText.Classes.Add("tiptext");
        tipText.Bind(TextBlock.TextProperty, new Binding("Details"));
        tip.Children.Add(tipText);
        var tipKeys = new TextBlock();
        tipKeys.Classes.Add("tipkeys");
        tipKeys.Bind(TextBlock.TextProperty, new Binding("KeyHints"));
        tip.Children.Add(tipKeys);
        // The tooltip hangs on the name alone and repeats the full name, which may be trimmed in
        // the row.
        ToolTip.SetTip(name, tip);
        nameCell.Children.Add(name);

        var size = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 here is the outer row's, not the name cell's.
        Grid.SetColumn(size, 1);
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        size.Bind(Layoutable.WidthProperty, size.GetObservable(FileColumns.SizeWidthProperty));
        size.Classes.Add("muted");
        row.Children.Add(size);

        var modified = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(modified, 2);
        modified.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
        modified.Classes.Add("muted");
        row.Children.Add(modified);

        return row;
    }

    /// <summary>
    /// Two-column line of muted text: a label that trims and a value on the right.
    /// </summary>
    static Control BuildInfoRow()
    {
        // With "*,Auto" the value keeps its full width and the label takes what is left, trimming
        // first when space runs out.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var label = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        row.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Status"));
        value.Classes.Add("muted");
        row.Children.Add(value);

        return row;
    }
}
