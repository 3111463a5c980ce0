/*
 * Wraps an InputFile in a styled label, shows the chosen file's name beside it and offers a Clear
 * button. The name is not tracked here: the parent handles OnChange and passes FileName back in.
 * Clear bumps a version number that is used as the key of the InputFile. The changed key makes the
 * next render build a fresh input element, which drops the previous selection, so the same file
 * can then be picked again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

public class FilePicker : ComponentBase
{
    [Parameter] public string? Accept { get; set; }
    [Parameter] public string? FileName { get; set; }
    [Parameter] public EventCallback<InputFileChangeEventArgs> OnChange { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }

    private int _inputVersion;

    private async Task Clear()
    {
        // The counter is incremented before OnClear is awaited, so the render that follows this
        // click already uses the new key.
        _inputVersion++;
        await OnClear.InvokeAsync();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "file-picker");
        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "file-button");
        __builder.AddMarkupContent(4, "\r\n        Choose file…\r\n        ");
        __builder.OpenComponent<InputFile>(5);
        __builder.AddComponentParameter(6, "OnChange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, OnChange)));
        __builder.AddComponentParameter(7, "accept", Accept);
        // A new key value throws away the old InputFile and its browser element instead of
        // updating them in place.
        __builder.SetKey(_inputVersion);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "small file-name");
        __builder.AddContent(11, FileName ?? "No file chosen.");
        __builder.CloseElement();
        // Clear is shown only when there is a file name and the parent has supplied OnClear;
        // without a handler, nothing would reset the shown name.
        if (FileName != null && OnClear.HasDelegate)
        {
            __builder.OpenElement(12, "button");
            __builder.AddAttribute(13, "type", "button");
            __builder.AddAttribute(14, "class", "link");
            __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            __builder.AddContent(16, "Clear");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
