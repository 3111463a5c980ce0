/*
 * Drives the tool's rendered pages through bUnit, one test per job. Each test opens the app on a
 * tab, clicks, types and uploads as a user would, then checks the markup and the shared State.
 * State carries the file, configuration, report and active tab between tabs, so a test can also
 * set it directly and watch a page react. Saves go through the file or folder dialog, with the
 * reply set beforehand by Answer. Opened links are checked by AssertOpened.
 */
using System.IO.Compression;
using Bunit;
using DevTool.Services;

namespace DevTool.Tests;

/// <summary>Each job of the tool, from its button to its result.</summary>
public class JobTests : ToolContext
{
    /// <summary>
    /// A new temporary folder is made for each test, since xUnit builds a new instance for every
    /// test, so saved files do not collide between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("devtool-job").FullName;

    [Fact]
    public void Shell_switches_tabs_starts_over_after_asking_and_opens_the_docs()
    {
        // The tab opened is confirmed by the active nav button and by the tab's own text.
        var app = Open(AppTabs.Validate);
        Assert.Equal("Validate", app.Find("nav button.active").TextContent);
        Assert.Contains("Check a vendor file", app.Find("main").TextContent);
        Assert.Equal("Version 1.0.0", app.Find("footer span").TextContent);

        State.FileName = "a.csv";
        // Start over asks first. Cancel keeps both the file name and the tab; only the
        // confirmation clears the file and returns to Start.
        Click(app, "button", "Start over");
        Click(app, "button", "Cancel");
        Assert.Equal(("a.csv", AppTabs.Validate), (State.FileName, State.ActiveTab));
        Click(app, "button", "Start over");
        Click(app, "button", "Yes, start over");
        Assert.Equal((null, AppTabs.Start), (State.FileName, State.ActiveTab));
        Assert.Contains("Follow these steps", app.Find("main").TextContent);

        // The footer link opens the specification address.
        app.Find("footer a").Click();
        AssertOpened(ExternalLinks.SpecUrl);
    }

    [Fact]
    public void Start_here_leads_to_the_tabs_and_shows_the_last_result()
    {
        var app = Open(AppTabs.Start);
        // With no report yet, the start page says the file has not been checked.
        Assert.Contains("Not checked yet", app.Find("main").TextContent);
        Click(app, "button", "Go to Starter files");
        Assert.Equal(AppTabs.StarterFiles, State.ActiveTab);

        // Setting a report straight into State and switching the tab makes the page re-render.
        // WaitForAssertion retries until the passing banner shows the counts for the file.
        State.FileName = StarterFiles.SampleFileName;
        State.SetReport(FileValidator.Validate(StarterFiles.SampleCsv, StarterFiles.StandardConfigurationJson()));
        State.ActiveTab = AppTabs.Start;
        app.WaitForAssertion(() => Assert.Equal("0 errors, 0 warnings in sample-invoice.csv", app.Find(".banner.pass span").TextContent));
        // The first checklist badges reflect what the report found in the file.
        Assert.Equal(["found in your file", "found in your file", "not found yet"], app.FindAll(".checklist .badge").Take(3).Select(b => b.TextContent));
        Click(app, "button", "Open the specification");
        AssertOpened(ExternalLinks.SpecUrl);
        Click(app, "button", "Submit for certification");
        Assert.Equal(AppTabs.Submit, State.ActiveTab);
    }

    [Fact]
    public void Validate_checks_a_file_against_its_configuration_until_an_input_changes()
    {
        var app = Open(AppTabs.Validate);
        // Upload slot 0 takes the data file and slot 1 the configuration. Reading an upload is
        // asynchronous, so the test waits until the configuration's name appears.
        Upload(app, 0, StarterFiles.SampleCsv, "sample.csv");
        Upload(app, 1, StarterFiles.StandardConfigurationJson(), "standard-v1.json");
        app.WaitForAssertion(() => Assert.Equal("standard-v1.json", app.FindAll(".file-name")[1].TextContent));

        Click(app, "button.primary", "Validate");
        Assert.Equal("Ready for Contoso 0 errors, 0 warnings.", app.Find(".banner.pass").TextContent);
        // There is one row per vendor in the file. Expanding the first row shows that invoice's
        // expense charges.
        Assert.Equal(["SAMPLEFOODS", "DEMOPRODUCE"], app.FindAll("tbody tr td:nth-child(2)").Select(c => c.TextContent));
        app.FindAll("tbody button.link")[0].Click();
        Assert.EndsWith("Expenses:\n                                Fuel 7.50, Shipping 12.00", app.Find("tr.detail td:nth-child(2)").TextContent);
        Assert.Equal("found in your file", app.Find(".checklist .badge").TextContent);

        // Changing the time zone makes the report stale: a warning banner appears and the
        // checklist drops back to not checked.
        app.Find("select").Change("UTC");
        Assert.Contains("This result is out of date", app.Find(".banner.warn").TextContent);
        Assert.Equal("not checked yet", app.Find(".checklist .badge").TextContent);

        // Each Clear empties one input. With both the file and the configuration gone, Validate is
        // disabled.
        Click(app, "button.link", "Clear");
        Click(app, "button.link", "Clear");
        Assert.Equal((null, null, ""), (State.FileContent, State.ConfigFileName, State.ConfigJson));
        Assert.True(app.Find("button.primary").HasAttribute("disabled"));
    }

    [Fact]
    public void Build_config_generates_a_configuration_from_a_sample_saves_it_and_validates_with_it()
    {
        var app = Open(AppTabs.BuildConfig);
        Upload(app, 0, StarterFiles.SampleCsv, "sample.csv");
        app.WaitForAssertion(() => Assert.Equal("sample.csv", State.BuildFileName));

        // Generate infers a draft from the sample, scrolls to it through JavaScript, explains the
        // delimiter it chose and leaves a placeholder key.
        Click(app, "button", "Generate");
        Assert.StartsWith("Generated a configuration from sample.csv: 19 columns mapped, 0 need attention.", app.Find(".banner.info").TextContent);
        JSInterop.VerifyInvoke("devtool.scrollTo");
        Assert.Contains("Delimiter is comma (19 columns).", app.Find("main").TextContent);
        Assert.Equal("{SUPPLIER NAME}-v1", State.Form.Key);

        // The first text input is the configuration key.
        app.FindAll("input[type=text]")[0].Input("acme-v1");
        // Picking the empty option in the first mapping row unmaps the vendor, and the read-only
        // preview shows it as null.
        app.Find("table select").Change("");
        Assert.Contains("\"VendorIdentifier\": null", app.Find("textarea[readonly]").TextContent);

        var path = Path.Combine(_folder, "acme.json");
        // The path given to Answer is where the save lands, as the banner confirms. The file holds
        // the edited key.
        Answer(path);
        Click(app, "button", "Save JSON…");
        app.WaitForAssertion(() => Assert.Equal("Saved to " + path, app.Find(".banner.info").TextContent));
        Assert.Equal("acme-v1", Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))["Key"]!.ToString());

        // This button switches to Validate and carries the build sample and the saved JSON into
        // its inputs.
        Click(app, "button", "Validate with this config");
        app.WaitForAssertion(() => Assert.Equal((AppTabs.Validate, "sample.csv", File.ReadAllText(path)), (State.ActiveTab, State.FileName, State.ConfigJson)));
        Assert.Equal(File.ReadAllText(path), app.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public void Build_config_refuses_json_that_is_not_a_configuration_and_edits_the_expenses()
    {
        var app = Open(AppTabs.BuildConfig);
        // Pasted JSON that is not an object is refused with the form's own message.
        app.Find("textarea:not([readonly])").Input("[1, 2]");
        Click(app, "button", "Load pasted JSON");
        Assert.Equal("That is not a usable configuration: The configuration must be a JSON object.", app.Find(".banner.fail").TextContent);

        // Unchecking the checked box, which is the header, switches the preview to index mapping.
        app.Find("input[type=checkbox][checked]").Change(false);
        Assert.Contains("\"HasHeader\": false", app.Find("textarea[readonly]").TextContent);
        Assert.Contains("\"IndexMapping\": {", app.Find("textarea[readonly]").TextContent);
        // Add creates an expense row. Its item code and expense name appear in the preview as a
        // key and value pair.
        Click(app, "button", "Add");
        app.FindAll("input[placeholder='item code']").Last().Input("DEPOSIT");
        app.FindAll("input[list=expense-names]").Last().Input("Fee");
        Assert.Contains("\"DEPOSIT\": \"Fee\"", app.Find("textarea[readonly]").TextContent);

        // While editing the JSON directly, a value of the wrong type fails on Apply. Cancel drops
        // the edit and keeps the expense added before it.
        var edit = app.FindAll("label.check input").First(i => i.ParentElement!.TextContent.Contains("Edit JSON directly"));
        edit.Change(true);
        app.FindAll("textarea").Last().Input("{ \"Version\": \"x\" }");
        Click(app, "button", "Apply");
        Assert.StartsWith("The configuration has a value of the wrong type", app.FindAll(".banner.fail").Last().TextContent);
        Click(app, "button", "Cancel");
        Assert.Contains("\"DEPOSIT\": \"Fee\"", app.Find("textarea[readonly]").TextContent);

        // An uploaded configuration replaces the form and records its file name. The standard
        // configuration then resets the key and forgets that name.
        Upload(app, 1, StarterFiles.StandardConfigurationJson("file-v1", "File"), "file.json");
        app.WaitForAssertion(() => Assert.Equal(("file-v1", "file.json"), (State.Form.Key, State.BuildJsonFileName)));
        Click(app, "button", "Use the standard configuration");
        Assert.Equal(("standard-v1", null), (State.Form.Key, State.BuildJsonFileName));

        // A sample too large to check on every change waits for Validate now.
        Upload(app, 0, StarterFiles.SampleCsv + string.Concat(Enumerable.Repeat(StarterFiles.SampleCsv[StarterFiles.SampleCsv.IndexOf('\n')..], 8000)), "large.csv");
        // The large file repeats the sample's data rows 8000 times after its single header, enough
        // to bring up the large-file notice.
        app.WaitForAssertion(() => Assert.Contains("The file is large", app.Find("main").TextContent));
        Click(app, "button", "Validate now");
        Assert.Contains("Invoices", app.Find("main").TextContent);
    }

    [Fact]
    public void Starter_files_follow_the_key_and_are_saved_to_a_folder_asking_before_overwriting()
    {
        var app = Open(AppTabs.StarterFiles);
        // Typing a key rewrites the JSON starter. The two Copy buttons copy the JSON and the
        // sample CSV.
        app.Find("input").Input("acme-v1");
        Assert.Contains("\"Key\": \"acme-v1\"", app.FindAll("textarea")[0].TextContent);
        Click(app, "button", "Copy");
        Assert.Equal("JSON copied to the clipboard.", app.Find(".banner.info").TextContent);
        app.FindAll("button").Last(b => b.TextContent == "Copy").Click();
        Assert.Equal("Sample CSV copied to the clipboard.", app.Find(".banner.info").TextContent);

        // Two replies are given, one for each of the two saves below.
        Answer(_folder, _folder);
        Click(app, "button", "Save starter files…");
        app.WaitForAssertion(() => Assert.StartsWith("Saved: ", app.Find(".banner.info").TextContent));
        Assert.Contains("\"Key\": \"acme-v1\"", File.ReadAllText(Path.Combine(_folder, StarterFiles.ConfigurationFileName)));
        Assert.StartsWith("Vendor,InvoiceNumber", File.ReadAllText(Path.Combine(_folder, StarterFiles.SampleFileName)));

        // Saving again into the same folder warns that the files exist, and writes only after
        // Overwrite.
        Click(app, "button", "Save starter files…");
        app.WaitForAssertion(() => Assert.Contains("Files already exist in " + _folder, app.Find(".banner.warn").TextContent));
        Click(app, "button", "Overwrite");
        Assert.StartsWith("Saved: ", app.Find(".banner.info").TextContent);
    }

    [Fact]
    public void Submit_prepares_the_email_and_the_zip_for_a_current_passing_report()
    {
        var app = Open(AppTabs.Submit);
        Assert.Equal("Not validated yet", app.Find(".banner.warn strong").TextContent);

        // With a passing report in State, going to Validate and back to Submit shows four field
        // errors for the empty details and fills the vendors from the report.
        State.FileName = "sample.csv";
        State.FileContent = StarterFiles.SampleCsv;
        State.ConfigJson = StarterFiles.StandardConfigurationJson();
        State.SetReport(FileValidator.Validate(State.FileContent, State.ConfigJson));
        Click(app, "button", "Go to Validate");
        Click(app, "nav button", AppTabs.Submit);
        app.WaitForAssertion(() => Assert.Equal(4, app.FindAll(".field-error").Count));
        Assert.Equal("SAMPLEFOODS, DEMOPRODUCE", app.Find("#vendors").GetAttribute("value"));

        app.Find("#company").Input("Acme & Sons");
        app.Find("#contact").Input("Ann");
        // An address without a full domain gets the format error; the next address with one clears
        // it.
        app.Find("#email").Input("ann@acme");
        Assert.Equal("Enter a valid email address, like name@company.com.", app.Find(".field-error").TextContent);
        app.Find("#email").Input("ann@acme.test");
        app.Find("#product").Input("AcmeERP");
        // The subject joins a fixed tag, the company and the product.
        Assert.Equal((Submission.ToAddress, "[GenericInvoiceSubmission] Acme & Sons - AcmeERP"), (app.Find("#email-to").TextContent, app.Find("#email-subject").TextContent));
        Click(app, "button", "Copy address");
        Assert.Equal("Address copied to the clipboard.", app.Find(".banner.info").TextContent);
        Click(app, "button", "Open in email app");
        AssertOpened(Submission.MailtoUrl("[GenericInvoiceSubmission] Acme & Sons - AcmeERP", app.Find("#email-body").TextContent));

        // An empty reply takes the suggested file name in the working folder, which is where the
        // zip is expected.
        Answer("");
        Click(app, "button", "Save submission zip…");
        var zip = Path.Combine(Environment.CurrentDirectory, Submission.ZipFileName("Acme & Sons", DateTime.Today));
        app.WaitForAssertion(() => Assert.Equal("Saved to " + zip, app.Find("#saved strong").TextContent));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["sample.csv", "configuration.json", "validation-report.txt", "submission.txt"], archive.Entries.Select(e => e.Name));
        // The zip lands in the working folder rather than the test folder, so the test deletes it.
        File.Delete(zip);
    }
}
