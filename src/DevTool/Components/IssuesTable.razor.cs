/*
 * Renders a list of issues as a table, one row per issue: a severity badge, then the line, field,
 * value and message. An empty list renders a single muted paragraph instead of an empty table.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevTool.Components;

/// <summary>The issues of a report or of the generator, one row each.</summary>
public class IssuesTable : ComponentBase
{
    /// <summary>
    /// Defaults to an empty list, so a missing parameter renders "No issues." rather than failing
    /// on null.
    /// </summary>
    [Parameter][EditorRequired] public IReadOnlyList<Issue> Issues { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Issues.Count == 0)
        {
            // The early return keeps the table's elements out of the tree entirely when there is
            // nothing to list.
            builder.AddMarkupContent(0, "<p class=\"muted\">No issues.</p>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "table-wrap");
        builder.OpenElement(3, "table");
        builder.AddMarkupContent(4, "<thead><tr><th>Severity</th><th class=\"num\">Line</th><th>Field</th><th>Value</th><th>Message</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        foreach (var issue in Issues)
        {
            // Each row reuses the same sequence numbers, because Blazor diffs by source position;
            // changing them per iteration would break the diff.
            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "td");
            builder.OpenElement(8, "span");
            // The CSS class is the lowercased severity name, so an Error issue gets "badge error".
            builder.AddAttribute(9, "class", "badge " + issue.Severity.ToString().ToLowerInvariant());
            builder.AddContent(10, issue.Severity.ToString());
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "num");
            builder.AddContent(13, issue.Line);
            builder.CloseElement();
            builder.OpenElement(14, "td");
            builder.AddContent(15, issue.Field);
            builder.CloseElement();
            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "class", "mono");
            builder.AddContent(18, issue.Value);
            builder.CloseElement();
            builder.OpenElement(19, "td");
            builder.AddContent(20, issue.Message);
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes tbody, table and the wrapping div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
