/*
 * Renders a numbered checklist of six test-file cases, each with a status badge and a title. Each
 * case has a selector that reads its own status from the optional FileCoverage. StatusClass and
 * StatusText turn that status into a CSS class and a label. When Compact is false, each title also
 * shows its help text.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevTool.Components;

public class TestFileChecklist : ComponentBase {
    [Parameter] public FileCoverage? Coverage { get; set; }

    // Compact mode shows only the titles, without the help text.
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Each entry is a title, a help sentence and a selector. Through the null-conditional access,
    /// a selector returns null whenever Coverage is null.
    /// </summary>
    private static readonly Item[] Items = [
        new("Typical expenses",
            "Fuel, shipping and fees: item codes FUEL, SHIPPING or FEE with quantity 1 and the charge as the price.",
            c => c?.Expenses),
        new("Multiples of the same item on one line",
            "Use one line with the quantity, never the same item repeated as separate lines.",
            c => c?.Multiples),
        new("A return",
            "A return of an item uses a negative quantity.",
            c => c?.Returns),
        new("Weighted items (if you sell by weight)",
            "Set IsWeighted and ItemWeightedAmount.",
            c => c?.Weighted),
        new("Multiple invoices in one file (if your export does that)",
            "Include at least two invoices.",
            c => c?.MultipleInvoices),
        new("Items in the same order every time",
            "For an invoice, keep the lines in the order of the physical invoice.",
            c => c?.Order),
    ];

    /// <summary>
    /// Problem is styled the same as NotFound. Optional, CheckByHand and a null status all fall
    /// through to "neutral".
    /// </summary>
    private static string StatusClass(CoverageStatus? status) => status switch {
        CoverageStatus.Found => "found",
        CoverageStatus.NotFound or CoverageStatus.Problem => "missing",
        _ => "neutral",
    };

    /// <summary>
    /// A null status reads "not checked yet" before any coverage exists. Once coverage exists but
    /// the selector still yields null, the label is empty, so the badge shows no text.
    /// </summary>
    private static string StatusText(CoverageStatus? status, bool validated) => status switch {
        CoverageStatus.Found => "found in your file",
        CoverageStatus.NotFound => "not found yet",
        CoverageStatus.Problem => "fix needed, see the warnings",
        CoverageStatus.Optional => "optional, not found",
        CoverageStatus.CheckByHand => "check by hand",
        _ => validated ? "" : "not checked yet",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "checklist");
        foreach (var item in Items) {
            // This is evaluated once per item on every render, so the badges always follow the
            // current Coverage parameter.
            var status = item.Status(Coverage);
            builder.OpenElement(2, "li");

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "badge " + StatusClass(status));
            // The validated flag is simply whether Coverage was supplied. It decides how
            // StatusText words a null status.
            builder.AddContent(5, StatusText(status, Coverage != null));
            builder.CloseElement();

            builder.AddMarkupContent(6, "\r\n            ");

            builder.OpenElement(7, "span");
            builder.OpenElement(8, "strong");
            builder.AddContent(9, item.Title);
            builder.CloseElement();
            // Compact drops both the line break and the help span, leaving only the bold title.
            if (!Compact) {
                builder.AddMarkupContent(10, "<br>");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "muted small");
                builder.AddContent(13, item.Help);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Status is a function rather than a stored value, so the static Items table can be shared
    /// across every component instance.
    /// </summary>
    private record Item(string Title, string Help, Func<FileCoverage?, CoverageStatus?> Status);
}
