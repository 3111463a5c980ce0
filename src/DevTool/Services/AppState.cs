using Microsoft.AspNetCore.Components.Forms;

namespace DevTool.Services;

/// <summary>
/// The labels also serve as the tab identifiers that ActiveTab holds.
/// </summary>
public static class AppTabs
{
    public const string Start = "Start here";
    public const string Validate = "Validate";
    public const string BuildConfig = "Build config";
    public const string StarterFiles = "Starter files";
    public const string Submit = "Submit for certification";

    public static readonly IReadOnlyList<string> All =
        [Start, Validate, BuildConfig, StarterFiles, Submit];
}

// One instance for the whole app. Components that share it re-render when it
// changes, so they can show the same tab.
public class AppState
{
    // An invoice file or a configuration is never legitimately larger than
    // this, so anything bigger is the wrong file picked by mistake, and
    // rejecting it keeps a large file from filling the tool's memory.
    public const long MaxFileBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Raised only by setting ActiveTab and by Reset. Setting other properties does not raise it.
    /// </summary>
    public event Action? Changed;

    public string? FileName { get; set; }
    public string? FileContent { get; set; }

    public string? ConfigFileName { get; set; }
    public string ConfigJson { get; set; } = "";
    public string TimeZoneId { get; set; } = "";

    public ValidationReport? Report { get; private set; }

    // The inputs the current report was made from. Editing the configuration,
    // loading a new file, or changing the time zone afterwards changes the
    // fingerprint, and the email refuses to attach a report that no longer
    // matches what it would validate now.
    public string? ValidatedFingerprint { get; private set; }

    // Setting the report stamps the inputs it was made from, so there is no
    // way to set one without it.
    public void SetReport(ValidationReport? report)
    {
        Report = report;
        // The fingerprint is taken from the current FileContent, ConfigJson and TimeZoneId, so
        // they must already hold the validated inputs.
        ValidatedFingerprint = report is null ? null : Submission.Fingerprint(FileContent, ConfigJson, TimeZoneId);
    }

    // What Submit sends. It lives on the state, and not on the page, so the
    // submit tab's validation follows Clear all and a new file.
    public SubmissionForm SubmitForm { get; private set; } = new();

    // Build config keeps its own inputs, and survives Validate.
    public ConfigForm Form { get; set; } = ConfigForm.FromJson(StarterFiles.StandardConfigurationJson());
    public string? BuildFileName { get; set; }
    public string? BuildJsonFileName { get; set; }
    public InferenceResult? Inference { get; set; }

    public string StarterKey { get; set; } = "standard-v1";
    public string StarterName { get; set; } = "Standard";

    private string _activeTab = AppTabs.Start;
    public string ActiveTab
    {
        get => _activeTab;
        // Raised on every set, even when the value does not change.
        set { _activeTab = value; Changed?.Invoke(); }
    }

    // Bumped by Reset, so a file read that began before the reset discards
    // its result instead of loading a file the user just cleared out.
    public int ResetCount { get; private set; }

    /// <summary>
    /// Puts every input back to its startup value. It sets _activeTab directly so Changed fires
    /// only once, at the end.
    /// </summary>
    public void Reset()
    {
        FileName = null;
        FileContent = null;
        ConfigJson = "";
        ConfigFileName = null;
        TimeZoneId = "";
        SetReport(null);
        SubmitForm = new();
        BuildFileName = null;
        BuildJsonFileName = null;
        Form = ConfigForm.FromJson(StarterFiles.StandardConfigurationJson());
        Inference = null;
        StarterKey = "standard-v1";
        StarterName = "Standard";
        ResetCount++;
        _activeTab = AppTabs.Start;
        Changed?.Invoke();
    }

    // Reads a file from the browser, or null if Reset ran while it was
    // being read.
    public async Task<string?> ReadUnlessResetAsync(IBrowserFile file)
    {
        // Captured before the await, so a Reset during the read is seen afterwards.
        var resetCount = ResetCount;
        var content = await ReadTextAsync(file);
        return resetCount == ResetCount ? content : null;
    }

    // Text, not a stream, so every reader on the pages decodes the same bytes
    // the same way; the stream is disposed either path, on success or failure.
    public static async Task<string> ReadTextAsync(IBrowserFile file)
    {
        // Reading fails if the file is larger than MaxFileBytes.
        await using var stream = file.OpenReadStream(MaxFileBytes);
        // With no byte order mark, the text is read as UTF-8. A UTF-16 or UTF-32 mark switches the
        // decoding.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync();
    }
}
