using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(RenveNex.Tests.TestApp))]

namespace RenveNex.Tests;

/// <summary>
/// The headless application the UI tests run in: the Fluent theme and the program's own
/// resource and style files, as the program's App.axaml includes them.
/// </summary>
public sealed class TestApp : Application
{
    private static readonly Uri Desktop = new("avares://RenveNex.Desktop/");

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
