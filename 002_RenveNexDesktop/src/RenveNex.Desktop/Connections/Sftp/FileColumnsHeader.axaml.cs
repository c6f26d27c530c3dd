/*
 * Renders the header row of a file list, sorting when a column label is clicked with the left
 * button and resizing the Name and Size columns when their grips are dragged. Each column has two
 * widths: the preferred width, which is saved to settings, and the shown width, which is fitted so
 * the Modified column keeps at least ModifiedMin. Shown widths go to the header grid and, once
 * Attach has run, to the list through the FileColumns setters. Settings are written only when a
 * drag completes.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Connections.Sftp;

/// Visible file-list header: click to sort, drag the edge grips to resize.
public partial class FileColumnsHeader : UserControl
{
    private const double NameMin = 80;
    private const double SizeMin = 44;
    private const double ModifiedMin = 110;

    private Control? _list;
    private AppSettings? _settings;
    /// <summary>
    /// Preferred widths, restored from settings in Attach; the shown widths below may be narrower
    /// when the row is too small.
    /// </summary>
    private double _nameWidth = FileColumns.DefaultNameWidth;
    private double _sizeWidth = FileColumns.DefaultSizeWidth;
    // Widths actually applied, mirroring the grid once the Modified column's floor shows.
    private double _shownName = FileColumns.DefaultNameWidth;
    private double _shownSize = FileColumns.DefaultSizeWidth;

    public FileListOrder Order { get; private set; } = FileListOrder.ByName;

    public event Action<FileListOrder>? OrderChanged;

    public FileColumnsHeader()
    {
        InitializeComponent();
        // Re-fit on every resize so a narrowed row still leaves room for the Modified column.
        Row.SizeChanged += (_, _) => Layout();
        Show();
    }

    public void Attach(Control list, AppSettings settings)
    {
        _list = list;
        _settings = settings;
        // Saved widths below the minimums are raised to them.
        _nameWidth = Math.Max(settings.FileNameColumnWidth, NameMin);
        _sizeWidth = Math.Max(settings.FileSizeColumnWidth, SizeMin);
        Layout();
    }

    /// Picks or reverses the sort on one column.
    public void Choose(FileColumn column)
    {
        Order = Order.Click(column);
        Show();
        OrderChanged?.Invoke(Order);
    }

    private void NameGrip_DragDelta(object? sender, VectorEventArgs e)
    {
        // The upper bound keeps the Size column and the Modified minimum in view; for example,
        // with a 400 row and Size 60, Name can reach at most 400 - 60 - 110 = 230.
        _shownName = Clamp(_shownName + e.Vector.X, NameMin,
            Row.Bounds.Width - _shownSize - ModifiedMin);
        // A drag makes the shown width the new preferred width.
        _nameWidth = _shownName;
        Apply();
    }

    private void SizeGrip_DragDelta(object? sender, VectorEventArgs e)
    {
        _shownSize = Clamp(_shownSize + e.Vector.X, SizeMin,
            Row.Bounds.Width - _shownName - ModifiedMin);
        _sizeWidth = _shownSize;
        Apply();
    }

    private void Grip_DragCompleted(object? sender, VectorEventArgs e)
    {
        // Before Attach there are no settings to write to.
        if (_settings == null) return;

        _settings.FileNameColumnWidth = _nameWidth;
        _settings.FileSizeColumnWidth = _sizeWidth;
        _settings.Save();
    }

    /// <summary>
    /// The upper bound is raised to min first, so min wins when the row is too narrow; for example,
    /// Clamp(50, 80, 30) gives 80.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => Math.Max(min, Math.Min(value, Math.Max(min, max)));

    private void Layout()
    {
        var total = Row.Bounds.Width;
        // Size is fitted first, leaving room for both minimums; for example, total 300 and
        // preferred 100 give min(100, 300 - 80 - 110) = 100. A zero width before the first layout
        // keeps the preference.
        _shownSize = total > 0
            ? Math.Max(SizeMin, Math.Min(_sizeWidth, total - NameMin - ModifiedMin))
            : _sizeWidth;
        // Name is then fitted against the Size width just chosen.
        _shownName = FileColumns.FitName(_nameWidth, _shownSize, total, NameMin, ModifiedMin);

        Apply();
    }

    private void Apply()
    {
        Row.ColumnDefinitions[0].Width = new GridLength(_shownName);
        Row.ColumnDefinitions[1].Width = new GridLength(_shownSize);

        // Before Attach only the header grid is resized.
        if (_list != null)
        {
            FileColumns.SetNameWidth(_list, _shownName);
            FileColumns.SetSizeWidth(_list, _shownSize);
        }
    }

    private void Name_Click(object? sender, PointerReleasedEventArgs e) => Clicked(e, FileColumn.Name);
    private void Size_Click(object? sender, PointerReleasedEventArgs e) => Clicked(e, FileColumn.Size);
    private void Modified_Click(object? sender, PointerReleasedEventArgs e) => Clicked(e, FileColumn.Modified);

    private void Clicked(PointerReleasedEventArgs e, FileColumn column)
    {
        // Only a release that began as a left press changes the sort.
        if (e.InitialPressMouseButton == MouseButton.Left)
            Choose(column);
    }

    /// Marks the arrow on whichever column the order is on, facing its direction.
    private void Show()
    {
        Mark(NameText, NameArrow, FileColumn.Name);
        Mark(SizeText, SizeArrow, FileColumn.Size);
        Mark(ModifiedText, ModifiedArrow, FileColumn.Modified);
    }

    private void Mark(TextBlock label, Avalonia.Controls.Shapes.Path arrow, FileColumn column)
    {
        var on = Order.Column == column;
        label.Classes.Set("muted", !on);
        arrow.IsVisible = on;

        // The direction icon comes from application resources; if it is missing, the arrow keeps
        // its previous geometry.
        if (Application.Current?.Resources.TryGetResource(
                Order.Descending ? "IconSortDown" : "IconSortUp", null, out var icon) == true
            && icon is Geometry geometry)
        {
            arrow.Data = geometry;
        }
    }
}
