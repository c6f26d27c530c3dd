using Avalonia;
using Avalonia.Controls;
using RenveNex.Desktop.Views;

namespace RenveNex.Desktop.Updates;

/// <summary>
/// Adds the update items to the macOS application menu.
/// </summary>
internal static class UpdateMenu
{
  /// <summary>
  /// owner is called at click time, so the dialog uses whichever window exists then.
  /// </summary>
  public static void Attach(Application app, UpdateCoordinator updates, Func<Window?> owner)
  {
    var check = new NativeMenuItem("Verificar atualizações…");
    check.Click += (_, _) => updates.CheckNow();

    var notes = new NativeMenuItem("Novidades");
    notes.Click += (_, _) =>
    {
      var window = new ReleaseNotesWindow(updates);

      // Drawn over the app's own window while it is on the screen, or on its own
      // when it is not.
      if (owner() is { IsVisible: true } shown)
        window.ShowDialog(shown);
      else
        window.Show();
    };

    // Added to the menu the app already has rather than replacing it.
    var menu = NativeMenu.GetMenu(app) ?? [];
    // Each call appends, so attaching twice lists both items twice.
    menu.Add(check);
    menu.Add(notes);
    NativeMenu.SetMenu(app, menu);
  }
}
