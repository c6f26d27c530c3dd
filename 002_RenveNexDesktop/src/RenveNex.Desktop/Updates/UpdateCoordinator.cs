using System.Globalization;
using Avalonia.Controls;
using Avalonia.Threading;
using RenveNex.Core.Updates;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// Owns the update lifecycle for the app: when to look, what to show,
/// how to install. All UI work lives here so <see cref="Updater"/> stays test-able.
/// </summary>
public sealed class UpdateCoordinator
{
  // Privates
  private readonly Updater _updater;
  private readonly AppSettings _settings;
  private readonly Action _close;
  private readonly Func<int> _openSessions;
  private readonly DispatcherTimer _sessionsWatch = new()
  {
    Interval = TimeSpan.FromSeconds(2)
  };
  private readonly TimeProvider _clock;
  private readonly DispatcherTimer _timer = new();
  private UpdateWindow? _window;
  private CancellationTokenSource? _download;

  /// <summary>The version whose installation did not finish here last time, if any.</summary>
  private string? _failed;

  /// <summary>Why the installation of <see cref="_failed"/> did not finish, once known.</summary>
  private string? _failureReason;

  /// <summary>An older startup finds a newer copy of itself: it restarts on it instead of looking.</summary>
  private bool _restarting;

  /// <summary>
  /// Taken on the way up, so the newer copy does the same and does not restart again.
  /// </summary>
  private bool _restarted;

  /// <summary>
  /// Whether the fact that this copy is older has been logged. Once per run, not once
  /// per check.
  /// </summary>
  private bool _olderLogged;

  /// <summary>When the next background check is due; null while checks come only by hand.</summary>
  private DateTimeOffset? _next;

  /// <summary>
  /// Whether a background check is under way, so the timer does not start a second one.
  /// </summary>
  private bool _checkingByItself;

  /// <summary>
  /// The last outcome that was written to the log, so a check that keeps coming to
  /// the same result does not fill it up every hour.
  /// </summary>
  private string? _lastLogLine;

  /// <summary>"Keep working": this version is left out of the automatic reoffer.</summary>
  private readonly HashSet<string> _postponed = new(StringComparer.Ordinal);

  /// <summary>True when the installation runs under /Applications.</summary>
  internal Func<bool> CanInstallHere { get; set; } = () => PasswordInstaller.CanInstall();
  internal Func<RenveNex.Core.Updates.SignedRelease, string, string, Task<ServiceResponse?>> AskDaemon
    { get; set; } = (signed, channel, installer) => DaemonClient.InstallAsync(signed, channel, installer);
  internal Func<bool?> DaemonExists { get; set; } = DaemonClient.DaemonExists;

  internal Func<string, bool> StartScript { get; set; } = PasswordInstaller.Start;

  public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(5);
  public static readonly TimeSpan Interval = TimeSpan.FromHours(1);
  /// <summary>How many times the same required release is installed on its own.</summary>
  public const int AutoAttempts = 3;

  /// <summary>
  /// How long to wait after an unsuccessful check before looking again.
  /// </summary>
  public static readonly TimeSpan AfterFailure = TimeSpan.FromMinutes(15);

  public static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);
  public static readonly TimeSpan BetweenAutoAttempts = TimeSpan.FromMinutes(30);
  public static readonly TimeSpan WaitBeforeShowing = TimeSpan.FromSeconds(1.5);

  internal Func<Version?> VersionOnDisk { get; set; } = PasswordInstaller.VersionOnDisk;
  /// <summary>Hands over to the newer copy <see cref="VersionOnDisk"/> finds; does nothing
  /// unless it is set.</summary>
  internal Action Restart { get; set; } = () => { };

  public UpdateCoordinator(Updater updater,
                           AppSettings settings,
                           Action close,
                           Func<int> openSessions,
                           TimeProvider? clock = null)
  {
    _updater = updater;
    _settings = settings;
    _close = close;
    _openSessions = openSessions;
    _clock = clock ?? TimeProvider.System;
    // Internal so a test can replace it with something that does not touch the disk.
    SaveSettings = settings.Save;
    _sessionsWatch.Tick += (_, _) => _window?.OpenSessions(_openSessions());
  }

  /// <summary>Null when updating does not apply here (macOS only for now).</summary>
  public static UpdateCoordinator? Create(AppSettings settings, Action close, Func<int> openSessions)
  {
    if (!OperatingSystem.IsMacOS()) return null;

    var platform = Platforms.Current;
    if (platform is null) return null;

    // A channel chosen by hand is followed as it is, whichever build this is.
    var channel = Channels.IsValid(settings.UpdateChannel) ? settings.UpdateChannel : "estavel";

    var installed = typeof(UpdateCoordinator).Assembly.GetName().Version ?? new Version(0, 0, 0);
    var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    http.DefaultRequestHeaders.UserAgent.ParseAdd($"PrilaFen/{ReleaseCheck.Text(installed)}");

    // A feed address given in the settings file is taken as it is: a tester pointing
    // at another server is allowed. A bad or empty one just falls back to the real feed.
    var feed = Uri.TryCreate(settings.UpdateFeed, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback)
      ? uri
      : UpdateFeed.PublicBase;

    var updater = new Updater(http,
                              feed,
                              platform,
                              channel,
                              installed,
                              RenveNex.Core.Storage.AppPaths.UpdatesDirectory);
    // What this run is looking at is the first thing to be able to read back when
    // something does not offer.
    UpdateLog.Write($"atualizações: canal {channel}, de {feed.AbsoluteUri}");
    return new UpdateCoordinator(updater, settings, close, openSessions);
  }

  // Events the menu listens to.
  /// <summary>Something happened to <see cref="Available"/>: an offer that was not there is, or the one that was is not any more.</summary>
  public event Action? Changed;

  /// <summary>What the last feed answered with, even one nobody asked for.</summary>
  public ReleaseEntry? Available => _updater.Available;
  public string CurrentVersion => ReleaseCheck.Text(_updater.Installed);

  /// <summary>The channel this install is following.</summary>
  public string Channel => _updater.Channel;

  /// <summary>Whether this installation has to move before it is used.</summary>
  public bool IsMandatory(ReleaseEntry entry) => entry.IsMandatoryFor(_updater.Installed);

  // --- lifecycle ----------------------------------------------------------

  /// <summary>The release history.</summary>
  public Task<ReleaseHistoryDocument?> HistoryAsync() => _updater.HistoryAsync();

  /// <param name="automatic">false when background checks are off</param>
  public void Start(bool automatic, bool restarted = false)
  {
    _restarted = restarted;

    // What an installation that did not finish was working on, if there was one.
    var were = _settings.PendingUpdateVersion;
    if (were is not null)
    {
      var got = ReleaseCheck.ParseVersion(were);
      if (got is not null && got > _updater.Installed)
      {
        // This copy started without the update.
        _failed = were;
        UpdateLog.Write($"atualizações: a instalação da {were} não terminou");
        FindOutWhyAsync(were);
      }
      else
      {
        // This copy *is* what the update installed, so the marker has done what it
        // was there for.
        UpdateLog.Write($"atualizações: a {CurrentVersion} foi instalada");
        _settings.AutoInstallVersion = null;
        _settings.AutoInstallAttempts = 0;
        _settings.AutoInstallLast = null;
        // Copied first so the window is not aimed at settings that are
        // about to be cleared two lines further on.
        var notes = _settings.PendingUpdateNotes ?? [];
        // Shortly after the start, once the main window is up.
        DispatcherTimer.RunOnce(() => ShowDone(notes), TimeSpan.FromSeconds(2));
      }
      _settings.PendingUpdateVersion = null;
      _settings.PendingUpdateNotes = null;
      _settings.PendingUpdateSince = null;
      SaveSettings();
    }

    if (!automatic) return;

    _next = _clock.GetUtcNow() + FirstCheck;
    _timer.Interval = FirstCheck < Tick ? FirstCheck : Tick;
    _timer.Tick += async (_, _) =>
    {
      _timer.Interval = Tick;
      await OnTickAsync();
    };
    _timer.Start();
  }

  /// <summary>What the timer does every <see cref="Tick"/>.</summary>
  internal async Task OnTickAsync()
  {
    if (!RestartIfOlder() && !_checkingByItself && _next is { } due
        && _clock.GetUtcNow() + TimeSpan.FromSeconds(1) >= due)
    {
      _checkingByItself = true;
      try
      {
        var result = await CheckByItselfAsync();
        Schedule(result?.Status);

        // A required update that may still install on its own is looked at again in a minute.
        if (Available is { } forced && IsMandatory(forced) && _download is null
            && _next is not null && MayAutoInstall(forced.Version))
          _next = _clock.GetUtcNow() + TimeSpan.FromMinutes(1);
      }
      finally { _checkingByItself = false; }
    }
  }

  /// <summary>
  /// Restarts on a newer copy found on disk; true while that is under way.
  /// </summary>
  private bool RestartIfOlder()
  {
    if (_restarting || !CanInstallHere()) return _restarting;

    var on_disk = VersionOnDisk();
    if (on_disk is null || ReleaseCheck.Normalise(on_disk) <= _updater.Installed)
      return false;

    if (_restarted)
    {
      if (!_olderLogged)
      {
        _olderLogged = true;
        UpdateLog.Write($"atualizações: mesmo reiniciada, esta cópia ({CurrentVersion}) é mais antiga do que a instalada ({ReleaseCheck.Text(on_disk)}); não se reinicia outra vez");
      }
      return false;
    }

    // Not while sessions are open.
    if (_openSessions() > 0) return false;

    _restarting = true;
    // This copy is not broken: it restarts on the newer build.
    UpdateLog.Write($"atualizações: esta cópia é a {CurrentVersion} e a instalada é a {ReleaseCheck.Text(on_disk)}; a reiniciar nela");
    Restart();
    return true;
  }

  /// <summary>
  /// How long to wait before the next check: <see cref="AfterFailure"/> after a failed
  /// one, <see cref="Interval"/> otherwise.
  /// </summary>
  public static TimeSpan WaitAfter(CheckStatus? status) => status is CheckStatus.NoConnection ? AfterFailure : Interval;

  private void Schedule(CheckStatus? status)
  {
    if (_next is null) return;
    _next = _clock.GetUtcNow() + WaitAfter(status);
  }

  // --- UI plumbing (the tray item and About menu items) -------------------

  public void ShowAvailable()
  {
    if (Available is not { } entry) return;
    var window = Window();
    if (window.Current is not (UpdateWindow.Mode.Downloading or UpdateWindow.Mode.Installing))
      ShowAvailable(window, entry);
    Bring(window);
  }

  // --- actions ------------------------------------------------------------

  public async void CheckNow()
  {
    var window = Window();
    if (window.Current is UpdateWindow.Mode.Downloading or UpdateWindow.Mode.Installing)
    {
      // Asking again while a download is running would otherwise replace the answer
      // and download twice.
      Bring(window);
      return;
    }

    window.Checking(CurrentVersion);

    // Started now, because most of the answers to this come back in under a second and
    // the window should show the answer rather than flash up first.
    var question = CheckAsync();

    // A check the computer answers in under a second should not flash a window up for an
    // instant; one that is going to take longer earns it.
    if (window.IsVisible || await Task.WhenAny(question, Task.Delay(WaitBeforeShowing)) != question)
      Bring(window);

    var result = await question;
    Schedule(result.Status);
    if (_window == window)
    {
      Show(window, result);
      if (!window.IsVisible) Bring(window);
    }
  }

  /// <summary>The background check.</summary>
  /// <returns>null when this one did not look: a download is under way.</returns>
  private async Task<CheckResult?> CheckByItselfAsync()
  {
    if (_download is not null) return null;

    var quietly = await CheckAsync();

    // Nothing to offer, or an offer put off for later that is neither a failed
    // install nor required.
    if (quietly.Status is not CheckStatus.Available
      || Available is not { } entry
      || (_postponed.Contains(entry.Version) && _failed != entry.Version && !IsMandatory(entry)))
    {
      return quietly;
    }

    // Something asked about directly has the window, and whatever came back is what
    // it shows.
    if (_window is { } asked)
    {
      if (asked.Current is not (UpdateWindow.Mode.Downloading or
                                UpdateWindow.Mode.Installing))
        Show(asked, quietly);
      return quietly;
    }

    var window = Window();
    Show(window, quietly);
    Bring(window);
    return quietly;
  }

  /// <summary>
  /// Shows the offer, and installs a required one on its own when it may.
  /// </summary>
  private void ShowAvailable(UpdateWindow window, ReleaseEntry entry)
  {
    var required = IsMandatory(entry);

    window.Available(entry,
                     CurrentVersion,
                     required,
                     _failed,
                     WhyNotInstall(),
                     _failureReason);
    window.OpenSessions(_openSessions());

    if (required && WhyNotInstall() is null && _openSessions() == 0 &&
        _download is null)
    {
      if (!MayAutoInstall(entry.Version))
      {
        UpdateLog.Write($"atualizações: a {entry.Version} não se instala sozinha agora (já se tentou {_settings.AutoInstallAttempts.ToString(CultureInfo.InvariantCulture)} vez(es))");
        return;
      }
      CountAutoAttempt(entry.Version);
      UpdateLog.Write($"atualizações: a instalar a {entry.Version} sozinha (obrigatória)");
      InstallAsync(window, true);
    }
  }

  /// <summary>
  /// May this specific required version be retried another unprompted time.
  /// </summary>
  internal bool MayAutoInstall(string version)
  {
    if (_settings.AutoInstallVersion != version) return true;
    if (_settings.AutoInstallAttempts >= AutoAttempts) return false;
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
  /// Shown on the copy that comes up after an update, once. Skipped when a
  /// window is already on the screen.
  /// </summary>
  private void ShowDone(IReadOnlyList<string> notes)
  {
    if (_window is not null) return;

    var window = Window();
    window.Done(CurrentVersion, notes);
    Bring(window);
  }

  /// <summary>Looks for the failure reason kept where the Installer writes it.</summary>
  private async Task FindOutWhyAsync(string version)
  {
    int? code = null;

    if (await DaemonClient.LastResultAsync() is { } last && last.Version == version)
      code = last.Code;

    // The daemon is the usual answer; without it, the Installer writes its own
    // finish down and whatever is in there is what there is.
    code ??= PasswordInstaller.ReadResult(_updater.Folder);

    if (code is { } value)
    {
      _failureReason = value == 0
        ? "o instalador terminou, mas a versão instalada não mudou"
        : $"o Installer terminou com o código {value.ToString(CultureInfo.InvariantCulture)}";
      UpdateLog.Write($"atualizações: motivo — {_failureReason}");

      // Already shown without it: the window gets the reason afterwards.
      if (_window is { Current: UpdateWindow.Mode.Available } shown &&
        shown.Entry?.Version == version)
        ShowAvailable(shown, shown.Entry);
    }
  }

  /// <summary>
  /// Asks the feed, and writes down only when what it had to say changes — otherwise an
  /// air-gapped machine's log would repeat the same failure every hour for ever.
  /// </summary>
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

    if (line != _lastLogLine)
    {
      _lastLogLine = line;
      UpdateLog.Write($"atualizações: {line}");
    }

    // What the feed answered changed Available, including to nothing at all — which
    // is what the icon needs to hear as much as the offer does.
    if (Available?.Version != before) Changed?.Invoke();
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

  /// <summary>Persistence, swappable for tests; the real one writes to disk at once.</summary>
  internal Action SaveSettings { get; set; }

  /// <summary>Null when the app may install this kind of installation itself.</summary>
  private string? WhyNotInstall() =>
    CanInstallHere() ? null
      : "Esta cópia não está em Aplicações e não se atualiza sozinha. Instale a versão nova com o instalador.";

  // --- the window ---------------------------------------------------------

  private UpdateWindow Window()
  {
    if (_window is not null) return _window;

    // The daemon looked for once per window, so the answer is not asked again when the user
    // goes to install by hand.
    var window = new UpdateWindow(DaemonExists() is not false);
    window.InstallRequested += () => InstallAsync(window);
    window.CheckRequested += CheckNow;
    window.Postponed += () =>
    {
      // "Later" is this offer being dismissed, not the feed being out of date.
      if (window.Entry is { } offered && _postponed.Add(offered.Version))
        UpdateLog.Write($"atualizações: a {offered.Version} fica para mais tarde");
    };
    window.CancelRequested += () => _download?.Cancel();
    window.Closed += (_, _) =>
    {
      if (_window == window)
      {
        _window = null;
        _sessionsWatch.Stop();
      }
    };

    _window = window;
    _sessionsWatch.Start();
    return window;
  }

  private static void Bring(Avalonia.Controls.Window window)
  {
    if (!window.IsVisible) window.Show();
    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
    window.Activate();
  }

  private async Task InstallAsync(UpdateWindow window, bool onlyThroughDaemon = false)
  {
    if (_download is not null) return;

    var cts = new CancellationTokenSource();
    try
    {
      _download = cts;
      try
      {
      window.Downloading(0);

      var progress = new Progress<double>(fraction =>
      {
        if (window.Current == UpdateWindow.Mode.Downloading) window.Downloading(fraction);
      });

      var path = await _updater.DownloadAsync(progress, cts.Token);

      // Re-checked after the bytes are on disk: what matters is what will be run,
      // not what the feed said a few minutes ago.
      var entry = _updater.Available!;
      if (!await Updater.MatchesAsync(path, entry, cts.Token))
        throw new UpdateException("A atualização não passou na verificação.");

      // "Instalando…" now, before the password prompt or the daemon.
      window.Installing();

      // Recorded before asking anyone, because after an accepted request the daemon may restart this
      // app immediately.
      _settings.PendingUpdateVersion = entry.Version;
      _settings.PendingUpdateNotes = entry.Notes.ToList();
      _settings.PendingUpdateSince = _clock.GetUtcNow();
      SaveSettings();

      // The daemon installs, when there is one that answers.
      var signed = _updater.Signed;
      if (signed is not null && await AskDaemon(signed, _updater.Channel, path) is { } answer)
      {
        if (!answer.Ok)
        {
          ForgetAttempt();
          ShowError(window, answer.Reason ?? "O serviço de atualizações recusou a instalação.");
          return;
        }

        // It restarts this app itself, on the new copy, once the installation has finished.
        UpdateLog.Write($"atualizações: o serviço instala a {entry.Version}; a fechar");
        _close();
        return;
      }

      // An install nobody asked for goes through the daemon only.
      if (onlyThroughDaemon)
      {
        ForgetAttempt();
        UpdateLog.Write($"atualizações: sem o serviço, a {entry.Version} fica à espera de quem a instale");
        ShowAvailable(window, entry);
        return;
      }

      // With the service there, only it installs; it did not answer, so nothing is
      // installed now.
      if (DaemonExists() is not false)
      {
        ForgetAttempt();
        UpdateLog.Write($"atualizações: o serviço de atualizações não respondeu; a {entry.Version} não se instala agora");
        ShowError(window, "O serviço de atualizações não respondeu. Tente de novo daqui a pouco.");
        return;
      }

      if (!StartScript(path))
      {
        ForgetAttempt();
        ShowError(window, "Não foi possível iniciar a instalação.");
        return;
      }

      // The close turns into quitting everything, which is how the running
      // copy is released so the installation can replace it.
      UpdateLog.Write($"atualizações: a fechar para instalar a {entry.Version}");
      _close();
      }
      catch (UpdateException exception)
      {
        UpdateLog.Write($"atualizações: {exception.Message}");
        ShowError(window, exception.Message);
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
    finally { cts?.Dispose(); }
  }

  private static void ShowError(UpdateWindow window, string message)
  {
    window.Error(message);
    Bring(window);
  }

  private void ForgetAttempt()
  {
    _settings.PendingUpdateVersion = null;
    _settings.PendingUpdateNotes = null;
    _settings.PendingUpdateSince = null;
    SaveSettings();
  }
}
