/*
 * Builds, in code rather than markup, the row that the main window's tree view shows for each
 * sidebar node. BuildTreeItem hands the window to TreeItemTemplate.Build. Build stacks three
 * alternative layouts (section header, folder and connection) in one Panel, and each layout's
 * visibility is bound to a flag on the node. Every other piece of text, icon and badge is filled
 * by bindings on the inherited data context. Theme colours come from resource observables, so they
 * follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace RenveNex.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The tree's item template: one row, drawn for the node it is bound to.</summary>
    private Control BuildTreeItem(SidebarNode node) => (Control)TreeItemTemplate.Build(this);

    private partial class TreeItemTemplate
    {
        /// <summary>
        /// Returns a new, unattached control tree on each call. Bindings with a bare path resolve
        /// against the DataContext that the control inherits once the tree view places it in a
        /// TreeViewItem, so nothing is read from the node at build time. The window is used only to
        /// wire the section button's Click handler and for two one-off geometry lookups.
        /// </summary>
        public static object Build(MainWindow root)
        {
            // A transparent background, unlike a null one, makes the whole row area hit-testable.
            // Its three child grids overlap in the same cell, so the node's IsSection, IsFolder
            // and IsConnection flags decide which of them can be seen.
            var item = new Panel { Background = Brushes.Transparent };

            // Section header
            var sectionRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Height = 22,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The section grid has a fixed height of 22 and margins of 2 above and below, so a
            // visible header takes 26 px.
            sectionRow.Bind(Visual.IsVisibleProperty, new Binding("IsSection"));
            item.Children.Add(sectionRow);

            var sectionTitle = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            sectionTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
            // A resource observable re-reads the "TreeSection" brush whenever the resource
            // changes, such as on a theme switch, where a one-time FindResource would keep the old
            // brush.
            sectionTitle.Bind(TextBlock.ForegroundProperty, sectionTitle.GetResourceObservable("TreeSection"));
            sectionRow.Children.Add(sectionTitle);

            var sectionAction = new Button();
            Grid.SetColumn(sectionAction, 1);
            sectionAction.Classes.Add("treeAction");
            sectionAction.Bind(ContentControl.ContentProperty, new Binding("SectionActionText"));
            // Every row built here subscribes the same window handler. The handler has to work out
            // which node was clicked from the sender, since no node is captured in this closure.
            sectionAction.Click += root.SectionAction_Click;
            sectionAction.Bind(ToolTip.TipProperty, new Binding("SectionActionTooltip"));
            // BoolConverters.And shows the button only when both inputs are true. The node must
            // report HasSectionAction and the pointer must be over the enclosing TreeViewItem,
            // found by walking up the visual tree. Hovering anywhere on the row reveals the
            // button, not just hovering the button itself.
            sectionAction.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("HasSectionAction"),
                    new Binding("IsPointerOver")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeViewItem) }
                    }
                }
            });
            sectionRow.Children.Add(sectionAction);

            // Folder
            var folderRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,*,Auto"),
                Height = 34
            };
            folderRow.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
            item.Children.Add(folderRow);

            var folderIcon = new Path
            {
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            folderIcon.Bind(Path.DataProperty, new Binding("FolderIcon"));
            folderIcon.Classes.Add("icon");
            folderIcon.Bind(Shape.StrokeProperty, new Binding("FolderIconBrush"));
            folderRow.Children.Add(folderIcon);

            var folderName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(3, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(folderName, 1);
            folderName.Bind(TextBlock.TextProperty, new Binding("Name"));
            folderRow.Children.Add(folderName);

            // The height is 18 with a corner radius of 9, half the height, so a one-digit count
            // draws as a circle at MinWidth 18. Longer counts widen into a pill with 6 px of
            // padding on each side.
            var countBadge = new Border
            {
                MinWidth = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countBadge, 2);
            // The badge shows only when HasChildren is true, while its text comes from ChildCount,
            // so the two node properties need to stay consistent.
            countBadge.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
            countBadge.Bind(Border.BackgroundProperty, countBadge.GetResourceObservable("TreeCount"));
            countBadge.Bind(ToolTip.TipProperty, new Binding("CountTooltip"));
            folderRow.Children.Add(countBadge);

            var countText = new TextBlock
            {
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            countText.Bind(TextBlock.TextProperty, new Binding("ChildCount"));
            countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("TreeMuted"));
            countBadge.Child = countText;

            // Connection
            var connectionRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Height = 40
            };
            connectionRow.Bind(Visual.IsVisibleProperty, new Binding("IsConnection"));
            item.Children.Add(connectionRow);

            var iconHost = new Panel
            {
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center
            };
            connectionRow.Children.Add(iconHost);

            var iconBackground = new Border { CornerRadius = new CornerRadius(7) };
            iconBackground.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
            iconHost.Children.Add(iconBackground);

            var connectionIcon = new Path { Width = 15, Height = 15 };
            connectionIcon.Bind(Path.DataProperty, new Binding("Icon"));
            connectionIcon.Classes.Add("icon");
            connectionIcon.Bind(Shape.StrokeProperty, new Binding("IconForeground"));
            iconBackground.Child = connectionIcon;

            // The negative right and bottom margins push the 12 px dot 4 px past the icon host's
            // bottom-right corner, so it overlaps the corner. The 2 px "PanelAlt" stroke draws a
            // ring that separates it from the icon background.
            var openDot = new Ellipse
            {
                Width = 12,
                Height = 12,
                StrokeThickness = 2,
                Margin = new Thickness(0, 0, -4, -4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            openDot.Bind(Shape.FillProperty, openDot.GetResourceObservable("Success"));
            openDot.Bind(Shape.StrokeProperty, openDot.GetResourceObservable("PanelAlt"));
            openDot.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
            // The tooltip is a fixed string, not a binding, so it reads the same for every
            // connection that shows the dot.
            ToolTip.SetTip(openDot, "Ligação aberta");
            iconHost.Children.Add(openDot);

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(details, 1);
            connectionRow.Children.Add(details);

            var connectionName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            connectionName.Bind(TextBlock.TextProperty, new Binding("Name"));
            details.Children.Add(connectionName);

            // A DockPanel docks its earlier children to the left by default and lets the last
            // child, the path text, fill the rest. The path is then trimmed with an ellipsis
            // instead of pushing the badges out.
            var folderLine = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            details.Children.Add(folderLine);

            // The geometry is looked up once, at build time, through the window. If the key is
            // missing or the resource is not a Geometry, Data stays null and the icon draws
            // nothing. A later resource change does not reach it.
            var folderLineIcon = new Path
            {
                Data = root.FindResource("IconFolder") as Geometry,
                StrokeThickness = 2,
                Width = 11,
                Height = 11,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            folderLineIcon.Classes.Add("icon");
            folderLineIcon.Bind(Shape.StrokeProperty, folderLineIcon.GetResourceObservable("TreeMuted"));
            // Only the small folder icon is hidden by HasFolder. The FolderPath text beside it
            // stays visible, so it shows whatever the node returns even when there is no folder.
            folderLineIcon.Bind(Visual.IsVisibleProperty, new Binding("HasFolder"));
            folderLine.Children.Add(folderLineIcon);

            var folderPath = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            folderPath.Bind(TextBlock.TextProperty, new Binding("FolderPath"));
            folderPath.Bind(TextBlock.ForegroundProperty, folderPath.GetResourceObservable("TreeMuted"));
            folderLine.Children.Add(folderPath);

            // The 8 px spacing applies only between visible children. When one of the star and the
            // protocol text is hidden, no gap is left for it.
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(8, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badges, 2);
            connectionRow.Children.Add(badges);

            var favoriteStar = new Path
            {
                Data = root.FindResource("IconStarFilled") as Geometry,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            favoriteStar.Bind(Shape.FillProperty, favoriteStar.GetResourceObservable("Warning"));
            favoriteStar.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
            ToolTip.SetTip(favoriteStar, "Favorito");
            badges.Children.Add(favoriteStar);

            var protocolText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            protocolText.Bind(TextBlock.TextProperty, new Binding("Protocol"));
            protocolText.Bind(TextBlock.ForegroundProperty, protocolText.GetResourceObservable("TreeSection"));
            // The protocol label is gated by HasProtocol, separately from its Protocol text, so
            // the node decides when an empty or irrelevant protocol should be hidden.
            protocolText.Bind(Visual.IsVisibleProperty, new Binding("HasProtocol"));
            protocolText.Bind(ToolTip.TipProperty, new Binding("ProtocolTooltip"));
            badges.Children.Add(protocolText);

            return item;
        }
    }
}
