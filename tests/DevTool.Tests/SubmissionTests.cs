/*
 * Tests that a submission depends on four things: the form's field rules, a validation report that
 * matches the current inputs, the layout and names of the submission zip, and which links may be
 * opened. Validated builds an AppState from the starter sample and the standard configuration and
 * stores that file's report, which is the passing starting point for the currency and zip tests.
 * TextFile is a fake browser file that runs a callback when its stream is opened, so a test can
 * trigger Reset in the middle of a read.
 */
using System.IO.Compression;
using DevTool.Services;
using Microsoft.AspNetCore.Components.Forms;

namespace DevTool.Tests;

/// <summary>What the submission rests on: the form's rules, the current report, the zip and the links it may open.</summary>
public class SubmissionTests
{
    private static AppState Validated()
    {
        var state = new AppState { FileName = "sample.csv", FileContent = StarterFiles.SampleCsv, ConfigJson = StarterFiles.StandardConfigurationJson() };
        // SetReport stores a report made from the state's current FileContent and ConfigJson, so
        // CanSubmit starts out true for this state.
        state.SetReport(FileValidator.Validate(state.FileContent, state.ConfigJson));
        return state;
    }

    [Theory]
    [InlineData("ann@acme.test", null)]
    [InlineData("", "Enter your email address.")]
    [InlineData("ann@acme", "Enter a valid email address, like name@company.com.")]
    [InlineData("@acme.test", "Enter a valid email address, like name@company.com.")]
    [InlineData("ann@x@acme.test", "Enter a valid email address, like name@company.com.")]
    [InlineData("ann@acme..test", "Enter a valid email address, like name@company.com.")]
    [InlineData("ann smith@acme.test", "Enter a valid email address, like name@company.com.")]
    public void An_email_address_needs_one_at_and_a_dotted_domain(string email, string? error)
    {
        var form = new SubmissionForm { Company = "Acme", ContactName = "Ann", Email = email, Product = "ERP", Vendors = "ACME" };

        // GetValueOrDefault returns null when Validate produced no "Email" key, so a null row
        // means the address was accepted.
        Assert.Equal(error, Submission.Validate(form).GetValueOrDefault("Email"));
    }

    [Fact]
    public void Every_required_field_and_a_negative_count_are_named()
    {
        // A blank Company counts as missing, and every other required field is left unset, so each
        // one must show up as a key alongside the negative InvoicesPerFile. Order() sorts the
        // keys, so the assertion does not depend on dictionary order.
        var errors = Submission.Validate(new SubmissionForm { Company = " ", InvoicesPerFile = -1 });

        Assert.Equal(["Company", "ContactName", "Email", "InvoicesPerFile", "Product", "Vendors"], errors.Keys.Order());
    }

    [Fact]
    public void A_report_is_current_only_for_the_inputs_it_was_made_from()
    {
        var state = Validated();
        Assert.True(Submission.CanSubmit(state));

        // Changing TimeZoneId keeps the report current, but adding one trailing space to
        // ConfigJson makes it stale, so the configuration text is compared exactly.
        state.TimeZoneId = " ";
        Assert.True(Submission.CanSubmit(state));
        state.ConfigJson += " ";
        Assert.False(Submission.IsCurrent(state));

        // Reset clears the report and file name and returns to the Start tab. It raises ResetCount
        // from 0 to 1 and leaves the form keyed to standard-v1.
        state.Reset();
        Assert.Equal((null, null, AppTabs.Start, 1), (state.Report, state.FileName, state.ActiveTab, state.ResetCount));
        Assert.Equal("standard-v1", state.Form.Key);
    }

    [Fact]
    public async Task A_file_read_that_a_reset_overtakes_is_discarded()
    {
        var state = new AppState();

        // The first file's callback does nothing, so its text is returned. The second calls Reset
        // as its stream opens, so that read returns null.
        Assert.Equal("a,b", await state.ReadUnlessResetAsync(new TextFile("a,b", () => { })));
        Assert.Null(await state.ReadUnlessResetAsync(new TextFile("a,b", state.Reset)));
    }

    [Fact]
    public void The_zip_holds_the_file_under_its_own_name_unless_that_name_is_taken()
    {
        var state = Validated();
        // Naming the data file configuration.json clashes with the configuration entry, so the
        // data file is stored under the other name.
        state.FileName = "configuration.json";

        using var zip = new ZipArchive(new MemoryStream(Submission.BuildZip(state, "body")));

        Assert.Equal(["test-configuration.json", "configuration.json", "validation-report.txt", "submission.txt"], zip.Entries.Select(e => e.Name));
        using var report = new StreamReader(zip.GetEntry("validation-report.txt")!.Open());
        // The report uses \n line endings and names the file by the name it was given.
        Assert.StartsWith("Validation report\nFile: configuration.json\nResult: Passed\nErrors: 0", report.ReadToEnd());
        // The company name is trimmed and lowercased, each run of punctuation and spaces becomes
        // one hyphen, and the date is added as yyyyMMdd, giving acme-sons-inc-20260504.
        Assert.Equal("GenericInvoiceSubmission-acme-sons-inc-20260504.zip", Submission.ZipFileName("  Acme & Sons, Inc. ", new DateTime(2026, 5, 4)));
        // A name with no ASCII letters or digits falls back to "company".
        Assert.Equal("GenericInvoiceSubmission-company-20260504.zip", Submission.ZipFileName("Ü & Ö", new DateTime(2026, 5, 4)));
    }

    [Fact]
    public void A_long_email_falls_back_to_the_short_text_in_the_mail_link()
    {
        // A 2000-character body makes the link too long, so MailtoUrl uses ShortMailBody instead,
        // turning \n into \r\n before escaping it.
        var url = Submission.MailtoUrl("Subject", new string('x', 2000));

        Assert.Equal($"mailto:{Submission.ToAddress}?subject=Subject&body={Uri.EscapeDataString(Submission.ShortMailBody.Replace("\n", "\r\n"))}", url);
        Assert.True(ExternalLinks.IsAllowed(url));
    }

    /// <summary>
    /// The scheme match ignores case. A mailto link is allowed only when it goes to ToAddress
    /// alone, with no extra or cc recipients, and null is refused.
    /// </summary>
    [Theory]
    [InlineData(ExternalLinks.SpecUrl, true)]
    [InlineData("MAILTO:" + Submission.ToAddress, true)]
    [InlineData("http://example.com/", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("mailto:someone@example.com?subject=x", false)]
    [InlineData("mailto:" + Submission.ToAddress + ",someone@example.com", false)]
    [InlineData("mailto:" + Submission.ToAddress + "?subject=x&cc=someone@example.com", false)]
    [InlineData(null, false)]
    public void Only_https_and_the_submission_email_may_be_opened(string? url, bool allowed)
    {
        Assert.Equal(allowed, ExternalLinks.IsAllowed(url));
    }

    private sealed class TextFile(string text, Action whileReading) : IBrowserFile
    {
        public string Name => "file.csv";
        public DateTimeOffset LastModified => DateTimeOffset.Now;
        public long Size => text.Length;
        public string ContentType => "text/csv";

        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default)
        {
            // The callback runs before the stream is returned, which is the moment a real read
            // would start.
            whileReading();
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        }
    }
}
