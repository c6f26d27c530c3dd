using Avalonia.Headless.XUnit;
using RenveNex.Core.Updates;
using RenveNex.Desktop.Services;
using RenveNex.Desktop.Updates;
using RenveNex.Tests.Foundations;

namespace RenveNex.Tests.Updates;

public sealed class CoordinatorTests
{
    /// <summary>On Linux the program's own check turns updates off: no coordinator, no menu items, no timer.</summary>
    [Fact]
    public void OnLinux_ThereIsNoUpdateCoordinator()
    {
        Assert.True(OperatingSystem.IsLinux());
        Assert.Null(UpdateCoordinator.Create(new AppSettings { UpdateFeed = "http://127.0.0.1:9/" }, () => { }, () => 0));
    }

    /// <summary>
    /// The macOS path as far as this machine goes: a required release is checked, offered, downloaded,
    /// verified and handed to the service with the envelope as the feed signed it; then the app closes.
    /// </summary>
    [AvaloniaFact]
    public void RequiredRelease_IsDownloadedVerifiedAndHandedToTheService()
    {
        using var feed = new LoopbackFeed();
        var entry = LoopbackFeed.Entry("1.2.0", feed.Package) with { MinimumVersion = "1.2.0" };
        feed.Publish(entry);
        var folder = Directory.CreateTempSubdirectory("coordinator-").FullName;
        var settings = new AppSettings();
        var closed = false;
        SignedRelease? handed = null;
        var coordinator = new UpdateCoordinator(feed.Updater("1.0.0", folder), settings, () => closed = true, () => 0)
        {
            CanInstallHere = () => true,
            DaemonExists = () => true,
            SaveSettings = () => { },
            AskDaemon = (signed, channel, installer) =>
            {
                handed = signed;
                return Task.FromResult<ServiceResponse?>(new ServiceResponse(Updater.MatchesAsync(installer, entry).Result));
            },
        };

        coordinator.CheckNow();
        Ui.WaitUntil(() => closed);

        Assert.Equal(entry.ToJson(), handed!.Entry);
        Assert.Equal("1.2.0", settings.PendingUpdateVersion);
        Directory.Delete(folder, true);
    }
}
