using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using RenveNex.App.Services;
using RenveNex.App.Views;
using RenveNex.Core.Storage;
using RenveNex.Core.Updates;

namespace RenveNex.App.Updates;

/// <summary>
/// Puts the updater (RenveNex.Core.Updates.Updater) in front of someone. It checks for a new version,
/// tells them about it, downloads it, checks it and hands the installation to the update service or,
/// when there is none, to the installer script, and then closes this copy.
///
/// A mandatory version installs by itself, but only while nobody has a session open.
/// </summary>
public sealed class UpdateCoordinator
{
    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    /// <summary>
    /// How soon the next check runs when this one could not reach the server. Only "could not say"
    /// earns the shorter wait — see WaitAfter.
    /// </summary>
    public static readonly TimeSpan AfterFailure = TimeSpan.FromMinutes(15);

    /// <summary>How often the timer ticks.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    /// <summary>How many times a mandatory update is installed by itself, for one version.</summary>
    public const int AutoAttempts = 3;

    /// <summary>
    /// How long between attempts while it installs a mandatory update by itself.
    /// </summary>
    public static readonly TimeSpan BetweenAutoAttempts = TimeSpan.FromMinutes(30);

    private readonly Updater _updater;
    private readonly AppSettings _settings;
    private readonly Action _close;
    private readonly Func<int> _openSessions;
    private readonly TimeProvider _clock;
    private readonly DispatcherTimer _timer = new();
    private readonly DispatcherTimer _sessionsWatch = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly HashSet<string> _postponed = new(StringComparer.Ordinal);

    private UpdateWindow? _window;
    private CancellationTokenSource? _download;
    private string? _failed;
    private string? _failureReason;
    private DateTimeOffset? _next;
    private bool _checkingByItself;
    private string? _lastLogLine;
    private bool _restarted;
    private bool _restarting;
    private bool _olderLogged;

    /// <summary>Whether this copy installs updates itself.</summary>
    internal Func<bool> CanInstallHere { get; set; } = () => WatcherInstaller.CanInstall();

    internal Func<SignedRelease, string, string, Task<ServiceResponse?>> AskService { get; set; } =
        (signed, channel, installer) => ServiceClient.InstallAsync(signed, channel, installer);

    internal Func<bool?> ServiceExists { get; set; } = ServiceClient.ServiceExists;
    internal Func<bool> SystemInstalling { get; set; } = WatcherInstaller.SystemBusy;
    internal Func<string, bool> StartScript { get; set; } = WatcherInstaller.Start;
    internal Func<Version?> VersionOnDisk { get; set; } = WatcherInstaller.VersionOnDisk;

    /// <summary>Closes this copy and opens it again.</summary>
    internal Action Restart { get; set; } = () => { };

    public UpdateCoordinator(Updater updater, AppSettings settings, Action close, Func<int> openSessions, TimeProvider? clock = null)
    {
        _updater = updater;
        _settings = settings;
        _close = close;
        _openSessions = openSessions;
        _clock = clock ?? TimeProvider.System;
        SaveSettings = settings.Save;

        _sessionsWatch.Tick += (_, _) => _window?.OpenSessions(_openSessions());
    }

    public static UpdateCoordinator? Create(AppSettings settings, Action close, Func<int> openSessions)
    {
        var platform = Platforms.Current;
        if (platform is null) return null;

        var channel = Channels.IsValid(settings.UpdateChannel) ? settings.UpdateChannel : "estavel";
        var version = typeof(UpdateCoordinator).Assembly.GetName().Version ?? new Version(0, 0, 0);

        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PrilaFen/" + ReleaseCheck.Text(version));

        // A feed of our own from the configuration, but only over https or on this computer.
        var custom = Uri.TryCreate(settings.UpdateFeed, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.IsLoopback);
        var feedBase = custom ? parsed! : UpdateFeed.PublicBase;

        var updater = new Updater(http, feedBase, platform, channel, version, AppPaths.UpdatesDirectory);
        UpdateLog.Write($"atualizações: canal {channel}, de {feedBase.AbsoluteUri}");
        return new UpdateCoordinator(updater, settings, close, openSessions);
    }

    /// <summary>The release being offered now, or null.</summary>
    public ReleaseEntry? Available => _updater.Available;

    /// <summary>The version of the program running.</summary>
    public string CurrentVersion => ReleaseCheck.Text(_updater.Installed);

    public string Channel => _updater.Channel;

    /// <summary>Runs when what is on offer changes, so the title-bar alert and the menu can follow it.</summary>
    public event Action? Changed;

    /// <summary>Whether the version on offer is a mandatory one for this install.</summary>
    public bool IsMandatory(ReleaseEntry entry) => entry.IsMandatoryFor(_updater.Installed);

    /// <summary>The list of published versions.</summary>
    public Task<ReleaseHistoryDocument?> HistoryAsync() => _updater.HistoryAsync();

    /// <summary>
    /// Reports how a pending installation ended and, when automatic, starts checking for updates,
    /// shortly and then once an hour.
    /// </summary>
    public void Start(bool automatic, bool restarted = false)
    {
        _restarted = restarted;

        var pending = _settings.PendingUpdateVersion;

        if (pending is not null)
        {
            // A pending version still newer than this copy means the installation did not finish.
            var pendingVersion = ReleaseCheck.ParseVersion(pending);
            if (pendingVersion is not null && pendingVersion > _updater.Installed)
            {
                _failed = pending;
                UpdateLog.Write($"atualizações: a instalação da {pending} não terminou");
                _ = FindOutWhyAsync(pending);
            }
            else
            {
                UpdateLog.Write($"atualizações: a {CurrentVersion} foi instalada");
                _settings.AutoInstallVersion = null;
                _settings.AutoInstallAttempts = 0;
                _settings.AutoInstallLast = null;

                var notes = _settings.PendingUpdateNotes ?? [];
                RunOnce(() => ShowDone(notes), TimeSpan.FromSeconds(2));
            }

            _settings.PendingUpdateVersion = null;
            _settings.PendingUpdateNotes = null;
            _settings.PendingUpdateSince = null;
            SaveSettings();
        }

        if (!automatic) return;

        // The first check waits a little.
        _next = _clock.GetUtcNow() + FirstCheck;
        _timer.Interval = FirstCheck < Tick ? FirstCheck : Tick;
        _timer.Tick += async (_, _) => { _timer.Interval = Tick; await OnTickAsync(); };
        _timer.Start();
    }

    internal async Task OnTickAsync()
    {
        if (RestartIfOlder())
            return;

        if (!_checkingByItself && (_next is null || _clock.GetUtcNow() + TimeSpan.FromSeconds(1) >= _next.Value))
        {
            _checkingByItself = true;
            try
            {
                var check = await CheckByItselfAsync();
                Schedule(check?.Status);

                // A mandatory update that may still install by itself is tried again in a minute,
                // not in an hour.
                var available = Available;
                if (available is not null && IsMandatory(available) && _download is null && _next is not null && MayAutoInstall(available.Version))
                    _next = _clock.GetUtcNow() + TimeSpan.FromMinutes(1);
            }
            finally
            {
                _checkingByItself = false;
            }
        }
    }

    /// <summary>
    /// When the copy running is older than the one installed, it reopens from the files on
    /// the disk — but not while someone is using the program, and not a second time.
    /// </summary>
    private bool RestartIfOlder()
    {
        if (_restarting || !CanInstallHere() || VersionOnDisk() is not { } onDisk || ReleaseCheck.Normalise(onDisk) <= _updater.Installed)
            return _restarting;

        if (_restarted)
        {
            // Already reopened and still older than the installed one: said once.
            if (!_olderLogged)
            {
                _olderLogged = true;
                UpdateLog.Write($"atualizações: mesmo reiniciada, esta cópia ({CurrentVersion}) é mais antiga do que a instalada ({ReleaseCheck.Text(onDisk)}); não se reinicia outra vez");
            }

            return false;
        }

        if (_openSessions() > 0) return false;

        _restarting = true;
        UpdateLog.Write($"atualizações: esta cópia é a {CurrentVersion} e a instalada é a {ReleaseCheck.Text(onDisk)}; a reiniciar nela");
        Restart();
        return true;
    }

    /// <summary>
    /// How long to leave until the next check, by how that one went: shorter when the server
    /// could not be reached.
    /// </summary>
    public static TimeSpan WaitAfter(CheckStatus? status) =>
        status == CheckStatus.Unreachable ? AfterFailure : Interval;

    /// <summary>
    /// Sets the next check, when checks run by themselves.
    /// </summary>
    private void Schedule(CheckStatus? status)
    {
        if (_next is not null)
            _next = _clock.GetUtcNow() + WaitAfter(status);
    }

    public async void CheckNow()
    {
        var existing = _window;

        if (existing?.Current is UpdateWindow.Mode.Checking or UpdateWindow.Mode.Downloading)
        {
            Bring(existing);
            return;
        }

        var window = Window();
        window.Checking(CurrentVersion);
        Bring(window);

        var result = await CheckAsync();
        Schedule(result.Status);
        if (ReferenceEquals(_window, window))
            Show(window, result);
    }

    /// <summary>Opens the window on the release already known, from the title bar alert, and fetches it otherwise.</summary>
    public void ShowAvailable()
    {
        var available = Available;
        if (available is null)
        {
            CheckNow();
            return;
        }

        var window = Window();
        if (window.Current is not (UpdateWindow.Mode.Checking or UpdateWindow.Mode.Downloading))
            ShowAvailable(window, available);
        Bring(window);
    }

    /// <summary>A check made by the timer; it shows the window when there is something to offer.</summary>
    private async Task<CheckResult?> CheckByItselfAsync()
    {
        if (_download is not null) return null;

        var result = await CheckAsync();

        if (result.Status != CheckStatus.Available || Available is not { } entry)
            return result;

        // A version left for later stays quiet, unless its installation failed or it is mandatory.
        if (_postponed.Contains(entry.Version) && _failed != entry.Version && !IsMandatory(entry))
            return result;

        if (_window is { } open)
        {
            if (open.Current is not (UpdateWindow.Mode.Checking or UpdateWindow.Mode.Downloading))
                Show(open, result);
            return result;
        }
        else
        {
            var window = Window();
            Show(window, result);
            Bring(window);
        }

        return result;
    }

    private void ShowAvailable(UpdateWindow window, ReleaseEntry entry)
    {
        var mandatory = IsMandatory(entry);

        window.Available(entry, CurrentVersion, mandatory, _failed, WhyNotInstall(), _failureReason);
        window.OpenSessions(_openSessions());

        if (mandatory && WhyNotInstall() is null)
        {
            if (_openSessions() > 0) return;
            if (_download is not null) return; // a manual installation is already under way

            if (!MayAutoInstall(entry.Version))
            {
                UpdateLog.Write($"atualizações: a {entry.Version} não se instala sozinha agora (já se tentou {_settings.AutoInstallAttempts} vez(es))");

                return;
            }

            CountAutoAttempt(entry.Version);
            UpdateLog.Write($"atualizações: a instalar a {entry.Version} sozinha (obrigatória)");
            _ = InstallAsync(window);
        }
    }

    /// <summary>
    /// Whether a mandatory update may be installed by itself now: at most AutoAttempts times a
    /// version, and not straight after the previous attempt.
    /// </summary>
    internal bool MayAutoInstall(string version)
    {
        if (_settings.AutoInstallVersion != version)
            return true;

        if (_settings.AutoInstallAttempts >= AutoAttempts)
            return false;

        return _settings.AutoInstallLast is not { } last
            || _clock.GetUtcNow() - last >= BetweenAutoAttempts;
    }

    internal void CountAutoAttempt(string version)
    {
        if (_settings.AutoInstallVersion != version)
        {
            _settings.AutoInstallVersion = version;
            _settings.AutoInstallAttempts = 0;
        }

        _settings.AutoInstallAttempts++;
        _settings.AutoInstallLast = _clock.GetUtcNow();
        SaveSettings();
    }

    /// <summary>
    /// Said once, from the first opportunity — unless a window is already open.
    /// </summary>
    private void ShowDone(IReadOnlyList<string> notes)
    {
        if (_window is not null) return;

        var window = Window();
        window.Done(CurrentVersion, notes);
        Bring(window);
    }

    /// <summary>
    /// Finds out why an installation did not finish: first from the service's last result, then
    /// from the result file the installer script leaves.
    /// </summary>
    private async Task FindOutWhyAsync(string version)
    {
        int? code = null;

        var response = await ServiceClient.LastResultAsync();
        if (response is not null && response.Version == version) code = response.Code;

        code ??= WatcherInstaller.ReadResult(_updater.Folder);

        if (code is { } c)
        {
            _failureReason = InstallerCodes.Reason(c);
            UpdateLog.Write($"atualizações: motivo — {_failureReason} ({c})");

            if (_window is { Current: UpdateWindow.Mode.Available } shown
                && shown.Entry is { } e && e.Version == version)
                ShowAvailable(shown, e);
        }
    }

    private async Task<CheckResult> CheckAsync()
    {
        var before = Available?.Version;

        var result = await _updater.CheckAsync();

        var line = result.Status switch
        {
            CheckStatus.Available => $"há a {result.Entry!.Version} ({_updater.Channel})",
            CheckStatus.UpToDate => $"em dia na {CurrentVersion} ({_updater.Channel})",
            CheckStatus.Rejected => "versão oferecida recusada",
            _ => "sem ligação",
        };
        var text = $"atualizações: {line}";
        if (text != _lastLogLine)
        {
            _lastLogLine = text;
            UpdateLog.Write(text);
        }

        if (Available?.Version != before)
            Changed?.Invoke();

        return result;
    }

    private void Show(UpdateWindow window, CheckResult check)
    {
        switch (check.Status)
        {
            case CheckStatus.Available:
                ShowAvailable(window, check.Entry!);
                break;

            case CheckStatus.UpToDate:
                window.UpToDate(CurrentVersion, _updater.Channel);
                break;

            case CheckStatus.Rejected:
                window.Rejected();
                break;

            default:
                window.NoConnection(check.Reason ?? "Sem ligação ao servidor de atualizações.");
                break;
        }
    }

    /// <summary>Saves the settings.</summary>
    internal Action SaveSettings { get; set; }

    private string? WhyNotInstall()
    {
        return CanInstallHere() ? null
            : "Esta cópia não está instalada no sítio do costume e não se atualiza sozinha. Instale a versão nova com o instalador.";
    }

    private UpdateWindow Window()
    {
        if (_window is not null) return _window;

        var window = new UpdateWindow(ServiceExists());

        window.InstallRequested += () => _ = InstallAsync(window);
        window.CheckRequested += CheckNow;

        window.Postponed += () =>
        {
            if (window.Entry is { } entry && _postponed.Add(entry.Version))
                UpdateLog.Write($"atualizações: a {entry.Version} fica para mais tarde");
        };

        window.CancelRequested += () => _download?.Cancel();

        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, window))
            {
                _window = null;
                _sessionsWatch.Stop();
            }
        };

        _window = window;
        _sessionsWatch.Start();
        return window;
    }

    private static void Bring(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private async Task InstallAsync(UpdateWindow window)
    {
        if (_download is not null) return;

        using var download = new CancellationTokenSource();
        _download = download;

        try
        {
            window.Downloading(0);
            var progress = new Progress<double>(fraction =>
            {
                if (window.Current == UpdateWindow.Mode.Downloading)
                    window.Downloading(fraction);
            });

            var path = await _updater.DownloadAsync(progress, download.Token);

            var entry = _updater.Available!;
            if (!await Updater.MatchesAsync(path, entry, download.Token))
                throw new UpdateException("A atualização não passou na verificação.", true);

            window.Installing();

            // Remembered before handing over, so the next start can tell whether it finished.
            _settings.PendingUpdateVersion = entry.Version;
            _settings.PendingUpdateNotes = entry.Notes.ToList();
            _settings.PendingUpdateSince = _clock.GetUtcNow();
            SaveSettings();

            // The Windows service installs it first. Answered → close and let it work. Not
            // answered while there is a service → give up for now; only without one is the
            // installer script used.
            ServiceResponse? response = null;
            if (_updater.Signed is { } signed)
                response = await AskService(signed, _updater.Channel, path);

            if (response is not null)
            {
                if (!response.Ok)
                {
                    ForgetAttempt();
                    ShowError(window, response.Reason ?? "O serviço de atualizações recusou a instalação.");
                    return;
                }

                UpdateLog.Write($"atualizações: o serviço instala a {entry.Version}; a fechar");
                _close();
                return;
            }

            if (ServiceExists() != false)
            {
                ForgetAttempt();
                UpdateLog.Write($"atualizações: o serviço de atualizações não respondeu; a {entry.Version} não se instala agora");
                ShowError(window, "O serviço de atualizações não respondeu. Tente de novo daqui a pouco.");
                return;
            }

            // Another installation running on this computer would hold the installer up.
            if (SystemInstalling())
            {
                ForgetAttempt();
                UpdateLog.Write($"atualizações: outra instalação a decorrer; a {entry.Version} não se instala agora");
                ShowError(window, "Está a decorrer outra instalação neste computador (uma atualização do Windows, por exemplo). Tente de novo daqui a pouco.");
                return;
            }

            if (!StartScript(path))
            {
                ForgetAttempt();
                ShowError(window, "Não foi possível iniciar a instalação.");
                return;
            }

            UpdateLog.Write($"atualizações: a fechar para instalar a {entry.Version}");
            _close();
        }
        catch (UpdateException ex)
        {
            UpdateLog.Write($"atualizações: {ex.Message}");
            ShowError(window, ex.Message);
        }
        catch (OperationCanceledException)
        {
            window.Error("Descarga cancelada.");
        }
        finally
        {
            _download = null;
        }
    }

    private static void ShowError(UpdateWindow window, string message)
    {
        window.Error(message);
        Bring(window);
    }

    /// <summary>
    /// Forgets the pending installation, when it could not be handed over.</summary>
    private void ForgetAttempt()
    {
        _settings.PendingUpdateVersion = null;
        _settings.PendingUpdateNotes = null;
        _settings.PendingUpdateSince = null;
        SaveSettings();
    }

    private static void RunOnce(Action action, TimeSpan delay)
    {
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }
}
