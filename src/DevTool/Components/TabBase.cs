using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace DevTool.Components;

/// <summary>Gives the tabs shared state (<see cref="State"/>), JavaScript interop (<see cref="JS"/>)
/// and the run/clipboard feedback (<see cref="Error"/>, <see cref="Notice"/>, <see cref="Busy"/>).</summary>
public abstract class TabBase : ComponentBase
{
    [Inject] protected AppState State { get; set; } = null!;
    [Inject] protected IJSRuntime JS { get; set; } = null!;

    protected string? Error { get; set; }
    protected string? Notice { get; set; }
    protected bool Busy { get; set; }

    /// <summary>Runs an action, resetting messages first and reporting any failure.</summary>
    protected async Task Run(Func<Task> action)
    {
        // Cleared before the action so feedback from an earlier run never lingers beside the new
        // result.
        Error = null;
        Notice = null;
        Busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Only the message is shown. Busy is reset in finally even when the action throws.
            Error = "Something went wrong: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Copies text to the clipboard, or notes the failure if the platform wouldn't.</summary>
    protected async Task Copy(string text, string what)
    {
        await Run(async () =>
        {
            // False means the platform refused; an interop exception instead becomes Error through
            // Run.
            var copied = await Clipboard.CopyAsync(JS, text);
            Notice = copied
                ? what + " copied to the clipboard."
                : "Copying is not available. Select the text and copy it manually.";
        });
    }
}
