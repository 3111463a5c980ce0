/*
 * Renders a drop-down of the columns that the form's ColumnChoices offers and reports the picked
 * id through ValueChanged, so a parent can bind it two ways. A leading "(not mapped)" option posts
 * an empty string. A current value that is missing from the choices stays visible as its own
 * selected option, so it is not silently replaced.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;

namespace DevTool.Components;

public class ColumnSelect : ComponentBase
{
    [Parameter][EditorRequired] public ConfigForm Form { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        IReadOnlyList<(string Id, string Name)> choices = Form.ColumnChoices();
        // A null or empty value counts as known because the "(not mapped)" option already stands
        // for it. For example, Value "7" with choice ids "1" to "5" is unknown and gets the extra
        // option.
        bool knownValue = string.IsNullOrEmpty(Value) || choices.Any(c => c.Id == Value);

        __builder.OpenElement(0, "select");
        __builder.AddAttribute(1, "value", Value);
        __builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString())));
        __builder.OpenElement(3, "option");
        __builder.AddAttribute(4, "value");
        __builder.AddContent(5, "(not mapped)");
        __builder.CloseElement();
        if (!knownValue)
        {
            __builder.OpenElement(6, "option");
            __builder.AddAttribute(7, "value", Value);
            __builder.AddAttribute(8, "selected");
            __builder.AddContent(9, Value);
            __builder.AddContent(10, " (not in the file)");
            __builder.CloseElement();
        }
        foreach ((string id, string name) in choices)
        {
            __builder.OpenElement(11, "option");
            __builder.AddAttribute(12, "value", id);
            __builder.AddAttribute(13, "selected", id == Value);
            __builder.AddContent(14, name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
