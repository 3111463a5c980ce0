/*
 * Renders the previewed invoices as a table. Each invoice gets one row with its dates, line count
 * and totals, plus an optional detail row that lists its expenses. The open detail rows are held
 * in a set keyed by vendor and invoice number. A button toggles that set, and it is shown only for
 * invoices that have expenses. The set is not cleared when Invoices changes, so a row stays open
 * if a new list holds the same key.
 */
using System.Globalization;
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

public class InvoiceTable : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array so that Count works before the parameters are set; a null passed
    /// in explicitly would still throw in the render.
    /// </summary>
    [Parameter][EditorRequired] public IReadOnlyList<InvoicePreview> Invoices { get; set; } = Array.Empty<InvoicePreview>();

    /// <summary>
    /// The key is vendor and invoice number only, so two previews that share both also share one
    /// open state and expand together.
    /// </summary>
    private readonly HashSet<(string Vendor, string Invoice)> _open = new();

    private void Toggle((string Vendor, string Invoice) key)
    {
        // Remove returns false when the key was absent, and the key is then added, so one call
        // flips the state either way.
        if (!_open.Remove(key)) _open.Add(key);
    }

    /// <summary>
    /// With a time, the output is date, hours, minutes and the offset in parentheses, such as
    /// "(+02:00)"; without one, it is the date alone. InvariantCulture keeps the output the same on
    /// every locale.
    /// </summary>
    internal static string FormatDate(DateTimeOffset date, bool hasTime) =>
        date.ToString(hasTime ? "yyyy-MM-dd HH:mm (zzz)" : "yyyy-MM-dd", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // With an empty list, only the message is rendered and no table or header is built.
        if (Invoices.Count == 0)
        {
            __builder.AddMarkupContent(0, "<p class=\"muted\">No invoices were read.</p>");
            return;
        }

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "table-wrap");
        __builder.OpenElement(3, "table");
        __builder.AddMarkupContent(4, "<thead><tr><th></th><th>Vendor</th><th>Invoice</th><th>Store</th><th>Date</th><th>Due</th><th>PO</th>\r\n                    <th class=\"num\">Lines</th><th class=\"num\" title=\"Sum of quantity x unit price of the item lines. With DividePriceByQuantity on, a line whose Price and quantity are both above zero totals its Price; other lines use Price as the unit price.\">Lines total</th><th class=\"num\">Expenses total</th><th class=\"num\">Invoice total</th></tr></thead>\r\n            ");
        __builder.OpenElement(5, "tbody");
        foreach (InvoicePreview item in Invoices)
        {
            (string Vendor, string Invoice) key = (item.Vendor, item.Invoice);
            bool isOpen = _open.Contains(key);
            __builder.OpenElement(6, "tr");
            __builder.OpenElement(7, "td");
            // The toggle button appears only for invoices with expenses; other rows leave this
            // cell empty.
            if (item.Expenses.Count > 0)
            {
                __builder.OpenElement(8, "button");
                __builder.AddAttribute(9, "class", "link");
                __builder.AddAttribute(10, "title", "Show expenses");
                __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(key)));
                __builder.AddContent(12, isOpen ? "▾" : "▸");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n                        ");
            __builder.OpenElement(14, "td");
            __builder.AddContent(15, item.Vendor);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n                        ");
            __builder.OpenElement(17, "td");
            __builder.AddContent(18, item.Invoice);
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n                        ");
            __builder.OpenElement(20, "td");
            __builder.AddContent(21, item.Store);
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\r\n                        ");
            __builder.OpenElement(23, "td");
            __builder.AddContent(24, FormatDate(item.InvoiceDate, item.InvoiceDateHasTime));
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n                        ");
            __builder.OpenElement(26, "td");
            // A missing due date leaves the cell empty.
            __builder.AddContent(27, item.DueDate.HasValue ? FormatDate(item.DueDate.Value, item.DueDateHasTime) : null);
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n                        ");
            __builder.OpenElement(29, "td");
            __builder.AddContent(30, item.PO);
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\r\n                        ");
            __builder.OpenElement(32, "td");
            __builder.AddAttribute(33, "class", "num");
            __builder.AddContent(34, item.LineCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n                        ");
            __builder.OpenElement(36, "td");
            __builder.AddAttribute(37, "class", "num");
            // "N2" uses the current culture, unlike the dates: in en-US, 1234.5 shows as
            // "1,234.50".
            __builder.AddContent(38, item.LinesTotal.ToString("N2"));
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n                        ");
            __builder.OpenElement(40, "td");
            __builder.AddAttribute(41, "class", "num");
            __builder.AddContent(42, item.ExpensesTotal.ToString("N2"));
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\r\n                        ");
            __builder.OpenElement(44, "td");
            __builder.AddAttribute(45, "class", "num");
            __builder.AddAttribute(46, "title", item.DeclaredTotal.HasValue ? "The total in the file" : "Calculated: lines plus expenses");
            __builder.AddContent(47, (item.DeclaredTotal.HasValue ? item.DeclaredTotal.Value : item.LinesTotal + item.ExpensesTotal).ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
            if (isOpen)
            {
                __builder.OpenElement(48, "tr");
                __builder.AddAttribute(49, "class", "detail");
                // The empty first cell sits under the toggle column, and colspan 10 covers the
                // other ten header columns, so the detail row matches the eleven headers.
                __builder.AddMarkupContent(50, "<td></td>\r\n                            ");
                __builder.OpenElement(51, "td");
                __builder.AddAttribute(52, "colspan", "10");
                __builder.AddMarkupContent(53, "\r\n                                Expenses:\r\n                                ");
                // Lists each expense as its key and amount, for example "Fuel 12.50, Freight
                // 8.00", in the order of item.Expenses.
                __builder.AddContent(54, string.Join(", ", item.Expenses.Select((ExpensePreview e) => $"{e.Key} {e.Amount:N2}")));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
