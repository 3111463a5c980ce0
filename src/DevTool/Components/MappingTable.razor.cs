/*
 * Renders one row per entry of ConfigForm.Fields, reading and writing each field's column through
 * the shared Form. When the form has a sample, the column cell is a ColumnSelect. Otherwise it is
 * a plain input: text for header names, or a number for column indexes, depending on
 * UseNameMapping. Every change goes through SetColumn to Form.SetColumn and then to OnChanged. The
 * last cell marks a duplicated column first, and only otherwise a required field left unmapped.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevTool.Components;

/// <summary>
/// A row for each field a column can be mapped to: its column, chosen from the sample's columns
/// when one is loaded and typed otherwise, the first values of that column, and a mark where the
/// column is shared with another field or a required field has none.
/// </summary>
public class MappingTable : ComponentBase
{
    /// <summary>
    /// Must be supplied: every render dereferences it.
    /// </summary>
    [Parameter][EditorRequired] public ConfigForm Form { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// A null column is stored as "".
    /// </summary>
    private Task SetColumn(string field, string? column)
    {
        Form.SetColumn(field, column ?? "");
        return OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render, before the loop, so each row only tests membership.
        var duplicates = Form.DuplicateFields();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-wrap");
        builder.OpenElement(2, "table");
        builder.AddMarkupContent(3, "<thead><tr><th>Field</th><th>Level</th><th>Column</th><th>Sample values</th><th></th></tr></thead>");
        builder.OpenElement(4, "tbody");
        // Fields is static on ConfigForm, so every form shows the same rows in the same order.
        foreach (var field in ConfigForm.Fields)
        {
            var column = Form.GetColumn(field.Name);
            builder.OpenElement(5, "tr");
            builder.OpenElement(6, "td");
            builder.AddContent(7, field.Label);
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "muted small mono");
            builder.AddContent(10, field.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "small");
            builder.AddContent(13, field.Level.ToString());
            builder.CloseElement();
            builder.OpenElement(14, "td");
            if (Form.HasSample)
            {
                builder.OpenComponent<ColumnSelect>(15);
                builder.AddComponentParameter(16, "Form", Form);
                builder.AddComponentParameter(17, "Value", column);
                // The foreach variable is fresh on each iteration, so each row's callback writes
                // its own field.
                builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => SetColumn(field.Name, value)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(19, "input");
                // The value stays a string either way; "number" only changes how the browser edits
                // it.
                builder.AddAttribute(20, "type", Form.UseNameMapping ? "text" : "number");
                builder.AddAttribute(21, "value", column);
                builder.AddAttribute(22, "placeholder", Form.UseNameMapping ? "header name" : "column index");
                // Uses onchange, so the column is set when the input commits (on blur or Enter),
                // not on each keystroke. A null e.Value becomes "" through SetColumn.
                builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColumn(field.Name, e.Value?.ToString())));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(24, "td");
            builder.AddAttribute(25, "class", "small mono");
            // Joined with ", ", so the values A1 and A2 show as "A1, A2".
            builder.AddContent(26, string.Join(", ", Form.SampleValues(column)));
            builder.CloseElement();
            builder.OpenElement(27, "td");
            // The duplicate check comes first, so a required field that shares a column shows only
            // the duplicate badge.
            if (duplicates.Contains(field.Name))
            {
                builder.AddMarkupContent(28, "<span class=\"badge missing\">same column as another field</span>");
            }
            else if (field.Level == FieldLevel.Required && Form.IsMissing(field.Name))
            {
                // Only a Required field is marked; an unmapped field at any other level leaves the
                // cell empty.
                builder.AddMarkupContent(29, "<span class=\"badge missing\">required, not mapped</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
