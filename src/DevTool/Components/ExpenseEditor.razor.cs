/*
 * Edits the expense rules held in a ConfigForm: the expense columns, the expense item codes and
 * the expense descriptions. Every handler changes the form's lists or entries in place and then
 * raises OnChanged, so the parent hears of each edit; the component keeps no state of its own.
 * When the form has a sample, expense column rows use a ColumnSelect; otherwise they use a typed
 * box. Every expense name box takes suggestions from one shared datalist of standard names. Item
 * codes are handed to KeywordList together with the same OnChanged callback.
 */
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

public class ExpenseEditor : ComponentBase
{
    [Parameter][EditorRequired] public ConfigForm Form { get; set; }
    /// <summary>
    /// Raised with no arguments after every add, remove, pick, keystroke or tick, so a listener has
    /// to reread the form to see what changed.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Stores the picked or typed column as the entry's key. A null value becomes an empty string,
    /// so after this call Key holds text; the "(not mapped)" choice of ColumnSelect already arrives
    /// as an empty string.
    /// </summary>
    private Task SetColumn(KeyValueEntry entry, string? column)
    {
        entry.Key = column ?? "";
        return OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Used as the tail of every two-way bind below, so typing in a box or ticking a checkbox
    /// notifies the parent just as adding or removing a row does.
    /// </summary>
    private Task Changed() => OnChanged.InvokeAsync();

    /// <summary>
    /// Appends a blank entry, which the next render shows as an empty row at the end of the
    /// descriptions.
    /// </summary>
    private Task AddDescription()
    {
        Form.ExpenseDescriptions.Add(new ExpenseDescriptionEntry());
        return OnChanged.InvokeAsync();
    }

    private Task RemoveDescription(ExpenseDescriptionEntry entry)
    {
        // List.Remove drops the first entry equal to the given one. If nothing matches, the list
        // is left as it was, but OnChanged is still raised.
        Form.ExpenseDescriptions.Remove(entry);
        return OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Takes the target list as an argument so any KeyValueEntry list can use it; in this component
    /// only ExpenseColumns is passed.
    /// </summary>
    private Task Add(List<KeyValueEntry> list)
    {
        list.Add(new KeyValueEntry());
        return OnChanged.InvokeAsync();
    }

    private Task Remove(List<KeyValueEntry> list, KeyValueEntry entry)
    {
        list.Remove(entry);
        return OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The id "expense-names" is referenced by the list attribute of both kinds of expense name
        // box below, so renaming it means changing all three places. It is rendered once, before
        // any row.
        __builder.OpenElement(0, "datalist");
        __builder.AddAttribute(1, "id", "expense-names");
        foreach (string name in ConfigForm.StandardExpenseNames)
        {
            __builder.OpenElement(2, "option");
            __builder.AddAttribute(3, "value", name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        __builder.OpenElement(5, "p");
        __builder.AddAttribute(6, "class", "muted small");
        // This help text only states the matching rules. Nothing in this component applies them,
        // so the wording has to be kept in line with the matching code by hand.
        __builder.AddMarkupContent(7, "\r\n    Each invoice line is checked in this order: the Is expense column, exact descriptions, item codes, then descriptions that contain\r\n    a keyword. The first of these that matches decides. Within the contains keywords, every matching keyword adds its own charge\r\n    (fuel and surcharge both match \"Fuel surcharge July\" and give two charges), so keep contains keywords from overlapping.\r\n    The expense amount is quantity times price. Matching ignores case. See the ");
        __builder.OpenComponent<DocsLink>(8);
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, ".\r\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n\r\n");
        __builder.AddMarkupContent(11, "<h4>Expense columns</h4>\r\n");
        __builder.AddMarkupContent(12, "<p class=\"muted small\">Extra columns with a decimal amount, imported as expenses while the line stays an item. Only amounts above zero are imported.</p>\r\n");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "row");
        __builder.OpenElement(15, "label");
        __builder.AddAttribute(16, "class", "check");
        __builder.OpenElement(17, "input");
        __builder.AddAttribute(18, "type", "checkbox");
        __builder.AddAttribute(19, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Form.ExpenseColumnsDuplicated));
        // Ticking the box writes ExpenseColumnsDuplicated on the form and then runs Changed, which
        // raises OnChanged.
        __builder.AddAttribute(20, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter((bool __value) => { Form.ExpenseColumnsDuplicated = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Changed); }, Form.ExpenseColumnsDuplicated), Form.ExpenseColumnsDuplicated));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(21, " Expense column amounts are repeated on every line of an invoice (use the first only)");
        __builder.CloseElement();
        __builder.CloseElement();
        foreach (KeyValueEntry entry in Form.ExpenseColumns)
        {
            // The handlers of this row capture entry2, so Remove, SetColumn and the name bind each
            // act on this row's entry.
            KeyValueEntry entry2 = entry;
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "row tight");
            // With a sample loaded, the column is picked from the sample's columns. Without one,
            // it is typed: a header name when UseNameMapping is on, and a column index in a number
            // box when it is off.
            if (Form.HasSample)
            {
                __builder.OpenComponent<ColumnSelect>(24);
                __builder.AddComponentParameter(25, "Form", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::DevTool.Services.ConfigForm>(Form));
                __builder.AddComponentParameter(26, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(entry2.Key));
                __builder.AddComponentParameter(27, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string? v) => SetColumn(entry2, v))));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(28, "input");
                __builder.AddAttribute(29, "type", Form.UseNameMapping ? "text" : "number");
                __builder.AddAttribute(30, "value", entry2.Key);
                __builder.AddAttribute(31, "placeholder", Form.UseNameMapping ? "header name" : "column index");
                // Uses onchange, so the key is updated when the box is committed, for example on
                // leaving it, and not on every keystroke as the expense name box below is.
                __builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetColumn(entry2, e.Value?.ToString())));
                __builder.CloseElement();
            }
            __builder.OpenElement(33, "input");
            __builder.AddAttribute(34, "type", "text");
            __builder.AddAttribute(35, "list", "expense-names");
            __builder.AddAttribute(36, "placeholder", "expense name");
            __builder.AddAttribute(37, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(entry2.Value));
            // Bound on oninput, so the entry and the parent are updated on every keystroke.
            __builder.AddAttribute(38, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter((string? __value) => { entry2.Value = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Changed); }, entry2.Value), entry2.Value));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n        ");
            __builder.OpenElement(40, "button");
            __builder.AddAttribute(41, "class", "link");
            // Removes this row's entry from ExpenseColumns and raises OnChanged.
            __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(Form.ExpenseColumns, entry2)));
            __builder.AddContent(43, "Remove");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(44, "button");
        __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(Form.ExpenseColumns)));
        __builder.AddContent(46, "Add expense column");
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\r\n\r\n");
        __builder.OpenComponent<KeywordList>(48);
        __builder.AddComponentParameter(49, "Title", "Expense item codes");
        __builder.AddComponentParameter(50, "Help", "The item code of the line, for example FUEL.");
        __builder.AddComponentParameter(51, "KeyHint", "item code");
        // KeywordList gets the form's ExpenseItemIdentifiers list itself, so its edits land
        // directly in the form.
        __builder.AddComponentParameter(52, "Entries", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::DevTool.Services.KeyValueEntry>>(Form.ExpenseItemIdentifiers));
        // Passes this component's OnChanged through, so item code edits reach the same parent
        // handler as the other edits.
        __builder.AddComponentParameter(53, "OnChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnChanged)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(54, "\r\n");
        __builder.AddMarkupContent(55, "<h4>Expense descriptions</h4>\r\n");
        __builder.OpenElement(56, "p");
        __builder.AddAttribute(57, "class", "muted small");
        __builder.AddMarkupContent(58, "\r\n    Lines whose description matches are imported as expenses. With Exact match checked, the description must equal the whole text\r\n    (ignoring case). Otherwise it only needs to contain the text, so fuel matches \"Fuel surcharge July\". See the ");
        __builder.OpenComponent<DocsLink>(59);
        __builder.CloseComponent();
        __builder.AddMarkupContent(60, ".\r\n");
        __builder.CloseElement();
        // Each description row has the text to match, an expense name with the shared suggestions,
        // an Exact match checkbox and a Remove button.
        foreach (ExpenseDescriptionEntry entry in Form.ExpenseDescriptions)
        {
            ExpenseDescriptionEntry entry2 = entry;
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "row tight");
            __builder.OpenElement(63, "input");
            __builder.AddAttribute(64, "type", "text");
            __builder.AddAttribute(65, "placeholder", "description");
            __builder.AddAttribute(66, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(entry2.Key));
            // The description text is bound on oninput and written to the entry's Key; the expense
            // name box below writes to its Value.
            __builder.AddAttribute(67, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter((string? __value) => { entry2.Key = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Changed); }, entry2.Key), entry2.Key));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\r\n        ");
            __builder.OpenElement(69, "input");
            __builder.AddAttribute(70, "type", "text");
            __builder.AddAttribute(71, "list", "expense-names");
            __builder.AddAttribute(72, "placeholder", "expense name");
            __builder.AddAttribute(73, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(entry2.Value));
            __builder.AddAttribute(74, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter((string? __value) => { entry2.Value = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Changed); }, entry2.Value), entry2.Value));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n        ");
            __builder.OpenElement(76, "label");
            __builder.AddAttribute(77, "class", "check");
            __builder.OpenElement(78, "input");
            __builder.AddAttribute(79, "type", "checkbox");
            __builder.AddAttribute(80, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(entry2.Exact));
            // An unticked box means a contains match, as the help text above describes.
            __builder.AddAttribute(81, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter((bool __value) => { entry2.Exact = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Changed); }, entry2.Exact), entry2.Exact));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddContent(82, " Exact match");
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\r\n        ");
            __builder.OpenElement(84, "button");
            __builder.AddAttribute(85, "class", "link");
            __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDescription(entry2)));
            __builder.AddContent(87, "Remove");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(88, "button");
        // The Add button appends a blank description row through AddDescription.
        __builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDescription));
        __builder.AddContent(90, "Add");
        __builder.CloseElement();
    }
}
