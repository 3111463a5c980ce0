/*
 * Edits the caller's Entries list in place. Each entry renders as a key input, an expense-name
 * input and a Remove button, and one Add button follows all the rows. Each edit either changes a
 * shared KeyValueEntry or adds to or removes from the list, then invokes OnChanged, so the parent
 * sees the same objects already updated. Both inputs bind on oninput, so every keystroke reaches
 * the entry and fires OnChanged.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

/// <summary>
/// Edits a list of key to expense name entries in place: each row is a typed key and an expense
/// name from the "expense-names" list. Every change, each keystroke included, raises OnChanged.
/// </summary>
public class KeywordList : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Help { get; set; }
    [Parameter] public string? KeyHint { get; set; }
    /// <summary>
    /// This list is mutated directly, not copied, so Add and Remove change the parent's own list.
    /// </summary>
    [Parameter][EditorRequired] public List<KeyValueEntry> Entries { get; set; } = [];
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Used after a key or value edit, where the entry itself has already been changed.
    /// </summary>
    private Task Changed() => OnChanged.InvokeAsync();

    private Task Add()
    {
        Entries.Add(new KeyValueEntry());
        return OnChanged.InvokeAsync();
    }

    private Task Remove(KeyValueEntry entry)
    {
        // List.Remove drops the first entry equal to this one. If the entry is already gone,
        // nothing changes, but OnChanged still fires.
        Entries.Remove(entry);
        return OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h4");
        builder.AddContent(1, Title);
        builder.CloseElement();
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "muted small");
        builder.AddContent(4, Help);
        builder.CloseElement();
        // Rows carry no @key, so after a Remove the rows that follow are matched to the existing
        // inputs by position.
        foreach (var entry in Entries)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row tight");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "text");
            builder.AddAttribute(9, "placeholder", KeyHint);
            // FormatValue turns the current value into the attribute string, as @bind does.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(entry.Key));
            // The binder passes the typed text to the setter; null becomes "", so Key never
            // becomes null from the input.
            builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { entry.Key = value ?? ""; return Changed(); }, entry.Key));
            // Marks "value" as changed by the browser itself, so the diff keeps the input in step
            // while the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "type", "text");
            // "list" points to a datalist with the id "expense-names". This component does not
            // render that datalist.
            builder.AddAttribute(14, "list", "expense-names");
            builder.AddAttribute(15, "placeholder", "expense name");
            builder.AddAttribute(16, "value", BindConverter.FormatValue(entry.Value));
            builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { entry.Value = value ?? ""; return Changed(); }, entry.Value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "link");
            // The lambda captures this iteration's entry, so each Remove button removes its own
            // row.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(entry)));
            builder.AddContent(21, "Remove");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(24, "Add");
        builder.CloseElement();
    }
}
