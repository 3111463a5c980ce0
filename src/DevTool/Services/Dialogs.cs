/*
 * Wraps the native dialogs of the Photino window for saving a JSON text file, saving a zip from
 * bytes, and picking a folder. Window must be assigned before any method is called, since each one
 * throws until then. When a dialog gives back no path, the method returns null and nothing is
 * written; otherwise the save methods write the content to the chosen path and return that path.
 */
using Photino.NET;

namespace DevTool.Services;

public class Dialogs : IDialogs
{
    /// <summary>
    /// Limits the save dialog to files with the json extension, and the zip dialog below to files
    /// with the zip extension.
    /// </summary>
    private static readonly (string, string[])[] JsonFilter = [("JSON", ["json"])];
    private static readonly (string, string[])[] ZipFilter = [("Zip", ["zip"])];

    public PhotinoWindow? Window { get; set; }

    public async Task<string?> SaveTextAsync(string title, string defaultFileName, string content)
    {
        if (Window is null)
        {
            throw new InvalidOperationException("The window is not ready yet.");
        }

        var path = await Window.ShowSaveFileAsync(title, null, JsonFilter, defaultFileName);
        // A null or blank path means no file was chosen, so the method returns before writing
        // anything.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        await File.WriteAllTextAsync(path, content);
        return path;
    }

    public async Task<string?> SaveBytesAsync(string title, string defaultFileName, byte[] content)
    {
        if (Window is null)
        {
            throw new InvalidOperationException("The window is not ready yet.");
        }

        var path = await Window.ShowSaveFileAsync(title, null, ZipFilter, defaultFileName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        await File.WriteAllBytesAsync(path, content);
        return path;
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        if (Window is null)
        {
            throw new InvalidOperationException("The window is not ready yet.");
        }

        var paths = await Window.ShowOpenFolderAsync(title, null, false);
        // Multi-select is off, so at most one folder comes back; an empty or null result gives
        // null.
        return paths is { Length: > 0 } ? paths[0] : null;
    }
}
