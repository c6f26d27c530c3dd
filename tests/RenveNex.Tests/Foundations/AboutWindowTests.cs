/*
 * Checks that the about window shows the product name, the version text and the folder reported by
 * AppPaths.DataDirectory, finding each TextBlock by name.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RenveNex.Core.Storage;
using RenveNex.Desktop.Views;

namespace RenveNex.Tests.Foundations;

public class AboutWindowTests
{
    [AvaloniaFact]
    public void About_shows_the_version_and_the_data_folder()
    {
        var window = new AboutWindow();
        window.Show();

        Assert.Equal("CYMENEX Connect", Ui.Find<TextBlock>(window, "ProductText").Text);
        Assert.Equal("Versão 1.0.0", Ui.Find<TextBlock>(window, "VersionText").Text);
        Assert.Equal(AppPaths.DataDirectory, Ui.Find<TextBlock>(window, "DataText").Text);
    }
}
