using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace RenveNex.Desktop.Services;

/// <summary>
/// Copiar um valor para a área de transferência, opcionalmente limpando-a
/// passados N segundos. Serve para senhas e tokens — é copiar para colar num
/// campo, depois deixar de lá ficar.
///
/// A limpeza só atua se a área de transferência ainda tiver o valor que a
/// própria aplicação colocou — nunca apaga o trabalho de utilizador nenhum
/// que tenha copiado outra coisa entretanto.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>Copia <paramref name="value"/> e, passados <paramref name="clearAfterSeconds"/>,
    /// limpa-o se ainda lá estiver.</summary>
    public static async Task CopyTransientAsync(Control anchor, string value, int clearAfterSeconds)
    {
        // A missing top level or clipboard makes the copy a silent no-op, and nothing is
        // scheduled.
        var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
        if (clipboard is null) return;
        try { await clipboard.SetTextAsync(value); }
        catch (Exception) { return; }
        // Zero or a negative delay means the value stays copied and no timer is created.
        if (clearAfterSeconds <= 0) return;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(clearAfterSeconds) };
        timer.Tick += async (_, _) =>
        {
            // Stopped first so the handler runs only once, even though it awaits the clipboard
            // before finishing.
            timer.Stop();
            try
            {
                // Cleared only on an exact match, so text the user copied since then is left
                // alone. Errors are swallowed because nothing awaits this handler.
                if (await clipboard.TryGetTextAsync() == value)
                    await clipboard.ClearAsync();
            }
            catch (Exception) { }
        };
        timer.Start();
    }

    /// <summary>Copia sem limpeza posterior.</summary>
    public static async Task CopyAsync(Control anchor, string value)
    {
        var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
        if (clipboard is null) return;
        try { await clipboard.SetTextAsync(value); }
        catch (Exception) { }
    }
}
