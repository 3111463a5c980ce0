using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Newtonsoft.Json;

namespace DevTool.Components;

// The Build Config tab is where a configuration is put together: start from a file or
// from a SelbeNia standard name set, set what the file looks like, decide how each
// column maps, and copy or save the resulting JSON. Validate then runs against it.
public partial class BuildConfigTab : TabBase
{
    private string _json = "";
    private string _paste = "";
    private string _draft = "";
    private ValidationReport? _report;
    private bool _editJson;
    private string? _draftError;
    private string? _generated;

    // The fields the generated configuration left unmapped, for the inference in _notesFor.
    private HashSet<string> _unmappedByGenerate = [];

    // The inference _unmappedByGenerate was computed for.
    private InferenceResult? _notesFor;

    // Loading more than this into a text area and revalidating on every change would
    // make the page sluggish.
    private const int AutoValidateLimit = 1000000;

    [Inject] private IDialogs Dialogs { get; set; } = null!;

    private ConfigForm Form => State.Form;

    // The generator's own notes, minus those about fields it left unmapped that the
    // form has mapped since. Info-level messages and notes without a field always stay.
    private IReadOnlyList<Issue> CurrentNotes(InferenceResult inference)
    {
        // The cache is keyed on the inference object itself, so the unmapped set is rebuilt only
        // when a new inference replaces the old one, not on every render.
        if (!ReferenceEquals(_notesFor, inference))
        {
            _notesFor = inference;
            // Without a generated configuration there are no unmapped fields to compare against.
            var generated = string.IsNullOrEmpty(inference.ConfigJson) ? null : ConfigForm.FromJson(inference.ConfigJson);
            _unmappedByGenerate = generated == null
                ? []
                : ConfigForm.Fields.Where(f => generated.IsMissing(f.Name)).Select(f => f.Name).ToHashSet();
        }

        // A note about a field is hidden only when Generate left that field unmapped and the form
        // maps it now.
        return inference.Issues
            .Where(i => i.Severity == IssueSeverity.Info
                || i.Field == null
                || !_unmappedByGenerate.Contains(i.Field)
                || Form.IsMissing(i.Field))
            .ToList();
    }

    protected override void OnInitialized() => Refresh();

    // A sample of what the date format resolves to, or a hint to load a file.
    private string DateSample
    {
        get
        {
            var raw = Form.FirstDateValue;
            if (raw == null) return "Load a file with a mapped invoice date to see a sample.";
            return Form.ParseDate(raw) is { } date
                ? $"Sample: '{raw}' reads as {date:yyyy-MM-dd HH:mm:ss}."
                : $"Sample: '{raw}' does not match this format.";
        }
    }

    private void Refresh()
    {
        _json = Form.ToJson();
        // While editing, the user's draft is left alone.
        if (!_editJson) _draft = _json;
        // The limit counts characters of the sample. A null report with a sample loaded is what
        // the page shows as "Validate now".
        _report = Form.SampleContent is { } sample && sample.Length <= AutoValidateLimit
            ? Form.Validate()
            : null;
    }

    private void RunValidation() => _report = Form.Validate();

    private void SetHeader(ChangeEventArgs e)
    {
        Form.HasHeader = e.Value is true;
        Refresh();
    }

    private Task CopyJson() => Copy(_json, "JSON");

    private void OnModeChanged(ChangeEventArgs e)
    {
        Form.UseNameMapping = e.Value?.ToString() == "name";
        Refresh();
    }

    private Task OnFile(InputFileChangeEventArgs e) => Run(async () =>
    {
        var content = await State.ReadUnlessResetAsync(e.File);
        // Null content leaves the form and file name unchanged.
        if (content == null) return;
        State.BuildFileName = e.File.Name;
        State.Inference = null;
        _generated = null;
        Form.SetSample(content);
        Refresh();
    });

    private void ClearSample()
    {
        Form.SetSample(null);
        State.BuildFileName = null;
        State.Inference = null;
        _generated = null;
        Refresh();
    }

    private Task Generate() => Run(async () =>
    {
        _generated = null;
        // Generate is disabled while no sample is loaded.
        var inference = ConfigInferrer.Infer(Form.SampleContent!);
        State.Inference = inference;
        // Starting from a generated configuration is starting from a file, so the
        // JSON file name from the previous method is no longer the one in use.
        State.BuildJsonFileName = null;
        // Without generated JSON the current form stays, and the issues become the error.
        if (string.IsNullOrEmpty(inference.ConfigJson))
        {
            Error = string.Join(" ", inference.Issues.Select(i => i.Message));
            return;
        }
        // The counts below read Form, which is the new form only after Replace.
        Replace(ConfigForm.FromJson(inference.ConfigJson));
        // Name the mapping decisions the generator could not make: required columns
        // left unmapped, and two columns given the same source.
        var duplicates = Form.DuplicateFields();
        var mapped = ConfigForm.Fields.Count(f => !Form.IsMissing(f.Name));
        var attention = ConfigForm.Fields.Count(f => (f.Level == FieldLevel.Required && Form.IsMissing(f.Name)) || duplicates.Contains(f.Name));
        _generated = $"Generated a configuration from {State.BuildFileName}: {mapped} columns mapped, {attention} need attention. "
            + "Check the column mapping below and the file format above.";
        // The id matches the mapping section in the markup.
        await JS.InvokeVoidAsync("devtool.scrollTo", "column-mapping");
    });

    private Task UseStandard() => Run(() =>
    {
        _generated = null;
        State.Inference = null;
        State.BuildJsonFileName = null;
        Replace(ConfigForm.FromJson(StarterFiles.StandardConfigurationJson("standard-v1", "Standard")));
        return Task.CompletedTask;
    });

    private Task OnJsonFile(InputFileChangeEventArgs e) => Run(async () =>
    {
        var content = await State.ReadUnlessResetAsync(e.File);
        if (content == null) return;
        LoadJson(content);
        // LoadJson clears Error first, so it is set here only when parsing failed, and the file
        // name is kept only on success.
        if (Error == null)
            State.BuildJsonFileName = e.File.Name;
    });

    private void LoadJson(string json)
    {
        Error = null;
        _generated = null;
        try
        {
            State.Inference = null;
            State.BuildJsonFileName = null;
            Replace(ConfigForm.FromJson(json));
        }
        catch (JsonException ex)
        {
            Error = "That is not a usable configuration: " + ex.Message;
        }
    }

    // Replacing the form keeps the sample so the column lists and validation carry over.
    private void Replace(ConfigForm form)
    {
        // The sample is copied before the swap so that Refresh validates the new form against the
        // same file.
        form.SetSample(Form.SampleContent);
        State.Form = form;
        // Edit mode must be off before Refresh, or the draft would keep the old JSON instead of
        // the new form's.
        _editJson = false;
        _draftError = null;
        Refresh();
    }

    private void OnToggleEdit(ChangeEventArgs e) => ToggleEdit(e.Value is true);

    private void ToggleEdit(bool on)
    {
        _editJson = on;
        _draft = _json;
        _draftError = null;
    }

    private void ApplyDraft()
    {
        _draftError = null;
        try
        {
            // On failure the form, the draft and edit mode all stay as they were.
            Replace(ConfigForm.FromJson(_draft));
        }
        catch (JsonException ex)
        {
            _draftError = ex.Message;
        }
    }

    private Task Save() => Run(async () =>
    {
        var path = await Dialogs.SaveTextAsync("Save configuration", "configuration.json", _json);
        if (path != null) Notice = "Saved to " + path;
    });

    private Task UseInValidate() => Run(() =>
    {
        State.FileName = State.BuildFileName;
        State.FileContent = Form.SampleContent;
        State.ConfigJson = _json;
        // The JSON comes from this tab, not a file, so no configuration file name carries over.
        State.ConfigFileName = null;
        State.SetReport(null);
        State.ActiveTab = AppTabs.Validate;
        return Task.CompletedTask;
    });
}
