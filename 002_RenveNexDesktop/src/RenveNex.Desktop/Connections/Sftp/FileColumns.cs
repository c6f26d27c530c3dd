using System;
using Avalonia;
using Avalonia.Controls;

namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// Column geometry for the SFTP file browser. Two attached properties hold the Name and Size
/// column widths. Both inherit from the parent, so setting them once on a shared ancestor
/// reaches every row. A helper keeps the Name column from crowding out the Modified column.
/// </summary>
public static class FileColumns
{
    public static readonly AttachedProperty<double> NameWidthProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("NameWidth", typeof(FileColumns), DefaultNameWidth, inherits: true);

    public static readonly AttachedProperty<double> SizeWidthProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("SizeWidth", typeof(FileColumns), DefaultSizeWidth, inherits: true);

    public const double DefaultNameWidth = 220d;
    public const double DefaultSizeWidth = 74d;

    public static double GetNameWidth(Control element) => element.GetValue(NameWidthProperty);
    public static void SetNameWidth(Control element, double value) => element.SetValue(NameWidthProperty, value);
    public static double GetSizeWidth(Control element) => element.GetValue(SizeWidthProperty);
    public static void SetSizeWidth(Control element, double value) => element.SetValue(SizeWidthProperty, value);

    /// <summary>
    /// Caps the user's chosen Name width so the Size column and at least the Modified column's
    /// minimum still fit. The result is never less than the Name column's own minimum. If nothing
    /// has been measured yet (available &lt;= 0), the chosen width is returned unchanged.
    /// </summary>
    public static double FitName(double chosen, double size, double available, double nameMin, double modifiedMin) =>
        available <= 0 ? chosen : Math.Max(nameMin, Math.Min(chosen, available - size - modifiedMin));
}
