/*
 * Tests PromptWindow.AskAsync from start to finish: the returned task completes with the typed
 * text when Enter is pressed and with null when Cancel is clicked. The dialog is found among the
 * owner's owned windows right after the call, and WaitUntil pumps the dispatcher until the task
 * completes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Headless;
using RenveNex.Desktop.Views;

namespace RenveNex.Tests.Foundations;

public class PromptWindowTests
{
    [AvaloniaFact]
    public void Ask_returns_the_typed_text_and_nothing_on_cancel()
    {
        var owner = new Window();
        owner.Show();

        var asked = PromptWindow.AskAsync(owner, "Nova pasta", "Nome da pasta", "Antiga");
        var dialog = owner.OwnedWindows.OfType<PromptWindow>().Single();
        var box = Ui.Find<TextBox>(dialog, "InputBox");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The initial value is shown selected, so the typed text replaces it instead of being
        // appended to it.
        Assert.Equal("Antiga", box.SelectedText);
        Ui.Type(dialog, box, "Servidores");
        dialog.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Ui.WaitUntil(() => asked.IsCompleted);
        Assert.Equal("Servidores", asked.Result);

        var cancelled = PromptWindow.AskAsync(owner, "Nova pasta", "Nome da pasta");
        dialog = owner.OwnedWindows.OfType<PromptWindow>().Single();
        Ui.Type(dialog, Ui.Find<TextBox>(dialog, "InputBox"), "Ignorada");
        Ui.Click(dialog, Ui.ButtonWith(dialog, "Cancelar"));
        Ui.WaitUntil(() => cancelled.IsCompleted);
        Assert.Null(cancelled.Result);
    }
}
