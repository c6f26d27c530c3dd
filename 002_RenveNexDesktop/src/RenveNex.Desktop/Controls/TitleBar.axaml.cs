using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RenveNex.Desktop;
using RenveNex.Desktop.Services;

namespace RenveNex.Desktop.Controls;

/// <summary>
/// Application title bar drawn inside the client area.
///
/// On Windows and Linux the bar renders its own minimise, maximise and close
/// buttons. On macOS the system window controls overlay the leading corner
/// instead, so those buttons are hidden and the bar content is pushed clear of them.
/// </summary>
public partial class TitleBar : UserControl
{
    /// <summary>Reserved for the overlaid close/minimise/maximise buttons.</summary>
    private const double MacButtonsWidth = 78;

    public static readonly StyledProperty<bool> ShowThemeButtonProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(ShowThemeButton));

    public static readonly StyledProperty<bool> ShowMaximiseButtonProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(ShowMaximiseButton), defaultValue: true);

    public static readonly StyledProperty<bool> ShowMinimiseButtonProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(ShowMinimiseButton), defaultValue: true);

    public static readonly StyledProperty<bool> ShowMenuButtonProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(ShowMenuButton));

    public static readonly StyledProperty<bool> ShowSidebarButtonProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(ShowSidebarButton));

    public static readonly StyledProperty<bool> ProminentProperty =
        AvaloniaProperty.Register<TitleBar, bool>(nameof(Prominent));

    public static readonly StyledProperty<object?> ExtraProperty =
        AvaloniaProperty.Register<TitleBar, object?>(nameof(Extra));

    public static readonly StyledProperty<object?> ToolsProperty =
        AvaloniaProperty.Register<TitleBar, object?>(nameof(Tools));

    /// <summary>Raised with the menu button, so a popup can anchor to it.</summary>
    public event Action<Control>? MenuPressed;
    public event EventHandler? SidebarPressed;

    public TitleBar()
    {
        InitializeComponent();

        ThemeManager.Changed += UpdateThemeIcon;
        // ThemeManager is reached statically and outlives the bar, so the handler is removed on
        // detach to keep a closed bar from staying reachable.
        DetachedFromVisualTree += (_, _) => ThemeManager.Changed -= UpdateThemeIcon;

        // The window is only reachable once the bar is in the visual tree. Until then
        // TopLevel.GetTopLevel returns null, so window-dependent setup waits for attachment.
        AttachedToVisualTree += (_, _) =>
        {
            ApplyVisibility();
            ApplyProminence();
            ExtraHost.Content = Extra;
            ToolsHost.Content = Tools;
            UpdateThemeIcon();
            UpdateMaximiseIcon();

            if (TopLevel.GetTopLevel(this) is Window window)
            {
                WindowChrome.Apply(window);

                if (OperatingSystem.IsMacOS())
                {
                    // Sizes the system title-bar area to this bar, so the overlaid macOS buttons
                    // sit within its height.
                    window.ExtendClientAreaTitleBarHeightHint = Height;
                }

                // The window can change state without these buttons, for example through a system
                // shortcut or full screen. Watching the property keeps the glyph, tooltip and
                // inset in step.
                window.PropertyChanged += (_, changed) =>
                {
                    if (changed.Property == Window.WindowStateProperty)
                    {
                        UpdateMaximiseIcon();
                        // Entering or leaving full screen shows or hides the macOS buttons, so the
                        // inset must be recomputed.
                        ApplyMacInset();
                    }
                };
            }
        };
    }

    public bool ShowThemeButton { get => GetValue(ShowThemeButtonProperty); set => SetValue(ShowThemeButtonProperty, value); }
    public bool ShowMaximiseButton { get => GetValue(ShowMaximiseButtonProperty); set => SetValue(ShowMaximiseButtonProperty, value); }
    public bool ShowMinimiseButton { get => GetValue(ShowMinimiseButtonProperty); set => SetValue(ShowMinimiseButtonProperty, value); }
    public bool ShowMenuButton { get => GetValue(ShowMenuButtonProperty); set => SetValue(ShowMenuButtonProperty, value); }
    public bool ShowSidebarButton { get => GetValue(ShowSidebarButtonProperty); set => SetValue(ShowSidebarButtonProperty, value); }

    /// <summary>Larger, semi-bold title with a bigger logo.</summary>
    public bool Prominent { get => GetValue(ProminentProperty); set => SetValue(ProminentProperty, value); }

    /// <summary>Content in the stretching middle of the bar.</summary>
    public object? Extra { get => GetValue(ExtraProperty); set => SetValue(ExtraProperty, value); }

    /// <summary>
    /// Content placed just before the theme button and the window buttons.
    /// </summary>
    public object? Tools { get => GetValue(ToolsProperty); set => SetValue(ToolsProperty, value); }

    /// <summary>Keeps the hosts showing the latest <see cref="Extra"/>/<see cref="Tools"/>
    /// values, also when they are replaced after the bar was attached.</summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call runs first so styled-property handling completes before the hosts are
        // updated.
        base.OnPropertyChanged(change);

        if (change.Property == ExtraProperty)
            ExtraHost.Content = change.NewValue;
        else if (change.Property == ToolsProperty)
            ToolsHost.Content = change.NewValue;
        else if (change.Property == ProminentProperty)
            ApplyProminence();
        else if (change.Property == ShowThemeButtonProperty ||
                 change.Property == ShowMinimiseButtonProperty ||
                 change.Property == ShowMaximiseButtonProperty ||
                 change.Property == ShowSidebarButtonProperty ||
                 change.Property == ShowMenuButtonProperty)
            ApplyVisibility();
    }

    /// <summary>
    /// Null when the bar is detached or hosted by a top level that is not a Window, so every caller
    /// checks it.
    /// </summary>
    private Window? Window => TopLevel.GetTopLevel(this) as Window;

    private void ApplyVisibility()
    {
        bool mac = OperatingSystem.IsMacOS();

        ThemeButton.IsVisible = ShowThemeButton;
        // On macOS these stay hidden even when their option is true.
        MinimiseButton.IsVisible = ShowMinimiseButton && !mac;
        MaximiseButton.IsVisible = ShowMaximiseButton && !mac;
        // Close has no option of its own; only macOS, with its own buttons, hides it.
        CloseButton.IsVisible = !mac;

        SidebarButton.IsVisible = ShowSidebarButton;
        MenuButton.IsVisible = ShowMenuButton;

        // The leading toggle buttons already end in padding, so the brand only needs a nudge after them.
        Brand.Margin = new Thickness((ShowSidebarButton || ShowMenuButton) ? 4 : 14, 0, 0, 0);

        ApplyMacInset();
    }

    /// <summary>
    /// Keeps the bar content clear of the overlaid macOS window buttons. No inset is
    /// applied in full screen, where those buttons are hidden.
    /// </summary>
    private void ApplyMacInset()
    {
        if (OperatingSystem.IsMacOS())
        {
            // A missing window counts as not full screen, so the full 78 inset is kept.
            bool fullScreen = Window?.WindowState == WindowState.FullScreen;
            Bar.Margin = new Thickness(fullScreen ? 0 : MacButtonsWidth, 0, 0, 0);
        }
    }

    private void ApplyProminence()
    {
        // Prominent gives a 22×22 logo; otherwise it is 18×18.
        Logo.Width = Logo.Height = Prominent ? 22 : 18;
        TitleText.FontSize = Prominent ? 12.5 : 12;
        TitleText.FontWeight = Prominent ? FontWeight.SemiBold : FontWeight.Regular;
        // The muted style applies only to the regular title.
        TitleText.Classes.Set("muted", !Prominent);
    }

    /// <summary>Shows the sun glyph while dark and the moon glyph while light.</summary>
    private void UpdateThemeIcon()
    {
        string key = ThemeManager.IsDark ? "IconSun" : "IconMoon";

        // The lookup uses the current theme variant. If the key is missing or is not a Geometry,
        // the previous glyph stays.
        if (this.TryFindResource(key, ActualThemeVariant, out object? value))
        {
            if (value is Geometry geometry)
            {
                ThemeIcon.Data = geometry;
            }
        }
    }

    /// <summary>Updates the glyph and the tooltip so both match what the button will do.</summary>
    private void UpdateMaximiseIcon()
    {
        bool maximised = Window?.WindowState == WindowState.Maximized;

        if (this.TryFindResource(maximised ? "IconRestore" : "IconMaximise", ActualThemeVariant,
                out object? geometryValue) &&
            geometryValue is Geometry geometry)
        {
            MaximiseIcon.Data = geometry;
        }

        // The tooltip names the action a click will take: restore while maximised, maximise
        // otherwise.
        ToolTip.SetTip(MaximiseButton, maximised ? "Restaurar" : "Maximizar");
    }

    private void Bar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move. BeginMoveDrag needs the pointer-pressed event that
        // is still in progress.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            Window?.BeginMoveDrag(e);
    }

    private void Bar_DoubleTapped(object? sender, TappedEventArgs e) => Toggle();

    private void Sidebar_Click(object? sender, RoutedEventArgs e) => SidebarPressed?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The button itself is passed so the handler can anchor a popup to it.
    /// </summary>
    private void Menu_Click(object? sender, RoutedEventArgs e) => MenuPressed?.Invoke(MenuButton);
    private void Theme_Click(object? sender, RoutedEventArgs e) => ThemeManager.Toggle();
    private void Minimise_Click(object? sender, RoutedEventArgs e)
    {
        if (Window is { } window) window.WindowState = WindowState.Minimized;
    }
    private void MaxRestore_Click(object? sender, RoutedEventArgs e) => Toggle();

    private void Toggle()
    {
        // The maximise option also gates double-click on the bar, so turning it off blocks
        // maximising from both places. On macOS the button is hidden, but this still follows the
        // option.
        if (Window is { } window && ShowMaximiseButton)
        {
            window.WindowState = window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Window?.Close();
}
