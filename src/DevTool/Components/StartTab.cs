/*
 * Renders a five-step start page that walks the user from reading the specification to submitting
 * a passing file, reading shared AppState on each render. Navigation buttons pass an AppTabs
 * constant to Go, which writes it into State.ActiveTab. The specification button goes through the
 * injected IExternalLinks instead. Steps three and five depend on State.Report: the checklist gets
 * its coverage, and the last step turns the report into a pass or fail summary with error and
 * warning counts. Until a report exists, both steps show their empty form, and the submit button
 * appears only once the report has passed.
 */
using System.Linq;
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

/// <summary>
/// Renders entirely through BuildRenderTree. The integer passed with each element, attribute or
/// text is its sequence number, which the renderer uses to match frames between renders. Each
/// number must stay tied to one source position and keep increasing through the method, including
/// across the if and else branches at step five.
/// </summary>
public class StartTab : ComponentBase
{
    /// <summary>
    /// Opens outside addresses; in this component it is used only by the step one button for the
    /// specification.
    /// </summary>
    [Inject] IExternalLinks Links { get; set; }
    /// <summary>
    /// Shared application state: read for the report, file name and coverage, and written by Go to
    /// switch tabs.
    /// </summary>
    [Inject] AppState State { get; set; }

    /// <summary>
    /// Stores the tab name exactly as given.
    /// </summary>
    private void Go(string tab) => State.ActiveTab = tab;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "p");
        __builder.AddAttribute(1, "class", "muted");
        __builder.AddContent(2, "Follow these steps to get a file that works with Contoso. The details of every column are in the ");
        __builder.OpenComponent<DevTool.Components.DocsLink>(3);
        __builder.CloseComponent();
        __builder.AddContent(4, ".");
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n\r\n");

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "steps");

        __builder.OpenElement(8, "section");
        __builder.AddAttribute(9, "class", "step");
        __builder.AddMarkupContent(10, "<span class=\"step-number\">1</span>\r\n        ");
        __builder.OpenElement(11, "div");
        __builder.AddMarkupContent(12, "<h3>Read the file specification</h3>\r\n            ");
        __builder.AddMarkupContent(13, "<p>It explains every column and rule. Skim it once before you start.</p>\r\n            ");
        __builder.OpenElement(14, "button");
        __builder.AddAttribute(15, "class", "primary");
        // Creating the callback with this as receiver ties it to the component, so the component
        // re-renders after the click is handled.
        __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Links.Open(ExternalLinks.SpecUrl)));
        __builder.AddContent(17, "Open the specification");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n\r\n    ");

        __builder.OpenElement(19, "section");
        __builder.AddAttribute(20, "class", "step");
        __builder.AddMarkupContent(21, "<span class=\"step-number\">2</span>\r\n        ");
        __builder.OpenElement(22, "div");
        __builder.AddMarkupContent(23, "<h3>Get a starting configuration</h3>\r\n            ");
        __builder.AddMarkupContent(24, "<p>The configuration tells Contoso which column is which. Pick the one that fits you.</p>\r\n            ");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "grid");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "choice");
        // A new export leads to Starter files, while an existing export leads to Build config, the
        // same tab the second step four button opens.
        __builder.AddMarkupContent(29, "<strong>I'm building a new export</strong>\r\n                    ");
        __builder.AddMarkupContent(30, "<p>Use the standard layout. It comes with a sample file.</p>\r\n                    ");
        __builder.OpenElement(31, "button");
        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Go(AppTabs.StarterFiles)));
        __builder.AddContent(33, "Go to Starter files");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n                ");
        __builder.OpenElement(35, "div");
        __builder.AddAttribute(36, "class", "choice");
        __builder.AddMarkupContent(37, "<strong>I already have an export</strong>\r\n                    ");
        __builder.AddMarkupContent(38, "<p>Load a sample file. The tool builds a configuration and a report.</p>\r\n                    ");
        __builder.OpenElement(39, "button");
        __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Go(AppTabs.BuildConfig)));
        __builder.AddContent(41, "Go to Build config");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n\r\n    ");

        __builder.OpenElement(43, "section");
        __builder.AddAttribute(44, "class", "step");
        __builder.AddMarkupContent(45, "<span class=\"step-number\">3</span>\r\n        ");
        __builder.OpenElement(46, "div");
        __builder.AddMarkupContent(47, "<h3>Make a test file that covers these cases</h3>\r\n            ");
        __builder.AddMarkupContent(48, "<p>Put each case in your test file. Validate shows which ones it finds.</p>\r\n            ");
        __builder.OpenComponent<DevTool.Components.TestFileChecklist>(49);
        // Because of the null-conditional access, the checklist receives null until a validation
        // report exists, not an empty coverage value.
        __builder.AddComponentParameter(50, "Coverage", State.Report?.Coverage);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n\r\n    ");

        __builder.OpenElement(52, "section");
        __builder.AddAttribute(53, "class", "step");
        __builder.AddMarkupContent(54, "<span class=\"step-number\">4</span>\r\n        ");
        __builder.OpenElement(55, "div");
        __builder.AddMarkupContent(56, "<h3>Check your file and fix what's reported</h3>\r\n            ");
        __builder.AddMarkupContent(57, "<p>Validate your test file with your configuration. Change the configuration in Build config, or the file. Repeat until you see \"Ready for Contoso\" and no errors.</p>\r\n            ");
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "class", "row");
        __builder.OpenElement(60, "button");
        __builder.AddAttribute(61, "class", "primary");
        __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Go(AppTabs.Validate)));
        __builder.AddContent(63, "Go to Validate");
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n                ");
        __builder.OpenElement(65, "button");
        __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Go(AppTabs.BuildConfig)));
        __builder.AddContent(67, "Go to Build config");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\r\n\r\n    ");

        __builder.OpenElement(69, "section");
        __builder.AddAttribute(70, "class", "step");
        __builder.AddMarkupContent(71, "<span class=\"step-number\">5</span>\r\n        ");
        __builder.OpenElement(72, "div");
        __builder.AddMarkupContent(73, "<h3>Done when every test file passes</h3>");

        // The report is read into a local once, so the null check, the counts and the submit
        // decision all use the same object for this render.
        var report = State.Report;
        // With no report yet, only an info banner is shown: no counts and no submit button.
        if (report is null)
        {
            __builder.AddMarkupContent(74, "<div class=\"banner info\">Not checked yet. Run Validate on a test file.</div>");
        }
        else
        {
            // Counts come from the issue list by severity, and an issue of any other severity is
            // in neither count. Example: issues Error, Warning, Warning give errors 1 and warnings
            // 2.
            int errors = report.Issues.Count(i => i.Severity == IssueSeverity.Error);
            int warnings = report.Issues.Count(i => i.Severity == IssueSeverity.Warning);

            __builder.OpenElement(75, "div");
            // The banner style follows report.Passed rather than the counts, so the pass or fail
            // look is whatever the report decided.
            __builder.AddAttribute(76, "class", "banner " + (report.Passed ? "pass" : "fail"));
            __builder.OpenElement(77, "strong");
            __builder.AddContent(78, report.Passed ? "Passed" : "Failed");
            __builder.CloseElement();
            __builder.AddMarkupContent(79, "\r\n                    ");
            __builder.OpenElement(80, "span");
            // Builds a line such as "1 error, 2 warnings in invoice.csv". Each noun is singular
            // only when its count is exactly 1, so a count of 0 reads "0 errors".
            __builder.AddContent(81, errors);
            __builder.AddContent(82, " ");
            __builder.AddContent(83, errors == 1 ? "error" : "errors");
            __builder.AddContent(84, ", ");
            __builder.AddContent(85, warnings);
            __builder.AddContent(86, " ");
            __builder.AddContent(87, warnings == 1 ? "warning" : "warnings");
            __builder.AddContent(88, " in ");
            // Falls back to "your file" when no file name is stored in state.
            __builder.AddContent(89, State.FileName ?? "your file");
            __builder.CloseElement();
            __builder.CloseElement();

            // Submitting is offered only for a passed report; a failed report shows the summary
            // alone.
            if (report.Passed)
            {
                __builder.AddMarkupContent(90, "<p>This file passes. Keep the configuration JSON and your test files.</p>\r\n                    ");
                __builder.OpenElement(91, "button");
                __builder.AddAttribute(92, "class", "primary");
                __builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Go(AppTabs.Submit)));
                __builder.AddContent(94, "Submit for certification");
                __builder.CloseElement();
            }
        }

        // This closing paragraph sits outside the report branch, so it appears whether or not a
        // report exists.
        __builder.AddMarkupContent(95, "<p class=\"muted small\">Check every test file this way, then submit your passing file and configuration to Contoso from the Submit for certification tab.</p>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
