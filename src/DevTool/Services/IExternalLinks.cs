namespace DevTool.Services;

/// <summary>Opens a URL in the user's browser.</summary>
public interface IExternalLinks {
    /// <summary>
    /// The method returns void, so the caller gets no result back from opening.
    /// </summary>
    void Open(string url);
}
