using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevTool.Services;

/// <summary>
/// Filled in on the submit tab and checked by Submission.Validate.
/// </summary>
public class SubmissionForm
{
    public string Company { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";

    public string Product { get; set; } = "";
    public string? Vendors { get; set; }

    public const string DeliveryFtp = "FTP/SFTP upload";
    public const string DeliveryOther = "Other";
    public static readonly IReadOnlyList<string> DeliveryOptions = [DeliveryFtp, DeliveryOther];
    public string Delivery { get; set; } = DeliveryFtp;

    public static readonly IReadOnlyList<string> FrequencyOptions = ["Daily", "Several times a day", "Weekly", "Other"];
    public string Frequency { get; set; } = FrequencyOptions[0];
    /// <summary>
    /// Null means not given. Negative values are rejected by Validate.
    /// </summary>
    public int? InvoicesPerFile { get; set; }

    public string Notes { get; set; } = "";
}

/// <summary>
/// Builds the email, the report text and the zip for a certification request.
/// </summary>
public static class Submission
{
    public const string ToAddress = "certification@integrations.example";

    // Starts the subject line, so submissions are easy to pick out.
    public const string SubjectPrefix = "[GenericInvoiceSubmission]";

    public const string ConfigEntryName = "configuration.json";
    public const string ReportEntryName = "validation-report.txt";
    public const string EmailEntryName = "submission.txt";

    // mailto: has no agreed limit, but long links can be cut off on the way
    // to a mail program, so 1 800 leaves room.
    public const int MaxMailtoLength = 1800;

    // The tool's version: the informational version without its "+build"
    // suffix, or "dev" when the assembly carries none.
    public static readonly string ToolVersion =
        (typeof(Submission).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "dev").Split('+')[0];

    // A quick check that the file, the configuration, and the time zone are
    // still the ones the current report was made from. Changing any of them
    // after validating invalidates the result, so the email cannot go out
    // claiming a file the report did not see.
    public static string Fingerprint(string? fileContent, string? configJson, string? timeZoneId)
    {
        // The \0 separators keep text from matching when it only moves between fields, so "ab"+"c"
        // and "a"+"bc" hash differently. A null value hashes the same as an empty one. Only the
        // time zone is trimmed, so spaces around it do not make the report stale.
        var text = $"{fileContent}\0{configJson}\0{timeZoneId?.Trim()}";
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash);
    }

    public static bool IsCurrent(AppState state) =>
        state.Report is not null && state.ValidatedFingerprint == Fingerprint(state.FileContent, state.ConfigJson, state.TimeZoneId);

    /// <summary>
    /// Needs both a passing report and unchanged inputs since it was made.
    /// </summary>
    public static bool CanSubmit(AppState state) => state.Report is { Passed: true } && IsCurrent(state);

    // The vendor or distributor names in the file that validated, in the
    // order they turn up, spelled the way the export spells them. Falls back
    // to the configuration's Name when no invoice has a vendor set.
    public static string DefaultVendors(ValidationReport report, string configJson)
    {
        // Ignoring case, the first spelling seen is the one kept.
        var vendors = report.Invoices
            .Select(i => i.Vendor)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return vendors.Count > 0 ? string.Join(", ", vendors) : ConfigInfo(configJson).Name;
    }

    // Reads key, name, and version out of the configuration text for the
    // email and the validation report. Dates are not parsed, so a key that
    // looks like a date stays text.
    public static (string Key, string Name, string Version) ConfigInfo(string configJson)
    {
        try
        {
            // Only a JSON object is read. Any other root, such as an array, reports every value as
            // not set.
            using var reader = new JsonTextReader(new StringReader(configJson)) { DateParseHandling = DateParseHandling.None };
            if (JToken.ReadFrom(reader) is JObject root)
            {
                string Get(string name)
                {
                    // Property names match ignoring case, and the first match wins. A number such
                    // as Version 1 comes back as "1". A JSON null or an empty string shows as
                    // "(not set)".
                    var text = root.Properties()
                        .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value.ToString();
                    return string.IsNullOrEmpty(text) ? "(not set)" : text;
                }

                return (Get("Key"), Get("Name"), Get("Version"));
            }
        }
        catch (JsonException)
        {
            // Not valid JSON; every value is reported as not set.
        }

        return ("(not set)", "(not set)", "(not set)");
    }

    public static IReadOnlyDictionary<string, string> Validate(SubmissionForm form)
    {
        // Maps a SubmissionForm property name to its message. An empty result means the form can
        // be sent.
        var errors = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(form.Company)) errors["Company"] = "Enter your company name.";
        if (string.IsNullOrWhiteSpace(form.ContactName)) errors["ContactName"] = "Enter your name.";
        if (string.IsNullOrWhiteSpace(form.Email)) errors["Email"] = "Enter your email address.";
        else if (!IsEmail(form.Email)) errors["Email"] = "Enter a valid email address, like name@company.com.";
        if (string.IsNullOrWhiteSpace(form.Product)) errors["Product"] = "Enter the name of the software that produces the file.";
        if (string.IsNullOrWhiteSpace(form.Vendors)) errors["Vendors"] = "Enter the vendor or distributor name(s) in the file.";
        // A null value passes, because "not given" is allowed.
        if (form.InvoicesPerFile is < 0) errors["InvoicesPerFile"] = "Enter zero or more.";
        return errors;
    }

    // Something@something.something, with no spaces. A mail server accepts
    // more than this, but this catches the usual mistakes, like a missing ".com".
    private static bool IsEmail(string value)
    {
        var text = value.Trim();
        var at = text.IndexOf('@');
        // at < 1 rejects both a missing '@' (-1) and a leading one. Comparing with LastIndexOf
        // requires exactly one '@'.
        if (at < 1 || at != text.LastIndexOf('@') || text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var domain = text[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.') && !domain.Contains("..");
    }

    public static string Subject(SubmissionForm form) =>
        $"{SubjectPrefix} {form.Company.Trim()} - {form.Product.Trim()}";

    // Something like GenericInvoiceSubmission-companyname-20260504.zip: letters
    // and numbers only, lower case, dashes for the rest, and dated.
    public static string ZipFileName(string company, DateTime date)
    {
        // A run of other characters becomes one dash, a leading run is dropped, and a trailing
        // dash is trimmed. "Acme & Sons, Inc." gives "acme-sons-inc". Only ASCII letters count, so
        // a name with none becomes "company".
        var clean = new StringBuilder();
        foreach (var ch in company.Trim().ToLowerInvariant())
        {
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') clean.Append(ch);
            else if (clean.Length > 0 && clean[^1] != '-') clean.Append('-');
        }

        var firm = clean.ToString().Trim('-');
        return $"GenericInvoiceSubmission-{(firm.Length == 0 ? "company" : firm)}-{date:yyyyMMdd}.zip";
    }

    public static string Body(SubmissionForm form, AppState state, string zipFileName)
    {
        // Requires a report. The null-forgiving operator does not check for one.
        var report = state.Report!;
        var config = ConfigInfo(state.ConfigJson);
        var warnings = report.Issues.Count(i => i.Severity == IssueSeverity.Warning);
        var timeZone = string.IsNullOrWhiteSpace(state.TimeZoneId) ? "none" : state.TimeZoneId.Trim();
        var vendors = string.IsNullOrWhiteSpace(form.Vendors) ? "" : form.Vendors.Trim();
        var invoicesPerFile = form.InvoicesPerFile?.ToString() ?? "not given";
        var phone = string.IsNullOrWhiteSpace(form.Phone) ? "not given" : form.Phone.Trim();
        var notes = string.IsNullOrWhiteSpace(form.Notes) ? "None." : form.Notes.Trim();

        var sb = new StringBuilder();
        sb.AppendLine("Hello,");
        sb.AppendLine();
        sb.AppendLine("We would like to submit our Generic Invoice export for certification. The details are below and the test file and configuration are in the attached zip.");
        sb.AppendLine();
        sb.AppendLine("Contact");
        sb.AppendLine($"Company: {form.Company.Trim()}");
        sb.AppendLine($"Name: {form.ContactName.Trim()}");
        sb.AppendLine($"Email: {form.Email.Trim()}");
        sb.AppendLine($"Phone: {phone}");
        sb.AppendLine();
        sb.AppendLine("Export");
        sb.AppendLine($"Product or system: {form.Product.Trim()}");
        sb.AppendLine($"Vendor or distributor name(s) in the file: {vendors}");
        sb.AppendLine($"Delivery: {form.Delivery}");
        sb.AppendLine($"How often files are sent: {form.Frequency}");
        sb.AppendLine($"Typical invoices per file: {invoicesPerFile}");
        sb.AppendLine();
        sb.AppendLine("Configuration");
        sb.AppendLine($"Key: {config.Key}");
        sb.AppendLine($"Name: {config.Name}");
        sb.AppendLine($"Version: {config.Version}");
        sb.AppendLine();
        sb.AppendLine("Validation");
        sb.AppendLine($"Tested file: {state.FileName}");
        sb.AppendLine($"Result: {(report.Passed ? "Passed" : "Failed")}");
        sb.AppendLine($"Invoices: {report.Invoices.Count}");
        sb.AppendLine($"Lines: {report.Invoices.Sum(i => i.LineCount)}");
        sb.AppendLine($"Warnings: {warnings}");
        sb.AppendLine($"Culture: {report.Culture}");
        sb.AppendLine($"Time zone: {timeZone}");
        sb.AppendLine();
        sb.AppendLine("Test file checklist");
        foreach (var line in CoverageLines(report.Coverage))
        {
            sb.AppendLine($"- {line}");
        }
        sb.AppendLine();
        sb.AppendLine($"Tool version: {ToolVersion}");
        sb.AppendLine($"Attachment: {zipFileName}");
        sb.AppendLine();
        sb.AppendLine("Notes");
        sb.AppendLine(notes);
        sb.AppendLine();
        sb.AppendLine("Thank you,");
        sb.Append(form.ContactName.Trim());
        // Line breaks are normalised to \n so the text is the same on every platform. MailtoUrl
        // turns them into CRLF.
        return sb.ToString().Replace("\r\n", "\n");
    }

    // One checklist line per coverage item. Coverage is nullable for
    // reports built without one.
    public static IReadOnlyList<string> CoverageLines(FileCoverage? c)
    {
        if (c is null)
        {
            return ["Not checked"];
        }

        return
        [
            $"Typical expenses: {Status(c.Expenses)}",
            $"Multiples of the same item on one line: {Status(c.Multiples)}",
            $"A return: {Status(c.Returns)}",
            $"Weighted items: {Status(c.Weighted)}",
            $"Multiple invoices in one file: {Status(c.MultipleInvoices)}",
            $"Items in the same order every time: {Status(c.Order)}",
        ];
    }

    /// <summary>
    /// The default arm prints the enum name for any value not listed here.
    /// </summary>
    private static string Status(CoverageStatus s) => s switch
    {
        CoverageStatus.Found => "found",
        CoverageStatus.NotFound => "not found",
        CoverageStatus.Optional => "optional, not found",
        CoverageStatus.CheckByHand => "check by hand",
        CoverageStatus.Problem => "problem, see the warnings",
        _ => s.ToString(),
    };

    public static string ReportText(AppState state)
    {
        // Requires a report, as in Body.
        var report = state.Report!;
        var sb = new StringBuilder();
        sb.AppendLine("Validation report");
        sb.AppendLine($"File: {state.FileName}");
        sb.AppendLine($"Result: {(report.Passed ? "Passed" : "Failed")}");
        sb.AppendLine($"Errors: {report.Issues.Count(i => i.Severity == IssueSeverity.Error)}");
        sb.AppendLine($"Warnings: {report.Issues.Count(i => i.Severity == IssueSeverity.Warning)}");
        sb.AppendLine($"Infos: {report.Issues.Count(i => i.Severity == IssueSeverity.Info)}");
        sb.AppendLine($"Invoices: {report.Invoices.Count}");
        sb.AppendLine($"Lines: {report.Invoices.Sum(i => i.LineCount)}");
        sb.AppendLine($"Culture: {report.Culture}");
        sb.AppendLine($"Time zone: {(string.IsNullOrWhiteSpace(state.TimeZoneId) ? "none" : state.TimeZoneId.Trim())}");
        sb.AppendLine($"Tool version: {ToolVersion}");
        sb.AppendLine();
        sb.AppendLine("Test file checklist");
        foreach (var line in CoverageLines(report.Coverage))
        {
            sb.AppendLine($"- {line}");
        }
        sb.AppendLine();
        sb.AppendLine($"Issues ({report.Issues.Count})");
        if (report.Issues.Count == 0) sb.AppendLine("None.");
        foreach (var issue in report.Issues)
        {
            // A missing line, field or value prints as "-".
            sb.AppendLine($"{issue.Severity} | line {issue.Line?.ToString() ?? "-"} | field {issue.Field ?? "-"} | value {issue.Value ?? "-"} | {issue.Message}");
        }
        return sb.ToString().Replace("\r\n", "\n");
    }

    // The test file goes in as is, under its own name, so its contents are
    // exactly what was validated. The configuration as JSON, the report as
    // text, and the email text too.
    public static byte[] BuildZip(AppState state, string emailBody)
    {
        // A null name becomes invoices.csv. GetFileName drops any folder part, so the entry sits
        // at the root of the zip.
        var fileName = Path.GetFileName(state.FileName ?? "invoices.csv");
        // The match is exact, so renaming a test file with one of the fixed names keeps two
        // entries from sharing a name.
        if (fileName is ConfigEntryName or ReportEntryName or EmailEntryName)
        {
            fileName = "test-" + fileName;
        }

        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. The archive must be
        // disposed before ToArray, because it finishes writing the zip then.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            Add(zip, fileName, state.FileContent ?? "");
            Add(zip, ConfigEntryName, IndentJson(state.ConfigJson));
            Add(zip, ReportEntryName, ReportText(state));
            Add(zip, EmailEntryName, emailBody);
        }

        return stream.ToArray();
    }

    private static void Add(ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // UTF-8 without a byte order mark. Disposing the writer flushes it and closes the entry.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    // Indents the configuration so the file is easy to read; text that is
    // not valid JSON goes in as it is.
    private static string IndentJson(string json)
    {
        try
        {
            // Dates are not parsed, so a key that looks like one stays text.
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader).ToString(Formatting.Indented);
        }
        catch (JsonException)
        {
            return json;
        }
    }

    public static string MailtoUrl(string subject, string body)
    {
        string Build(string text) =>
            $"mailto:{ToAddress}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(text.Replace("\r\n", "\n").Replace("\n", "\r\n"))}";

        var url = Build(body);
        // The limit is measured on the escaped URL. Above it, the subject stays in full and only
        // the body is swapped for the short one.
        return url.Length <= MaxMailtoLength ? url : Build(ShortMailBody);
    }

    // Short enough that the URL is unlikely to be cut off on the way to a
    // mail program, and the zip has the full details.
    public const string ShortMailBody =
        "Hello,\n\nWe would like to submit our Generic Invoice export for certification. Please paste the email text copied from the tool here, and attach the submission zip.\n";
}
