/*
 * Renders a Blazor tab that turns a validated test file into a ready-to-send submission. When
 * Submission.CanSubmit(State) is false, it shows only a warning and a button back to the Validate
 * tab. Otherwise it binds input fields to State.SubmitForm, so the entries live in the shared
 * State rather than in this component. Once Submission.Validate reports no errors, it previews the
 * email built by Submission. It then offers copy buttons, a mailto link and a zip save that goes
 * through the inherited Run helper and the injected dialog service. The inherited Error and Notice
 * banners and the saved-path banner are rendered after either branch.
 */
using System.Globalization;
using DevTool.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevTool.Components;

/// <summary>
/// Prepares an email and a zip for the integration team. It never sends
/// anything. The person sends the email from their own mail client.
/// </summary>
public class SubmitTab : TabBase
{
    /// <summary>
    /// Path returned by the save dialog, or null. It is cleared at the start of every save, so the
    /// success banner at the end of the render only shows a path from the latest attempt and stays
    /// hidden when the dialog returns null.
    /// </summary>
    private string? SavedPath { get; set; }

    /// <summary>
    /// Labels passed to the inherited Copy helper alongside the text being copied.
    /// </summary>
    private const string AddressLabel = "Address";
    private const string SubjectLabel = "Subject";
    private const string BodyLabel = "Email text";

    /// <summary>
    /// Recomputed on every read from the company field and the local DateTime.Today. The name shown
    /// in the email, the Attachment paragraph and the saved file therefore track the company text
    /// as it is typed.
    /// </summary>
    private string ZipName => Submission.ZipFileName(State.SubmitForm.Company, DateTime.Today);

    /// <summary>
    /// The ??= stores the default on the first read, and that read happens while rendering the
    /// vendors input. After that the stored text wins, and an empty string also sticks, because ??=
    /// only replaces null.
    /// </summary>
    private string Vendors => State.SubmitForm.Vendors ??= Submission.DefaultVendors(State.Report, State.ConfigJson);

    /// <summary>
    /// Only read when CanSubmit is false. A report that exists and passed is then taken to mean
    /// something changed since validation. For example, Report null gives the first title, Passed
    /// true the second and Passed false the third.
    /// </summary>
    private string GateTitle => State.Report is null
        ? "Not validated yet"
        : State.Report.Passed
            ? "The file or configuration changed after the last validation"
            : "The last validation has errors";

    /// <summary>
    /// The body comes from the render that drew the button, so the zip holds the same email text
    /// the user saw in the preview. The zip bytes are built before the dialog opens.
    /// </summary>
    private Task SaveZip(string body) => Run(async () =>
    {
        SavedPath = null;
        byte[] bytes = Submission.BuildZip(State, body);
        string? path = await Dialogs.SaveBytesAsync("Save submission zip", ZipName, bytes);
        SavedPath = path;
    });

    /// <summary>
    /// Not cached: each read runs Submission.Validate again, so every Err call below validates the
    /// form once more.
    /// </summary>
    private IReadOnlyDictionary<string, string> Errors => Submission.Validate(State.SubmitForm);

    /// <summary>
    /// Looks up the message by field name, which must match the keys Validate uses, such as
    /// "Company". If there is no entry it returns an empty fragment, so valid fields render
    /// nothing.
    /// </summary>
    private RenderFragment Err(string field) => Errors.TryGetValue(field, out string? message)
        ? b =>
        {
            // Sequence numbers here belong to this fragment's own builder, so they do not clash
            // with those in BuildRenderTree.
            b.OpenElement(0, "span"); b.AddAttribute(1, "class", "field-error small"); b.AddContent(2, message); b.CloseElement();
        }
        : _ => { };

    /// <summary>
    /// Both services are injected by Blazor before rendering; default! only silences the nullable
    /// warning.
    /// </summary>
    [Inject] private IExternalLinks Links { get; set; } = default!;
    [Inject] private IDialogs Dialogs { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position, which Blazor's diffing relies on. Inside the
    /// option loops the same numbers repeat for each option.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p class=\"muted\">Send your passing test file and configuration to Fabrikam for certification. Nothing is sent from this tool: it prepares the email text and a zip for you to attach.</p>");

        // Gate: with no report, a failing report, or a changed file or configuration, only the
        // warning and the Validate button are drawn.
        if (!Submission.CanSubmit(State))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "banner warn");
            builder.OpenElement(3, "strong");
            builder.AddContent(4, GateTitle);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n        ");
            builder.AddMarkupContent(6, "<span>Validate your test file first. You can submit once it shows Ready for Fabrikam with no errors.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n    ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "primary");
            // Switches the shared active tab rather than navigating, so the form values in State
            // survive the switch.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.ActiveTab = AppTabs.Validate));
            builder.AddContent(13, "Go to Validate");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            SubmissionForm form = State.SubmitForm;
            // Snapshot used only to decide whether the email preview is shown; the Err calls below
            // read Errors separately.
            IReadOnlyDictionary<string, string> errors = Errors;

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "banner pass");
            builder.AddMarkupContent(16, "<strong>Ready to submit</strong>\r\n        ");
            builder.OpenElement(17, "span");
            builder.AddContent(18, State.FileName);
            builder.AddContent(19, " passed validation with your configuration.");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(20, "<h3>About you</h3>\r\n    ");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "grid");

            builder.OpenElement(23, "label");
            builder.AddMarkupContent(24, "Company name *\r\n            ");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "type", "text");
            builder.AddAttribute(27, "id", "company");
            builder.AddAttribute(28, "value", BindConverter.FormatValue(form.Company));
            // oninput writes the form on every keystroke. The re-render that follows updates the
            // field errors, the zip name and the email preview live. SetUpdatesAttributeName marks
            // value as the attribute this event changes.
            builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.Company = value, form.Company));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n            ");
            builder.AddContent(31, Err("Company"));
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n        ");

            builder.OpenElement(33, "label");
            builder.AddMarkupContent(34, "Your name *\r\n            ");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "text");
            builder.AddAttribute(37, "id", "contact");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(form.ContactName));
            builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.ContactName = value, form.ContactName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n            ");
            builder.AddContent(41, Err("ContactName"));
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n        ");

            builder.OpenElement(43, "label");
            builder.AddMarkupContent(44, "Email *\r\n            ");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "text");
            builder.AddAttribute(47, "id", "email");
            builder.AddAttribute(48, "inputmode", "email");
            builder.AddAttribute(49, "value", BindConverter.FormatValue(form.Email));
            builder.AddAttribute(50, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.Email = value, form.Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n            ");
            builder.AddContent(52, Err("Email"));
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n        ");

            builder.OpenElement(54, "label");
            builder.AddMarkupContent(55, "Phone (optional)\r\n            ");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "text");
            builder.AddAttribute(58, "id", "phone");
            builder.AddAttribute(59, "value", BindConverter.FormatValue(form.Phone));
            builder.AddAttribute(60, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.Phone = value, form.Phone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(61, "<h3>About your export</h3>\r\n    ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "grid");

            builder.OpenElement(64, "label");
            builder.AddMarkupContent(65, "Product or system name *\r\n            ");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "text");
            builder.AddAttribute(68, "id", "product");
            builder.AddAttribute(69, "value", BindConverter.FormatValue(form.Product));
            builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.Product = value, form.Product));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n            ");
            builder.AddMarkupContent(72, "<span class=\"muted small\">The software that produces the file.</span>\r\n            ");
            builder.AddContent(73, Err("Product"));
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n        ");

            builder.OpenElement(75, "label");
            builder.AddMarkupContent(76, "Vendor or distributor name(s) in the file *\r\n            ");
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "text");
            builder.AddAttribute(79, "id", "vendors");
            // Takes its value from the Vendors property, which fills the default on first render.
            // Unlike the other fields it is wired with a plain ChangeEventArgs handler instead of
            // a binder.
            builder.AddAttribute(80, "value", Vendors);
            // A null event value is stored as an empty string, which also stops the default from
            // coming back on later renders.
            builder.AddAttribute(81, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => form.Vendors = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n            ");
            builder.AddContent(83, Err("Vendors"));
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n        ");

            builder.OpenElement(85, "label");
            builder.AddMarkupContent(86, "How the file is delivered\r\n            ");
            builder.OpenElement(87, "select");
            builder.AddAttribute(88, "id", "delivery");
            builder.AddAttribute(89, "value", BindConverter.FormatValue(form.Delivery));
            builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.Delivery = value, form.Delivery));
            builder.SetUpdatesAttributeName("value");
            // Each option's value and visible text are the same string, so the stored Delivery is
            // the option text itself.
            foreach (string option in SubmissionForm.DeliveryOptions)
            {
                builder.OpenElement(91, "option");
                builder.AddAttribute(92, "value", option);
                builder.AddContent(93, option);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n        ");

            builder.OpenElement(95, "label");
            builder.AddMarkupContent(96, "How often files are sent\r\n            ");
            builder.OpenElement(97, "select");
            builder.AddAttribute(98, "id", "frequency");
            builder.AddAttribute(99, "value", BindConverter.FormatValue(form.Frequency));
            builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.Frequency = value, form.Frequency));
            builder.SetUpdatesAttributeName("value");
            foreach (string option in SubmissionForm.FrequencyOptions)
            {
                builder.OpenElement(101, "option");
                builder.AddAttribute(102, "value", option);
                builder.AddContent(103, option);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n        ");

            builder.OpenElement(105, "label");
            builder.AddMarkupContent(106, "Typical invoices per file (optional)\r\n            ");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "type", "number");
            builder.AddAttribute(109, "id", "invoices");
            builder.AddAttribute(110, "min", "0");
            // Invariant culture keeps the number format independent of the user's locale. Because
            // the type is int?, a blank box maps to null.
            builder.AddAttribute(111, "value", BindConverter.FormatValue(form.InvoicesPerFile, CultureInfo.InvariantCulture));
            // Bound on change rather than input, so the form and its InvoicesPerFile error update
            // when the field is committed, not on each keystroke.
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => form.InvoicesPerFile = value, form.InvoicesPerFile, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n            ");
            builder.AddContent(114, Err("InvoicesPerFile"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n    ");

            builder.OpenElement(116, "label");
            builder.AddAttribute(117, "class", "full");
            builder.AddMarkupContent(118, "Notes (optional)\r\n        ");
            builder.OpenElement(119, "textarea");
            builder.AddAttribute(120, "id", "notes");
            builder.AddAttribute(121, "rows", "4");
            builder.AddAttribute(122, "value", BindConverter.FormatValue(form.Notes));
            builder.AddAttribute(123, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => form.Notes = value, form.Notes));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(124, "<h3>Email</h3>");
            // The email preview, copy buttons and zip save are all withheld while any validation
            // error exists.
            if (errors.Count > 0)
            {
                builder.AddMarkupContent(125, "<p class=\"muted\">Fill in the required fields to see the email.</p>");
            }
            else
            {
                // Subject and body are built once per render and captured by the button handlers
                // below. Copying, the mailto link and the zip all use this render's text.
                string subject = Submission.Subject(form);
                string body = Submission.Body(form, State, ZipName);

                builder.OpenElement(126, "dl");
                builder.AddAttribute(127, "class", "email-head");
                builder.AddMarkupContent(128, "<dt>To</dt>");
                builder.OpenElement(129, "dd");
                builder.AddAttribute(130, "id", "email-to");
                builder.AddContent(131, Submission.ToAddress);
                builder.CloseElement();
                builder.AddMarkupContent(132, "\r\n            ");
                builder.AddMarkupContent(133, "<dt>Subject</dt>");
                builder.OpenElement(134, "dd");
                builder.AddAttribute(135, "id", "email-subject");
                builder.AddContent(136, subject);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(137, "\r\n        ");

                builder.OpenElement(138, "textarea");
                builder.AddAttribute(139, "id", "email-body");
                builder.AddAttribute(140, "rows", "22");
                // Added with no value, so readonly renders as a boolean attribute and the preview
                // cannot be edited.
                builder.AddAttribute(141, "readonly");
                builder.AddContent(142, body);
                builder.CloseElement();

                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "row");
                builder.OpenElement(145, "button");
                // Busy comes from the base class and disables every action while a Run call such
                // as the zip save is in progress.
                builder.AddAttribute(146, "disabled", Busy);
                builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(Submission.ToAddress, AddressLabel)));
                builder.AddContent(148, "Copy address");
                builder.CloseElement();
                builder.AddMarkupContent(149, "\r\n            ");
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "disabled", Busy);
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(subject, SubjectLabel)));
                builder.AddContent(153, "Copy subject");
                builder.CloseElement();
                builder.AddMarkupContent(154, "\r\n            ");
                builder.OpenElement(155, "button");
                builder.AddAttribute(156, "disabled", Busy);
                builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(body, BodyLabel)));
                builder.AddContent(158, "Copy email text");
                builder.CloseElement();
                builder.AddMarkupContent(159, "\r\n            ");
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "disabled", Busy);
                // Submission.MailtoUrl builds the link from the same subject and body shown above,
                // and the injected link service opens it.
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Links.Open(Submission.MailtoUrl(subject, body))));
                builder.AddContent(163, "Open in email app");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(164, "\r\n        ");
                builder.AddMarkupContent(165, "<p class=\"muted small\">Attach the zip file yourself; email apps can't attach it automatically. A long email may be cut off by your email app. If so, use Copy email text.</p>");

                builder.AddMarkupContent(166, "<h3>Attachment</h3>\r\n        ");
                builder.OpenElement(167, "p");
                builder.AddContent(168, ZipName);
                builder.AddContent(169, " contains your test file, the configuration, the validation report and the email text.");
                builder.CloseElement();
                builder.AddMarkupContent(170, "\r\n        ");
                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "row");
                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "class", "primary");
                builder.AddAttribute(175, "disabled", Busy);
                // Passes the previewed body so the email text saved in the zip matches what is on
                // screen.
                builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveZip(body)));
                builder.AddMarkupContent(177, "Save submission zip…");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Error and Notice come from the base class and are drawn outside both branches, so they
        // also appear on the gate view.
        if (Error != null)
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "banner fail");
            builder.AddContent(180, Error);
            builder.CloseElement();
        }

        if (Notice != null)
        {
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "banner info");
            builder.AddContent(183, Notice);
            builder.CloseElement();
        }

        // Shown only after a save returned a path, repeating the target address so the user knows
        // where to send the zip.
        if (SavedPath != null)
        {
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "banner pass");
            builder.AddAttribute(186, "id", "saved");
            builder.OpenElement(187, "strong");
            builder.AddContent(188, "Saved to ");
            builder.AddContent(189, SavedPath);
            builder.CloseElement();
            builder.AddMarkupContent(190, "\r\n        ");
            builder.OpenElement(191, "span");
            builder.AddContent(192, "Send the email to ");
            builder.AddContent(193, Submission.ToAddress);
            builder.AddContent(194, " with this zip attached.");
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
