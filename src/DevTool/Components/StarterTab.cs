/*
 * Lets the user set a key and name, preview the standard configuration JSON and a sample invoice
 * CSV, copy either, and save both into a chosen folder. The JSON is rebuilt from State.StarterKey
 * and State.StarterName on every access, so typing in the inputs changes the preview and what is
 * copied or saved. When either target file already exists, saving takes two steps. Save remembers
 * the folder in _confirmFolder, the render shows an overwrite banner, and Overwrite or Cancel
 * clears it. Status and busy state come from the inherited Notice, Error and Busy.
 */
using System.IO;
using System.Threading.Tasks;
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

/// <summary>
/// Relies on the base class for State, Run, Copy, Busy, Error and Notice, none of which are
/// declared here.
/// </summary>
public class StarterTab : TabBase
{
    [Inject] IDialogs Dialogs { get; set; }
    /// <summary>
    /// Folder awaiting an overwrite decision. It is non-null exactly while the confirmation banner
    /// is shown, set only by Save and cleared by Overwrite and Cancel.
    /// </summary>
    private string _confirmFolder;

    /// <summary>
    /// The property is expression-bodied, so nothing is cached: the textarea and CopyJson each call
    /// StarterFiles again with the current key and name.
    /// </summary>
    string Json => StarterFiles.StandardConfigurationJson(State.StarterKey, State.StarterName);

    private Task CopyJson() => Copy(Json, "JSON");

    /// <summary>
    /// The second textarea shows the same CSV text. Its totals add up per invoice. For SAMPLEFOODS,
    /// 2 × 25.00 + 3.4 × 6.25 + 7.50 + 12.00 = 90.75, where the brisket counts by its weighted
    /// amount. For DEMOPRODUCE, 4 × 7.00 + 4.00 = 32.00.
    /// </summary>
    private Task CopySample() => Copy(
        "Vendor,InvoiceNumber,InvoiceDate,InvoiceDueDate,PurchaseOrderNumber,Account,Store,InvoiceTotalAmount,Item,Description,Quantity,Price,Size,PackSize,UPC,IsWeighted,ItemWeightedAmount,AdditionalInformation,IsExpense\r\n" +
        "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,ABC123,Hamburger Patty,2,25.00,CASE,\"40x 4oz\",123456789012,false,,,false\r\n" +
        "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,BEEF01,Beef Brisket,1,6.25,LB,\"1x 12lb avg\",,true,3.4,,false\r\n" +
        "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,FUEL,Fuel Surcharge,1,7.50,EA,1 ct,,false,,,false\r\n" +
        "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,SHIPPING,Delivery,1,12.00,EA,1 ct,,false,,,false\r\n" +
        "DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,K-500,Lemons,4,7.00,CASE,\"1x 115ct\",,false,,Deliver to back door,false\r\n" +
        "DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,FEE,Small Order Fee,1,4.00,EA,1 ct,,false,,,false",
        "Sample CSV");

    private Task Save() => Run(async () =>
    {
        // A null folder means the picker returned nothing, so the save ends without touching files
        // or state.
        var folder = await Dialogs.PickFolderAsync("Choose a folder for the starter files");
        if (folder == null)
        {
            return;
        }
        // Both target names are checked, and finding either one stops the write and stores the
        // folder, so the banner asks before anything is replaced.
        if (File.Exists(Path.Combine(folder, StarterFiles.ConfigurationFileName)) || File.Exists(Path.Combine(folder, StarterFiles.SampleFileName)))
        {
            _confirmFolder = folder;
            return;
        }
        // Neither file exists, so the write goes ahead with overwrite off.
        Write(folder, false);
    });

    private Task Overwrite() => Run(() =>
    {
        // The folder is taken and the field cleared before writing, so the confirmation banner
        // does not return after this click, whatever the write does.
        var folder = _confirmFolder;
        _confirmFolder = null;
        Write(folder, true);
        // The work here is synchronous; the completed task satisfies the task-returning delegate
        // that Run takes.
        return Task.CompletedTask;
    });

    private void Write(string folder, bool overwrite)
    {
        // Key and name are read from the same state as the preview, so the saved configuration
        // matches what the textarea showed.
        var files = StarterFiles.WriteTo(folder, overwrite, State.StarterKey, State.StarterName);
        // Reports the names WriteTo returned, joined with commas: two names a and b become "Saved:
        // a, b".
        Notice = "Saved: " + string.Join(", ", files);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<p class=\"muted\">\r\n    This is the recommended standard for new vendors: a ready configuration and a sample invoice file that already pass validation.\r\n    Give it to the vendor, or use it as the starting point for yours.\r\n</p>\r\n\r\n");

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        __builder.OpenElement(3, "label");
        __builder.AddContent(4, "Key ");
        __builder.OpenElement(5, "input");
        __builder.AddAttribute(6, "type", "text");
        __builder.AddAttribute(7, "value", BindConverter.FormatValue(State.StarterKey));
        // Each keystroke writes the value straight into State through the binder.
        // SetUpdatesAttributeName tells the renderer this event updates the value attribute, which
        // keeps the input and state in step.
        __builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => State.StarterKey = value, State.StarterKey));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n    ");
        __builder.OpenElement(10, "label");
        __builder.AddContent(11, "Name ");
        __builder.OpenElement(12, "input");
        __builder.AddAttribute(13, "type", "text");
        __builder.AddAttribute(14, "value", BindConverter.FormatValue(State.StarterName));
        // Same binding as the key input, for the name.
        __builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => State.StarterName = value, State.StarterName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n\r\n");

        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "row");
        __builder.OpenElement(19, "button");
        __builder.AddAttribute(20, "class", "primary");
        // The save button is disabled while the inherited Busy flag is set.
        __builder.AddAttribute(21, "disabled", Busy);
        __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        __builder.AddMarkupContent(23, "Save starter files…");
        __builder.CloseElement();
        __builder.CloseElement();

        // The banner shows only while a folder awaits confirmation, and it displays that folder
        // path.
        if (_confirmFolder != null)
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "banner warn");
            __builder.AddMarkupContent(26, "\r\n        Files already exist in ");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "mono");
            __builder.AddContent(29, _confirmFolder);
            __builder.CloseElement();
            __builder.AddMarkupContent(30, ". Overwrite them?\r\n        ");
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "primary");
            __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Overwrite));
            __builder.AddContent(34, "Overwrite");
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n        ");
            __builder.OpenElement(36, "button");
            // Cancel only clears the stored folder; no file is written and Notice is left as it
            // was.
            __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmFolder = null));
            __builder.AddContent(38, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Error and Notice are checked separately, so both banners can show at once.
        if (Error != null)
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "banner fail");
            __builder.AddContent(41, Error);
            __builder.CloseElement();
        }

        if (Notice != null)
        {
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "banner info");
            __builder.AddContent(44, Notice);
            __builder.CloseElement();
        }

        __builder.OpenElement(45, "div");
        __builder.AddAttribute(46, "class", "grid");

        __builder.OpenElement(47, "section");
        __builder.OpenElement(48, "h3");
        // These headings are fixed text and are not read from StarterFiles.
        __builder.AddContent(49, "standard-v1.json");
        __builder.AddContent(50, " ");
        __builder.OpenElement(51, "button");
        __builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyJson));
        __builder.AddContent(53, "Copy");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\r\n        ");
        __builder.OpenElement(55, "textarea");
        __builder.AddAttribute(56, "rows", "22");
        __builder.AddAttribute(57, "readonly");
        __builder.AddAttribute(58, "spellcheck", "false");
        // Shows the current Json, the same text CopyJson copies.
        __builder.AddContent(59, Json);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\r\n    ");

        __builder.OpenElement(61, "section");
        __builder.OpenElement(62, "h3");
        __builder.AddContent(63, "sample-invoice.csv");
        __builder.AddContent(64, " ");
        __builder.OpenElement(65, "button");
        __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySample));
        __builder.AddContent(67, "Copy");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\r\n        ");
        __builder.OpenElement(69, "textarea");
        __builder.AddAttribute(70, "rows", "22");
        __builder.AddAttribute(71, "readonly");
        __builder.AddAttribute(72, "spellcheck", "false");
        // With wrapping off, each CSV record stays on one line and the textarea scrolls sideways
        // instead.
        __builder.AddAttribute(73, "wrap", "off");
        // This is the same text that CopySample passes to Copy.
        __builder.AddContent(74,
            "Vendor,InvoiceNumber,InvoiceDate,InvoiceDueDate,PurchaseOrderNumber,Account,Store,InvoiceTotalAmount,Item,Description,Quantity,Price,Size,PackSize,UPC,IsWeighted,ItemWeightedAmount,AdditionalInformation,IsExpense\r\n" +
            "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,ABC123,Hamburger Patty,2,25.00,CASE,\"40x 4oz\",123456789012,false,,,false\r\n" +
            "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,BEEF01,Beef Brisket,1,6.25,LB,\"1x 12lb avg\",,true,3.4,,false\r\n" +
            "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,FUEL,Fuel Surcharge,1,7.50,EA,1 ct,,false,,,false\r\n" +
            "SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,SHIPPING,Delivery,1,12.00,EA,1 ct,,false,,,false\r\n" +
            "DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,K-500,Lemons,4,7.00,CASE,\"1x 115ct\",,false,,Deliver to back door,false\r\n" +
            "DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,FEE,Small Order Fee,1,4.00,EA,1 ct,,false,,,false");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
