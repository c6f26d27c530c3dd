using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(RenveNex.Tests.TestApp))]
// The tests share the loopback servers, the clipboard and environment variables: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveNex.Tests;

/// <summary>
/// The headless application the UI tests run in: the Fluent theme and the program's own
/// resource and style files, as the program's App.axaml includes them.
/// </summary>
public sealed class TestApp : Application
{
    private static readonly Uri Desktop = new("avares://RenveNex.Desktop/");

    /// <summary>Every test keeps its data (settings, vault, machine key) in an empty folder of its own run.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void IsolateData()
    {
        var root = Directory.CreateTempSubdirectory("renvenex-tests-").FullName;
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MCRD_DATA_DIR")))
            Environment.SetEnvironmentVariable("MCRD_DATA_DIR", Path.Combine(root, "data"));
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("XDG_STATE_HOME")))
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(root, "state"));
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Resources.MergedDictionaries.Add(new ResourceInclude(Desktop) { Source = new Uri("/Assets/Resources.axaml", UriKind.Relative) });
        Styles.Add(new FluentTheme());
        foreach (var name in new[] { "Common", "Controls", "Dialogs" })
        {
            Styles.Add(new StyleInclude(Desktop) { Source = new Uri($"/Styles/{name}.axaml", UriKind.Relative) });
        }
    }
}
