namespace DevTool.Services;

/// <summary>
/// Platform-specific desktop dialogs. Return null when cancelled.
/// </summary>
public interface IDialogs {
    /// <summary>Save text to a file the user picks, or null when cancelled.</summary>
    Task<string?> SaveTextAsync(string title, string defaultFileName, string content);

    /// <summary>A folder's full path, or null.</summary>
    Task<string?> PickFolderAsync(string title);

    /// <summary>Save raw bytes (for example a ZIP), or null when cancelled.</summary>
    Task<string?> SaveBytesAsync(string title, string defaultFileName, byte[] content);
}
