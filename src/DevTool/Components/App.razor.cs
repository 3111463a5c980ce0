/*
 * Renders the tool's whole page as a Blazor component built by hand: a header with the title and a
 * two-step "Start over" confirmation, a row of tab buttons, the active tab's component, and a
 * footer with the version and docs link. Tab choice, the reset counter and the reset itself all
 * live in the injected AppState, so clicks here only change that state or the local confirmation
 * flag. The component subscribes to State.Changed when initialized and unsubscribes in Dispose, so
 * that state changes made elsewhere re-render the shell.
 */
using System.Reflection;
using System.Linq;
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

/// <summary>The shell around the tabs.</summary>
/// <remarks>
/// The title bar and tabs stay put; the tab content alongside them is keyed on
/// <see cref="AppState.ResetCount"/>, which starting over bumps (see <see cref="AppState.Reset"/>).
/// A new key replaces the content, so each tab comes up fresh from the state it is now handed
/// (blank), rather than keeping whatever it was showing.
/// </remarks>
public class App : ComponentBase, IDisposable
{
    // The version the exe carries, shown as-is but without the build-metadata suffix .NET
    // appends to an informational version.
    private static readonly string Version =
        (typeof(App).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev")
        .Split('+')[0];

    [Inject] private AppState State { get; set; } = null!;
    /// <summary>
    /// When true, the header shows the Yes/Cancel prompt in place of the Start over button; only
    /// the three header button handlers change it.
    /// </summary>
    private bool _confirmReset;

    private void StartOver()
    {
        // Cleared before the reset so the render that follows shows the plain Start over button
        // again.
        _confirmReset = false;
        State.Reset();
    }

    protected override void OnInitialized() => State.Changed += OnStateChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, which Blazor requires when
    /// the event is raised from outside it.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the shared AppState from holding and calling into a disposed component.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell");

        builder.OpenElement(2, "header");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "title-row");
        builder.AddMarkupContent(5, "<h1>GenericEdi Developer Tool</h1>");
        if (_confirmReset)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "start-over");
            builder.AddContent(8, "Clear all files, configurations and results? ");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "primary");
            // Passing this as receiver makes Blazor re-render App after the handler, so the flag
            // change shows without an explicit StateHasChanged.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOver));
            builder.AddContent(12, "Yes, start over");
            builder.CloseElement();
            builder.AddContent(13, " ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmReset = false; }));
            builder.AddContent(16, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmReset = true; }));
            builder.AddContent(19, "Start over");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21,
            "<p class=\"subtitle\">Prepare invoice files for the SelbeNia Generic EDI import. Nothing leaves your computer.</p>");
        builder.CloseElement();

        builder.OpenElement(23, "nav");
        builder.AddAttribute(24, "class", "tabs");
        // Every button reuses sequence numbers 25 to 28; Blazor matches them by position, so the
        // buttons appear in the order of AppTabs.All.
        foreach (var tab in AppTabs.All)
        {
            builder.OpenElement(25, "button");
            // A null value makes Blazor leave out the class attribute, so only the active tab's
            // button carries a class.
            builder.AddAttribute(26, "class", tab == State.ActiveTab ? "active" : null);
            builder.AddAttribute(27, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { State.ActiveTab = tab; }));
            builder.AddContent(28, tab);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(30, "main");
        // The key goes on the main element just opened; when ResetCount changes, Blazor discards
        // that element and its tab component rather than updating them.
        builder.SetKey(State.ResetCount);
        // An ActiveTab matching none of the cases leaves main empty.
        switch (State.ActiveTab)
        {
            case AppTabs.Start:
                builder.OpenComponent<StartTab>(31);
                builder.CloseComponent();
                break;
            case AppTabs.Validate:
                builder.OpenComponent<ValidateTab>(32);
                builder.CloseComponent();
                break;
            case AppTabs.BuildConfig:
                builder.OpenComponent<BuildConfigTab>(33);
                builder.CloseComponent();
                break;
            case AppTabs.StarterFiles:
                builder.OpenComponent<StarterTab>(34);
                builder.CloseComponent();
                break;
            case AppTabs.Submit:
                builder.OpenComponent<SubmitTab>(35);
                builder.CloseComponent();
                break;
        }
        builder.CloseElement();

        builder.OpenElement(37, "footer");
        builder.OpenElement(38, "span");
        builder.AddContent(39, "Version ");
        // For an informational version of "1.4.0+abc123", this shows "1.4.0"; with no attribute it
        // shows "dev".
        builder.AddContent(40, Version);
        builder.CloseElement();
        builder.OpenComponent<DocsLink>(42);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
