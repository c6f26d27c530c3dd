/*
 * Builds the main window's visual tree in code: a title bar row above a three-column body holding
 * the connection sidebar, the session area and a hidden snippets panel. InitializeComponent
 * creates each control, wires its events to handlers, binds theme brushes by resource key and
 * registers named elements in one NameScope, which is attached to the window and completed at the
 * end. Tab bars come from CreateTabBar, which needs QuickTabButton to exist already.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using RenveNex.Desktop.Controls;
using System;
using Path = Avalonia.Controls.Shapes.Path;

namespace RenveNex.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These fields hold the named controls built in InitializeComponent; until that method
        /// runs they are null despite the null! initialisers.
        /// </summary>
        private TitleBar Chrome = null!;
        private Button SnippetsButton = null!;
        private Path SnippetsGlyph = null!;
        private Ellipse SessionDot = null!;
        private TextBlock SessionText = null!;
        private Grid Body = null!;
        private Border Sidebar = null!;
        private TextBox SearchBox = null!;
        private Border SearchShortcut = null!;
        private TextBlock SearchShortcutText = null!;
        private Button ClearSearchButton = null!;
        private Button QuickTabButton = null!;
        private Button ConsoleButton = null!;
        private TreeView Tree = null!;
        private StackPanel TreeEmpty = null!;
        private Button SettingsButton = null!;
        private Button VaultsButton = null!;
        private Path VaultsGlyph = null!;
        private Image VaultsIcon = null!;
        private Button UpdateButton = null!;
        private Button LockButton = null!;
        private Grid SessionHost = null!;
        private Border TabBar = null!;
        private TabStrip Tabs = null!;
        private Border TabBarAside = null!;
        private TabStrip TabsAside = null!;
        private GridSplitter PaneSplitter = null!;
        private StackPanel EmptyState = null!;
        private Popup DropZone = null!;
        private Border DropZoneBox = null!;
        private TextBlock DropZoneLabel = null!;
        private SnippetsPanel Snippets = null!;

        /// <summary>
        /// Returns null when the key is missing or the resource is not a Geometry, which leaves the
        /// icon Path empty.
        /// </summary>
        private Geometry? IconData(string key) => this.FindResource(key) as Geometry;

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // Binding to the resource observable, rather than reading the value once, lets the
            // brush follow theme resource changes.
            target.Bind(property, target.GetResourceObservable(key));
        }

        private static void Register(NameScope names, StyledElement element)
        {
            // The element's Name is the registration key, so it must be set before this call.
            names.Register(element.Name!, element);
        }

        private void InitializeComponent()
        {
            var names = new NameScope();

            Title = "CYMENEX Connect";
            Width = 1180;
            Height = 720;
            MinWidth = 720;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = -1;
            BindResource(this, BackgroundProperty, "Bg");

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Content = root;

            // Title bar
            Chrome = new TitleBar
            {
                Name = "Chrome",
                ShowThemeButton = true,
                Prominent = true,
                ShowMenuButton = true,
                ShowSidebarButton = true,
            };
            Grid.SetRow(Chrome, 0);
            Register(names, Chrome);
            root.Children.Add(Chrome);

            SnippetsGlyph = new Path { Name = "SnippetsGlyph", Classes = { "icon" }, Data = IconData("IconCode"), Width = 15, Height = 15 };
            Register(names, SnippetsGlyph);
            SnippetsButton = new Button { Name = "SnippetsButton", Classes = { "caption" }, Width = 40, IsVisible = false, Content = SnippetsGlyph };
            SnippetsButton.Click += SnippetsToggle_Click;
            Register(names, SnippetsButton);
            Chrome.Tools = SnippetsButton;

            var divider = new Border { Width = 1, Height = 16, Margin = new Thickness(0, 0, 14, 0) };
            BindResource(divider, Border.BackgroundProperty, "Border");

            SessionDot = new Ellipse
            {
                Name = "SessionDot",
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            BindResource(SessionDot, Shape.FillProperty, "Muted");
            Register(names, SessionDot);

            SessionText = new TextBlock
            {
                Name = "SessionText",
                Text = "Sem sessões abertas",
                Classes = { "muted" },
                FontSize = 12,
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Register(names, SessionText);

            Chrome.Extra = new DockPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { divider, SessionDot, SessionText },
            };

            // Body
            Body = new Grid { Name = "Body", ColumnDefinitions = new ColumnDefinitions("292,*,0") };
            Grid.SetRow(Body, 1);
            Register(names, Body);
            root.Children.Add(Body);

            // Sidebar
            Sidebar = new Border { Name = "Sidebar", BorderThickness = new Thickness(0, 0, 1, 0) };
            Grid.SetColumn(Sidebar, 0);
            BindResource(Sidebar, Border.BackgroundProperty, "PanelAlt");
            BindResource(Sidebar, Border.BorderBrushProperty, "Border");
            Register(names, Sidebar);
            Body.Children.Add(Sidebar);

            var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
            Sidebar.Child = sidebarGrid;

            // Search
            var searchPanel = new Panel { Margin = new Thickness(12, 14, 12, 10) };
            Grid.SetRow(searchPanel, 0);
            sidebarGrid.Children.Add(searchPanel);

            SearchBox = new TextBox { Name = "SearchBox", PlaceholderText = "Procurar…", Padding = new Thickness(32, 8, 46, 8) };
            BindResource(SearchBox, BackgroundProperty, "Panel");
            SearchBox.TextChanged += Search_Changed;
            Register(names, SearchBox);
            searchPanel.Children.Add(SearchBox);

            searchPanel.Children.Add(new Path
            {
                Classes = { "icon" },
                Data = IconData("IconSearch"),
                Width = 14,
                Height = 14,
                IsHitTestVisible = false,
                Margin = new Thickness(12, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            });

            SearchShortcutText = new TextBlock { Name = "SearchShortcutText", Classes = { "muted" }, FontSize = 10 };
            SearchShortcut = new Border
            {
                Name = "SearchShortcut",
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 9, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Child = SearchShortcutText,
            };
            BindResource(SearchShortcut, Border.BackgroundProperty, "Surface");
            BindResource(SearchShortcut, Border.BorderBrushProperty, "Border");
            Register(names, SearchShortcut);
            Register(names, SearchShortcutText);
            searchPanel.Children.Add(SearchShortcut);

            ClearSearchButton = new Button
            {
                Name = "ClearSearchButton",
                Classes = { "ghost" },
                IsVisible = false,
                Focusable = false,
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new Path { Classes = { "icon" }, Data = IconData("IconClose"), Width = 11, Height = 11 },
            };
            ClearSearchButton.Click += ClearSearch_Click;
            ToolTip.SetTip(ClearSearchButton, "Limpar a pesquisa");
            Register(names, ClearSearchButton);
            searchPanel.Children.Add(ClearSearchButton);

            // Actions
            var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(12, 0, 12, 6) };
            Grid.SetRow(actions, 1);
            sidebarGrid.Children.Add(actions);

            var newConnectionButton = new Button
            {
                Classes = { "primary" },
                Height = 36,
                Padding = new Thickness(10, 0, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new Path { Classes = { "icon", "onaccent" }, Data = IconData("IconPlus"), Width = 12, Height = 12, StrokeThickness = 2 },
                        new TextBlock { Text = "Nova ligação", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            newConnectionButton.Click += NewConnection_Click;
            actions.Children.Add(newConnectionButton);

            var newFolderButton = new Button
            {
                Width = 36,
                Height = 36,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Path { Classes = { "icon" }, Data = IconData("IconFolderPlus"), Width = 15, Height = 15 },
            };
            Grid.SetColumn(newFolderButton, 1);
            BindResource(newFolderButton, BackgroundProperty, "Panel");
            newFolderButton.Click += NewFolder_Click;
            ToolTip.SetTip(newFolderButton, "Nova pasta");
            actions.Children.Add(newFolderButton);

            QuickTabButton = new Button
            {
                Name = "QuickTabButton",
                Width = 36,
                Height = 36,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Path { Classes = { "icon" }, Data = IconData("IconGlobe"), Width = 15, Height = 15 },
            };
            Grid.SetColumn(QuickTabButton, 2);
            BindResource(QuickTabButton, BackgroundProperty, "Panel");
            QuickTabButton.Click += QuickTab_Click;
            Register(names, QuickTabButton);
            actions.Children.Add(QuickTabButton);

            ConsoleButton = new Button
            {
                Name = "ConsoleButton",
                Width = 36,
                Height = 36,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Path { Classes = { "icon" }, Data = IconData("IconConsole"), Width = 15, Height = 15 },
            };
            Grid.SetColumn(ConsoleButton, 3);
            BindResource(ConsoleButton, BackgroundProperty, "Panel");
            ConsoleButton.Click += Console_Click;
            Register(names, ConsoleButton);
            actions.Children.Add(ConsoleButton);

            // Connection tree
            var treePanel = new Panel { Margin = new Thickness(8, 4, 8, 0) };
            Grid.SetRow(treePanel, 2);
            sidebarGrid.Children.Add(treePanel);

            Tree = new TreeView
            {
                Name = "Tree",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                SelectionMode = SelectionMode.Single,
                ItemContainerTheme = new ControlTheme(typeof(TreeViewItem))
                {
                    BasedOn = this.FindResource(typeof(TreeViewItem)) as ControlTheme,
                    Setters =
                    {
                        new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                        new Setter(ToolTip.TipProperty, new Binding("ToolTip")),
                        new Setter(TagProperty, new Binding("Tag")),
                    },
                },
                ItemTemplate = new FuncTreeDataTemplate<SidebarNode>((node, _) => BuildTreeItem(node), node => node.Children),
            };
            DragDrop.SetAllowDrop(Tree, true);
            Tree.DoubleTapped += Tree_DoubleTapped;
            Tree.SelectionChanged += Tree_SelectionChanged;
            ScrollViewer.SetHorizontalScrollBarVisibility(Tree, ScrollBarVisibility.Disabled);
            Register(names, Tree);
            treePanel.Children.Add(Tree);

            TreeEmpty = new StackPanel
            {
                Name = "TreeEmpty",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
                IsVisible = false,
                Margin = new Thickness(16),
                Spacing = 3,
                Children =
                {
                    new Path { Classes = { "icon" }, Data = IconData("IconMonitor"), Width = 22, Height = 22, Margin = new Thickness(0, 0, 0, 7) },
                    new TextBlock { Text = "Ainda não há ligações", FontWeight = FontWeight.SemiBold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Classes = { "muted" }, Text = "Crie a primeira com o botão acima.", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                },
            };
            Register(names, TreeEmpty);
            treePanel.Children.Add(TreeEmpty);

            // Sidebar footer
            var footer = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 6, 8, 6) };
            Grid.SetRow(footer, 3);
            BindResource(footer, Border.BorderBrushProperty, "Border");
            sidebarGrid.Children.Add(footer);

            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            footer.Child = footerGrid;

            SettingsButton = new Button
            {
                Name = "SettingsButton",
                Classes = { "ghost" },
                Padding = new Thickness(8, 7, 8, 7),
                Content = new Path { Classes = { "icon" }, Data = IconData("IconSliders"), Width = 15, Height = 15 },
            };
            SettingsButton.Click += Settings_Click;
            Register(names, SettingsButton);
            footerGrid.Children.Add(SettingsButton);

            VaultsGlyph = new Path { Name = "VaultsGlyph", Classes = { "icon" }, Data = IconData("IconKey"), Width = 15, Height = 15 };
            VaultsIcon = new Image { Name = "VaultsIcon", Width = 16, Height = 16, IsVisible = false };
            VaultsButton = new Button
            {
                Name = "VaultsButton",
                Classes = { "ghost" },
                Padding = new Thickness(8, 7, 8, 7),
                Margin = new Thickness(2, 0, 0, 0),
                IsVisible = false,
                Content = new Panel { Children = { VaultsGlyph, VaultsIcon } },
            };
            Grid.SetColumn(VaultsButton, 1);
            VaultsButton.Click += Vaults_Click;
            Register(names, VaultsButton);
            Register(names, VaultsGlyph);
            Register(names, VaultsIcon);
            footerGrid.Children.Add(VaultsButton);

            var updateGlyph = new Path { Classes = { "icon" }, Data = IconData("IconDownload"), Width = 15, Height = 15 };
            UpdateButton = new Button
            {
                Name = "UpdateButton",
                Classes = { "attention" },
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
                IsVisible = false,
                Content = updateGlyph,
            };
            Grid.SetColumn(UpdateButton, 2);
            UpdateButton.Click += Update_Click;
            updateGlyph.Bind(Shape.StrokeProperty, UpdateButton.GetObservable(ForegroundProperty));
            Register(names, UpdateButton);
            footerGrid.Children.Add(UpdateButton);

            LockButton = new Button
            {
                Name = "LockButton",
                Classes = { "ghost" },
                Padding = new Thickness(8, 7, 8, 7),
                Content = new Path { Classes = { "icon" }, Data = IconData("IconLock"), Width = 15, Height = 15 },
            };
            Grid.SetColumn(LockButton, 3);
            LockButton.Click += Lock_Click;
            Register(names, LockButton);
            footerGrid.Children.Add(LockButton);

            // Session area
            SessionHost = new Grid
            {
                Name = "SessionHost",
                RowDefinitions = new RowDefinitions("Auto,*"),
                ColumnDefinitions = new ColumnDefinitions("*,0,0"),
                Background = Brushes.Transparent,
            };
            Grid.SetColumn(SessionHost, 1);
            Register(names, SessionHost);
            Body.Children.Add(SessionHost);

            Tabs = new TabStrip { Name = "Tabs" };
            Tabs.SelectionChanged += Tabs_SelectionChanged;
            TabBar = CreateTabBar("TabBar", 0, "0", Tabs);
            Register(names, TabBar);
            Register(names, Tabs);
            SessionHost.Children.Add(TabBar);

            TabsAside = new TabStrip { Name = "TabsAside" };
            TabsAside.SelectionChanged += Tabs_SelectionChanged;
            TabBarAside = CreateTabBar("TabBarAside", 2, "1", TabsAside);
            Register(names, TabBarAside);
            Register(names, TabsAside);
            SessionHost.Children.Add(TabBarAside);

            PaneSplitter = new GridSplitter { Name = "PaneSplitter", ResizeDirection = GridResizeDirection.Columns, IsVisible = false };
            Grid.SetRow(PaneSplitter, 0);
            Grid.SetRowSpan(PaneSplitter, 2);
            Grid.SetColumn(PaneSplitter, 1);
            BindResource(PaneSplitter, BackgroundProperty, "Border");
            PaneSplitter.DragCompleted += PaneSplitter_DragCompleted;
            Register(names, PaneSplitter);
            SessionHost.Children.Add(PaneSplitter);

            var emptyBadge = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Child = new Path { Classes = { "icon", "accent" }, Data = IconData("IconMonitor"), Width = 26, Height = 26 },
            };
            BindResource(emptyBadge, Border.BackgroundProperty, "AccentSoft");

            EmptyState = new StackPanel
            {
                Name = "EmptyState",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
                Spacing = 6,
                Children =
                {
                    emptyBadge,
                    new TextBlock { Text = "Sem sessões abertas", FontSize = 16, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Text = "Faça duplo clique numa ligação da lista, ou clique com o botão direito e escolha Ligar.",
                    },
                },
            };
            Grid.SetRow(EmptyState, 0);
            Grid.SetRowSpan(EmptyState, 2);
            Grid.SetColumnSpan(EmptyState, 3);
            Register(names, EmptyState);
            SessionHost.Children.Add(EmptyState);

            // Drop zone for the side-by-side view
            var dropBadge = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                Child = new Path { Classes = { "icon" }, Data = IconData("IconMonitor"), Stroke = Brushes.White, Width = 26, Height = 26 },
            };
            BindResource(dropBadge, Border.BackgroundProperty, "Accent");

            DropZoneLabel = new TextBlock
            {
                Name = "DropZoneLabel",
                Text = "Ver ao lado",
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
            };

            var dropLabelBox = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 7, 14, 7),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = DropZoneLabel,
            };
            BindResource(dropLabelBox, Border.BackgroundProperty, "Accent");

            DropZoneBox = new Border
            {
                Name = "DropZoneBox",
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(14),
                Opacity = 0.9,
                IsHitTestVisible = false,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { dropBadge, dropLabelBox },
                },
            };
            BindResource(DropZoneBox, Border.BackgroundProperty, "AccentSoft");
            BindResource(DropZoneBox, Border.BorderBrushProperty, "Accent");

            DropZone = new Popup
            {
                Name = "DropZone",
                PlacementTarget = SessionHost,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementAnchor = PopupAnchor.TopLeft,
                PlacementGravity = PopupGravity.BottomRight,
                IsLightDismissEnabled = false,
                Child = DropZoneBox,
            };
            Register(names, DropZone);
            Register(names, DropZoneBox);
            Register(names, DropZoneLabel);
            SessionHost.Children.Add(DropZone);

            // Snippets
            Snippets = new SnippetsPanel { Name = "Snippets", IsVisible = false };
            Grid.SetColumn(Snippets, 2);
            Register(names, Snippets);
            Body.Children.Add(Snippets);

            NameScope.SetNameScope(this, names);
            names.Complete();
        }

        /// <summary>
        /// The column places the bar in SessionHost (0 for the main pane, 2 for the aside one), and
        /// the tag goes on the plus button so the shared TabPlus_Click can tell the panes apart,
        /// for example "1" for the aside bar.
        /// </summary>
        private Border CreateTabBar(string name, int column, string tag, TabStrip strip)
        {
            var plusButton = new Button
            {
                Classes = { "ghost", "tabplus" },
                Padding = new Thickness(7),
                Margin = new Thickness(4, 0, 0, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = tag,
                Content = new Path { Classes = { "icon" }, Data = IconData("IconPlus"), Width = 11, Height = 11 },
            };
            DockPanel.SetDock(plusButton, Dock.Right);
            plusButton.Click += TabPlus_Click;
            // The plus button mirrors QuickTabButton's visibility, so QuickTabButton must be
            // assigned before this method is called.
            plusButton.Bind(IsVisibleProperty, QuickTabButton.GetObservable(IsVisibleProperty));

            // The plus button docks right, and the strip, added last, fills the remaining width.
            // The bar starts hidden.
            var bar = new Border
            {
                Name = name,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 6, 8, 0),
                IsVisible = false,
                Child = new DockPanel { Children = { plusButton, strip } },
            };
            Grid.SetRow(bar, 0);
            Grid.SetColumn(bar, column);
            BindResource(bar, Border.BackgroundProperty, "PanelAlt");
            BindResource(bar, Border.BorderBrushProperty, "Border");
            return bar;
        }
    }
}
