/*
 * Builds the validation tab: an invoice file picker, a configuration picker plus paste box, a time
 * zone select and a Validate button. Handlers write straight into the shared State, and the markup
 * is rebuilt from State on each render. Validate passes the file content, configuration JSON and
 * time zone to FileValidator.Validate and stores the result through SetReport. The report and the
 * checklist coverage are shown only while Submission.IsCurrent(State) holds. Otherwise a
 * stale-result banner replaces the report and the checklist gets no coverage.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

public class ValidateTab : TabBase {
    /// <summary>
    /// The old file and report are cleared before reading. If ReadUnlessResetAsync returns null,
    /// the tab stays empty instead of showing the previous file with a new name.
    /// </summary>
    private Task OnFile(InputFileChangeEventArgs e) => Run(async () => {
        State.FileName = null;
        State.FileContent = null;
        State.SetReport(null);
        var content = await State.ReadUnlessResetAsync(e.File);
        if (content == null) return;
        State.FileContent = content;
        State.FileName = e.File.Name;
    });

    /// <summary>
    /// Unlike OnFile, nothing is cleared first, so a null read keeps the previous configuration in
    /// place.
    /// </summary>
    private Task OnConfigFile(InputFileChangeEventArgs e) => Run(async () => {
        var content = await State.ReadUnlessResetAsync(e.File);
        if (content == null) return;
        State.ConfigJson = content;
        State.ConfigFileName = e.File.Name;
    });

    /// <summary>
    /// This performs the same reset that OnFile does before reading a new file.
    /// </summary>
    private void ClearFile() {
        State.FileName = null;
        State.FileContent = null;
        State.SetReport(null);
    }

    /// <summary>
    /// The configuration is reset to an empty string, not null. The button's IsNullOrWhiteSpace
    /// check still treats it as missing.
    /// </summary>
    private void ClearConfig() {
        State.ConfigJson = "";
        State.ConfigFileName = null;
    }

    private Task Validate() => Run(() => {
        // A blank or whitespace-only selection becomes null. Any other value is passed on with its
        // surrounding spaces trimmed.
        var timeZoneId = string.IsNullOrWhiteSpace(State.TimeZoneId) ? null : State.TimeZoneId.Trim();
        // Validation runs synchronously inside Run, which is why a completed task is returned.
        State.SetReport(FileValidator.Validate(State.FileContent, State.ConfigJson, timeZoneId));
        return Task.CompletedTask;
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.AddMarkupContent(0, "<p class=\"muted\">Check a vendor file and its configuration against the import rules.</p>\r\n\r\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "grid");

        builder.OpenElement(3, "section");
        builder.AddMarkupContent(4, "<h3>Invoice file</h3>\r\n        ");
        builder.OpenComponent<FilePicker>(5);
        builder.AddComponentParameter(6, "Accept", ".csv,.txt,text/*");
        builder.AddComponentParameter(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFile));
        builder.AddComponentParameter(8, "OnClear", EventCallback.Factory.Create(this, ClearFile));
        // N0 adds group separators from the current culture. For example, 12345 characters shows
        // as "(12,345 characters)" in an English culture.
        var fileLabel = State.FileName != null
            ? $"{State.FileName} ({State.FileContent?.Length:N0} characters)"
            : null;
        builder.AddComponentParameter(9, "FileName", fileLabel);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "section");
        builder.AddMarkupContent(12, "<h3>Configuration</h3>\r\n        ");
        builder.OpenComponent<FilePicker>(13);
        builder.AddComponentParameter(14, "Accept", ".json,application/json");
        builder.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnConfigFile));
        builder.AddComponentParameter(16, "OnClear", EventCallback.Factory.Create(this, ClearConfig));
        builder.AddComponentParameter(17, "FileName", State.ConfigFileName);
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "textarea");
        builder.AddAttribute(20, "rows", "10");
        builder.AddAttribute(21, "spellcheck", "false");
        builder.AddAttribute(22, "placeholder", "...or paste the configuration JSON here");
        // These three calls form a two-way binding. The value is formatted from State, each
        // keystroke writes back through the oninput binder, and SetUpdatesAttributeName tells the
        // renderer that the element itself updates "value".
        builder.AddAttribute(23, "value", BindConverter.FormatValue(State.ConfigJson));
        builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, value => State.ConfigJson = value, State.ConfigJson));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(25, "\r\n\r\n");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "row");
        builder.OpenElement(28, "label");
        builder.AddMarkupContent(29, "Time zone (optional)\r\n        ");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "value", BindConverter.FormatValue(State.TimeZoneId));
        // The select uses onchange, so State.TimeZoneId changes only when a new option is picked.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => State.TimeZoneId = value, State.TimeZoneId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "(none, dates are not converted)");
        builder.CloseElement();
        // Sequence numbers 36 to 38 repeat on every loop pass, which keeps them constant per
        // position as the renderer's diffing expects.
        foreach (var option in TimeZoneOptions.All) {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", option.Value);
            builder.AddContent(38, option.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n    ");
        builder.AddMarkupContent(40, "<span class=\"muted small\">This normally comes from the Bluebell site setting.</span>");
        builder.CloseElement();

        builder.AddMarkupContent(41, "\r\n\r\n");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "row");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "primary");
        // Validate stays disabled while an operation is running, when no invoice content has been
        // read, or when the configuration is blank.
        builder.AddAttribute(46, "disabled", Busy || State.FileContent == null || string.IsNullOrWhiteSpace(State.ConfigJson));
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Validate));
        builder.AddContent(48, "Validate");
        builder.CloseElement();
        builder.CloseElement();

        if (Error != null) {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "banner fail");
            builder.AddContent(51, Error);
            builder.CloseElement();
        }

        var report = State.Report;
        if (report != null) {
            // A stored report is hidden once the inputs no longer match what Submission recorded.
            // This prevents showing results for a different file, configuration or time zone.
            if (Submission.IsCurrent(State)) {
                builder.OpenComponent<ReportView>(52);
                builder.AddComponentParameter(53, "Report", report);
                builder.CloseComponent();
            } else {
                builder.AddMarkupContent(54, "<div class=\"banner warn\">This result is out of date: the file, configuration or time zone changed since it was validated. Validate again.</div>");
            }
        }

        builder.AddMarkupContent(55, "<h3>Test file checklist</h3>\r\n");
        builder.OpenElement(56, "p");
        builder.AddAttribute(57, "class", "muted small");
        builder.AddContent(58, "A good test file covers these cases. See the ");
        builder.OpenComponent<DocsLink>(59);
        builder.CloseComponent();
        builder.AddContent(60, ".");
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n");
        builder.OpenComponent<TestFileChecklist>(62);
        // Stale coverage is replaced by null, so every checklist badge falls back to "not checked
        // yet".
        builder.AddComponentParameter(63, "Coverage", Submission.IsCurrent(State) ? State.Report?.Coverage : null);
        builder.AddComponentParameter(64, "Compact", true);
        builder.CloseComponent();
    }
}
