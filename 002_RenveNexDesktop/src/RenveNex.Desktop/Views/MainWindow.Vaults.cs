using System;
using Avalonia.Controls;
using RenveNex.Desktop.Connections.Web;
using RenveNex.Desktop.Connections.Web.NewTab;
using Avalonia.Controls.Primitives;

namespace RenveNex.Desktop.Views;

public partial class MainWindow
{
    // Wire a newly attached tab when its content is a browser tab.
    private void OnTabAttached(TabStripItem tab, Control content)
    {
        if (content is BrowserTab b)
            WireBrowser(b, tab);
    }

    // Seed the new-tab page with this window's vault shortcuts; none while the vault is locked.
    private void SeedNewTab()
    {
        NewTabPage.Shortcuts = _session.IsUnlocked ? NewTabShortcuts.From(_session.Document) : [];
    }

    /// <summary>
    /// Empties the new-tab shortcuts and closes the vaults view, if one exists.
    /// </summary>
    private void ClearNewTab()
    {
        NewTabPage.Shortcuts = [];
        _vaults?.Close();
    }

    private void ToggleVaults(Control source)
    {
        OpenVaults();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _vaults?.Dispose();
        // The new-tab page keeps no vault shortcuts once this window has closed.
        NewTabPage.Shortcuts = [];
    }
}
