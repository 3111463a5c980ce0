/*
 * Hands text to the page's devtool.copy function and returns its boolean reply.
 */
using Microsoft.JSInterop;

namespace DevTool.Services;

public static class Clipboard
{
    public static async Task<bool> CopyAsync(IJSRuntime js, string text) =>
        await js.InvokeAsync<bool>("devtool.copy", text);
}
