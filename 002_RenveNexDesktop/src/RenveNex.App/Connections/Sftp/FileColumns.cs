using System;
using System.Windows;

namespace RenveNex.App.Connections.Sftp;

/// <summary>
/// The widths of the file list's columns, as attached properties that are inherited down
/// the element tree, so every list beneath one element shares them.
/// </summary>
public static class FileColumns
{
    /// <summary>the name column's width as chosen.</summary>
    public static readonly DependencyProperty NameWidthProperty =
        DependencyProperty.RegisterAttached("NameWidth", typeof(double), typeof(FileColumns),
            new FrameworkPropertyMetadata(DefaultNameWidth, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>the size column's width as chosen.</summary>
    public static readonly DependencyProperty SizeWidthProperty =
        DependencyProperty.RegisterAttached("SizeWidth", typeof(double), typeof(FileColumns),
            new FrameworkPropertyMetadata(DefaultSizeWidth, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>the width the size column opens at.</summary>
    public const double DefaultSizeWidth = 74;

    /// <summary>the width the name column opens at.</summary>
    public const double DefaultNameWidth = 220;

    public static double GetNameWidth(DependencyObject element)               => (double)element.GetValue(NameWidthProperty);
    public static void   SetNameWidth(DependencyObject element, double value) => element.SetValue(NameWidthProperty, value);

    public static double GetSizeWidth(DependencyObject element)               => (double)element.GetValue(SizeWidthProperty);
    public static void   SetSizeWidth(DependencyObject element, double value) => element.SetValue(SizeWidthProperty, value);

    /// <summary>
    /// The width the name column gets: the chosen width, narrowed so that the size and
    /// modified columns still fit in the available width, but never below
    /// <paramref name="nameMin"/>. With nothing available yet the chosen width stands.
    /// </summary>
    public static double FitName(double chosen, double size, double available, double nameMin, double modifiedMin)
    {
        return available <= 0
            ? chosen
            : Math.Max(nameMin, Math.Min(chosen, available - size - modifiedMin));
    }
}
