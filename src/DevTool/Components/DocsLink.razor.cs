/*
 * Renders a link to the specification URL and sends the click through the injected IExternalLinks
 * service. The link text is ChildContent, or a default title when none is given.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

public class DocsLink : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IExternalLinks Links { get; set; } = null!;

    private void Open() => Links.Open(ExternalLinks.SpecUrl);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "a");
        __builder.AddAttribute(1, "href", ExternalLinks.SpecUrl);
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        // Without this, the browser would also follow the href itself on top of the Open call.
        __builder.AddEventPreventDefaultAttribute(3, "onclick", true);
        __builder.AddContent(4, ChildContent ?? ((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b) =>
        {
            b.AddContent(0, "Generic invoice file specification");
        }));
        __builder.CloseElement();
    }
}
