/*
 * Renders a validation report. It counts errors and warnings from Report.Issues and shows a pass
 * or fail banner. It then passes the issues to IssuesTable and the invoices to InvoiceTable. The
 * banner's class and heading follow Report.Passed alone, not the counts.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevTool.Components;

/// <summary>A validation report: the pass or fail banner with its counts, the issues and the invoices read.</summary>
public class ReportView : ComponentBase
{
    [Parameter][EditorRequired] public ValidationReport Report { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each count scans Issues once; an issue of any other severity falls in neither count.
        var errors = Report.Issues.Count(i => i.Severity == IssueSeverity.Error);
        var warnings = Report.Issues.Count(i => i.Severity == IssueSeverity.Warning);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "banner " + (Report.Passed ? "pass" : "fail"));
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Report.Passed ? "Ready for Contoso" : "Not ready yet");
        builder.CloseElement();
        // The singular is used only for exactly one, so 0 errors and 1 warning read " 0 errors, 1
        // warning."
        builder.AddContent(4, $" {errors} {(errors == 1 ? "error" : "errors")}, {warnings} {(warnings == 1 ? "warning" : "warnings")}.");
        builder.CloseElement();
        builder.AddMarkupContent(5, "<h3>Issues</h3>");
        builder.OpenComponent<IssuesTable>(6);
        builder.AddComponentParameter(7, "Issues", Report.Issues);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "<h3>Invoices</h3>");
        builder.OpenComponent<InvoiceTable>(9);
        builder.AddComponentParameter(10, "Invoices", Report.Invoices);
        builder.CloseComponent();
    }
}
