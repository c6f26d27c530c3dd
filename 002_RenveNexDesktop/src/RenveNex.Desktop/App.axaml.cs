/*
 * Starts the desktop app: it keeps the process alive after windows close, loads settings and
 * theme, opens a vault session, starts the optional update coordinator, builds the tray menu and
 * shows an unlock window. The main window is created only after a successful unlock. Tray actions,
 * reopen activation and the unlock window all route through BringToFront and Quit, which read the
 * shared _desktop, _shell and _quitting fields. StartUpdates must run before SetUpTray, because
 * the tray reads Updates to decide whether to add the update items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using RenveNex.Core.Storage;
using RenveNex.Core.Updates;
using RenveNex.Core.Vault;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Updates;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop;

public class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private VaultSession? _session;
    private MainWindow? _shell;      // nil while the app is on the unlock screen
    private NativeMenuItem? _trayLock;
    private TrayIcon? _tray;
    /// <summary>
    /// Set by Quit and by the lifetime's ShutdownRequested, so a Quit that comes after shutdown has
    /// begun does not call Shutdown again.
    /// </summary>
    private bool _quitting;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // Keep running (tray, reopen) when the main window is closed.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.ShutdownRequested += (_, _) => _quitting = true;

            Dispatcher.UIThread.UnhandledException += OnUnhandledException;

            AppPaths.ApplicationFolderName = "RenveNex";
            var settings = AppSettings.Load();
            ThemeManager.Apply(ThemeManager.Parse(settings.Theme));
            // The callback captures the same settings instance that the session receives, so a
            // theme change saves every setting currently held in memory.
            ThemeManager.Persist = theme => { settings.Theme = theme.ToString(); settings.Save(); };

            var store = new VaultStore(AppPaths.VaultFile, new PortableMachineProtector());
            _session = new VaultSession(store, settings);
            // If this ran after SetUpTray, Updates would still be null there and the tray would
            // have no install or check items.
            StartUpdates(settings, desktop.Args ?? []);
            SetUpTray();
            SetUpReopen();
            ShowFirstUnlock();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Ver <see cref="UpdateCoordinator"/>.</summary>
    internal static UpdateCoordinator? Updates { get; private set; }

    private void StartUpdates(AppSettings settings, string[] args)
    {
        var source = LaunchSource.From(args);
        UpdateLog.FilePath = AppPaths.UpdateLogFile;
        UpdateLog.Write("app: aberta na " + ReleaseCheck.Text(typeof(App).Assembly.GetName().Version
            ?? new Version(0, 0, 0)) + " (" + LaunchSource.Text(source) + ")");

        // The count callback reads the current main window on each call; while the unlock window
        // is the main window, the cast fails and it reports 0.
        Updates = UpdateCoordinator.Create(settings, CloseForUpdate, () =>
            (_desktop?.MainWindow as MainWindow)?.OpenSessionCount ?? 0);
        // When Create returns null, there is no restart handler and no update menu, and the tray
        // leaves out its update items.
        if (Updates is null) return;

        Updates.Restart = RestartIntoInstalled;
        Updates.Start(true, source == Launcher.Restart);
        UpdateMenu.Attach(this, Updates, () => _desktop?.MainWindow);
    }

    /// <summary>Closes the window and lets the updater finish in its own process.</summary>
    private void CloseForUpdate()
    {
        // A watchdog: if the normal shutdown has not ended the process within 10 s, it logs and
        // forces exit code 0. Because it is a background thread, it does not keep the process
        // alive if the shutdown finishes first.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(10));
            UpdateLog.Write("app: ainda aberta 10 s depois de fechar para instalar; a terminar");
            Environment.Exit(0);
        }){ IsBackground = true, Name = "CYMENEX Connect update exit" }.Start();
        _desktop?.Shutdown();
    }

    /// <summary>Opens the version now installed, instead of this one.</summary>
    private void RestartIntoInstalled()
    {
        var bundle = MacSystem.BundleOf(Environment.ProcessPath);
        // Outside an app bundle there is nothing to reopen, so the current copy stays running.
        if (bundle is null) return;
        try
        {
            // macOS keeps only one copy open of the bundle it started. Without "-n", `open`
            // activates this copy instead of opening a new one and does nothing at all.
            var startInfo = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
            startInfo.UseShellExecute = false;
            startInfo.ArgumentList.Add("-n");
            startInfo.ArgumentList.Add("-a");
            startInfo.ArgumentList.Add(bundle);
            startInfo.ArgumentList.Add("--args");
            startInfo.ArgumentList.Add("--reiniciada");
            // The handle is disposed at once; the launched copy runs on its own.
            using var _ = System.Diagnostics.Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            UpdateLog.Write("atualizações: não foi possível abrir a versão instalada — " + UpdateLog.Describe(exception));
            return;
        }
        // Closing happens only after the launch succeeded; when `open` cannot start, the current
        // copy keeps running.
        CloseForUpdate();
    }

    /// <summary>Everything stays locked until the user proves who they are.</summary>
    private void ShowFirstUnlock()
    {
        if (_desktop is null || _session is null) return;
        var unlock = new UnlockWindow(_session);
        // Tells a close caused by a successful unlock apart from the user closing the window. It
        // must be set before unlock.Close(), or the Closed handler would quit the app.
        bool unlocked = false;
        unlock.Unlocked += () =>
        {
            unlocked = true;
            _shell = new MainWindow(_session) { PasswordSource = new Gestao360PasswordSource(_session.Gestao360) };
            _shell.ExitRequested += Quit;
            _shell.LockStateChanged += SetLocked;
            NativeMenu.SetMenu(_shell, _shell.BuildNativeMenu());
            // The shell becomes the main window before the unlock window closes, so the lifetime
            // never loses its main window.
            _desktop.MainWindow = _shell;
            _shell.Show();
            unlock.Close();
        };
        // Closing the unlock window before unlocking quits the app.
        unlock.Closed += (_, _) => { if (!unlocked) Quit(); };
        _desktop.MainWindow = unlock;
        unlock.Show();
    }

    private void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        _desktop?.Shutdown();
    }

    private void SetUpTray()
    {
        var open = new NativeMenuItem("Abrir CYMENEX Connect");
        open.Click += (_, _) => BringToFront();
        // Stays disabled until the shell's LockStateChanged reaches SetLocked with false.
        _trayLock = new NativeMenuItem("Bloquear cofre") { IsEnabled = false };
        _trayLock.Click += (_, _) => { if (_session is { IsUnlocked: true }) _session.Lock(); };
        var quit = new NativeMenuItem("Sair");
        quit.Click += (_, _) => Quit();

        var menu = new NativeMenu();
        menu.Add(open);
        if (Updates is { } updates)
        {
            var install = new NativeMenuItem("Instalar a versão nova") { IsVisible = false };
            install.Click += (_, _) => updates.ShowAvailable();
            // Called once now and again on every Changed event, so the item appears only while a
            // version is available and its header names that version.
            void Show()
            {
                install.IsVisible = updates.Available is not null;
                install.Header = "Instalar a versão " + updates.Available?.Version;
            }
            updates.Changed += Show;
            Show();
            menu.Add(install);
        }
        menu.Add(_trayLock);
        if (Updates is { } coordinator)
        {
            var check = new NativeMenuItem("Verificar atualizações");
            check.Click += (_, _) => coordinator.CheckNow();
            menu.Add(check);
        }
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(quit);

        _tray = new TrayIcon { Icon = RenderIcon(), ToolTipText = "CYMENEX Connect", Menu = menu };
        _tray.Clicked += (_, _) => BringToFront();
        TrayIcon.SetIcons(this, [_tray]);
    }

    private void SetLocked(bool locked)
    {
        // The lock item works only when the vault is unlocked. For example, SetLocked(true)
        // disables it and marks the tooltip as locked.
        if (_trayLock is not null) _trayLock.IsEnabled = !locked;
        if (_tray is not null) _tray.ToolTipText = locked ? "CYMENEX Connect (bloqueado)" : "CYMENEX Connect";
    }

    private void SetUpReopen()
    {
        // Clicking the app icon while it is already running raises the main window.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
            lifetime.Activated += (_, e) =>
            {
                // Only Reopen activations, such as clicking the dock icon, raise the window; other
                // kinds are ignored.
                if (e.Kind == ActivationKind.Reopen) BringToFront();
            };
    }

    private void BringToFront()
    {
        // Before unlock _shell is null, so the unlock window, which is then the main window, is
        // activated instead.
        if (_shell is not null) _shell.BringToFront();
        else _desktop?.MainWindow?.Activate();
    }

    private WindowIcon? RenderIcon()
    {
        // Returns null when the resource is missing or is not an image; the tray icon is then
        // created without an icon.
        if (!TryGetResource("AppLogo", ActualThemeVariant, out var resource) || resource is not IImage image)
            return null;
        // Draws the logo at 64×64 into a bitmap, because WindowIcon is built from a bitmap.
        var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(64, 64));
        using (var context = bitmap.CreateDrawingContext())
            context.DrawImage(image, new Avalonia.Rect(0, 0, 64, 64));
        return new WindowIcon(bitmap);
    }

    /// <summary>
    /// Uma exceção que escapa de um gestor de eventos é dada como tratada, para o programa não
    /// cair, e quem o usa vê o que aconteceu, se houver uma janela à vista.
    /// </summary>
    private async void OnUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled before any other check, so the exception is swallowed even when no dialog
        // can be shown.
        e.Handled = true;

        // Prefers the active window as owner and falls back to the main window. When that window
        // is hidden, for example closed to the tray, nothing is shown.
        var owner = _desktop?.Windows.FirstOrDefault(window => window.IsActive) ?? _desktop?.MainWindow;
        if (owner is null || !owner.IsVisible) return;

        await ConfirmWindow.InformAsync(owner, "CYMENEX Connect",
            "O CYMENEX Connect encontrou um erro inesperado e vai continuar a funcionar se possível.\n\n" + e.Exception.Message,
            "IconWarning");
    }
}
