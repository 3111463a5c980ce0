using DevTool.Services;

namespace DevTool.Tests;

/// <summary>The checks that tell a vendor what the importer would do with its file.</summary>
public class ValidatorTests
{
    private static readonly string Standard = StarterFiles.StandardConfigurationJson();

    private const string Header = "Vendor,InvoiceNumber,InvoiceDate,Store,InvoiceTotalAmount,Item,Description,Quantity,Price,Size,PackSize,IsWeighted\n";

    private static ValidationReport Validate(string rows, string? json = null) => FileValidator.Validate(Header + rows, json ?? Standard);

    [Fact]
    public void The_sample_passes_with_its_invoices_and_coverage()
    {
        var report = FileValidator.Validate(StarterFiles.SampleCsv, Standard);

        Assert.True(report.Passed);
        Assert.Empty(report.Issues);
        // For each invoice, the line total plus the expense total equals the declared total: 71.25
        // + 19.50 = 90.75 and 28 + 4 = 32.
        Assert.Equal([("SAMPLEFOODS", 2, 71.25m, 19.50m, 90.75m), ("DEMOPRODUCE", 1, 28m, 4m, 32m)],
            report.Invoices.Select(i => (i.Vendor, i.LineCount, i.LinesTotal, i.ExpensesTotal, i.DeclaredTotal!.Value)));
        Assert.Equal(["Fuel", "Shipping"], report.Invoices[0].Expenses.Select(e => e.Key));
        // Six coverage statuses are checked here; the sixth one, Multiples in the later test,
        // cannot be decided from this file and is marked CheckByHand.
        Assert.Equal(new FileCoverage(CoverageStatus.Found, CoverageStatus.Found, CoverageStatus.NotFound, CoverageStatus.Found, CoverageStatus.Found, CoverageStatus.CheckByHand), report.Coverage);
    }

    [Fact]
    public void Values_the_importer_misreads_are_errors_at_their_line()
    {
        var report = Validate("V,1,2026-01-05,S1,,A,Apples,\"12,50\",1.00,EA,1 ct,maybe\n" +
                              "V,1,2026-01-06,S2,,B,Pears,1,x,EA,1 ct,no\n" +
                              "V,2,05/01/2026,S1,,C,,1,1.00,EA,1 ct,false\n");

        Assert.False(report.Passed);
        Assert.Contains(report.Issues, i => i is { Line: 2, Field: "ItemQuantity" } && i.Message.Contains("this would be 1250"));
        Assert.Contains(report.Issues, i => i is { Line: 2, Field: "IsWeighted", Value: "maybe" });
        Assert.Contains(report.Issues, i => i is { Line: 3, Field: "ItemPrice", Value: "x" } && i.Message.Contains("not a number"));
        // Later lines of an invoice are only compared with its first.
        Assert.Contains(report.Issues, i => i is { Line: 3, Field: "StoreIdentifier", Value: "S2", Severity: IssueSeverity.Error });
        Assert.Contains(report.Issues, i => i is { Line: 3, Field: "InvoiceDate", Value: "2026-01-06" });
        // The message for 05/01/2026 offers 2026-05-01 as the ISO form.
        Assert.Contains(report.Issues, i => i is { Line: 4, Field: "InvoiceDate", Value: "05/01/2026" } && i.Message.Contains("2026-05-01"));
        Assert.Contains(report.Issues, i => i is { Line: 4, Field: "ItemDescription", Severity: IssueSeverity.Error });
    }

    [Fact]
    public void Warnings_leave_a_file_passing()
    {
        var report = Validate("V,1,2026-01-05,S1,9.00,A,Apples,1,5.00,,1 ct,\n" +
                              "V,1,2026-01-05,S1,9.00,A,Apples,1,3.00,EA,1 ct,\n");

        Assert.True(report.Passed);
        Assert.Equal([(2, "InvoiceTotalAmount"), (2, "ItemSizeIdentifier"), (3, "ItemIdentifier")],
            report.Issues.Select(i => (i.Line!.Value, i.Field)).Order());
        Assert.All(report.Issues, i => Assert.Equal(IssueSeverity.Warning, i.Severity));
        Assert.Equal(CoverageStatus.CheckByHand, report.Coverage!.Multiples);
    }

    [Fact]
    public void Configuration_mistakes_are_named()
    {
        // An unknown key is named by its full path, and the message suggests the nearest known
        // key.
        var misspelt = Standard.Replace("\"DateFormat\"", "\"DateFormt\"");
        Assert.Contains(FileValidator.Validate(StarterFiles.SampleCsv, misspelt).Issues,
            i => i.Field == "InvoiceConfiguration.DateFormt" && i.Message.Contains("Did you mean 'DateFormat'?"));

        // IsUtc is added next to ExpenseColumns, and the message names the section where it
        // belongs.
        var misplaced = Standard.Replace("\"ExpenseColumns\": {}", "\"ExpenseColumns\": {}, \"IsUtc\": true");
        Assert.Contains(FileValidator.Validate(StarterFiles.SampleCsv, misplaced).Issues,
            i => i.Message.Contains("It belongs in InvoiceConfiguration, next to NameMapping."));

        // The IndexMapping indexes count from zero against Header: 1 is InvoiceNumber, 5 is Item,
        // 7 is Quantity and 8 is Price. ItemDescription is left unmapped and there is no Version
        // key, which gives one error and one warning.
        var byIndex = """{ "Key": "k", "Name": "n", "InvoiceConfiguration": { "HasHeader": true, "IndexMapping": { "InvoiceIdentifier": 1, "ItemIdentifier": 5, "ItemQuantity": 7, "ItemPrice": 8 } } }""";
        var report = Validate("V,1,2026-01-05,S1,,A,Apples,1,5.00,EA,1 ct,\n", byIndex);
        Assert.Contains(report.Issues, i => i.Field == "IndexMapping.ItemDescription" && i.Severity == IssueSeverity.Error);
        Assert.Contains(report.Issues, i => i.Field == "Version" && i.Severity == IssueSeverity.Warning);

        // Only the first 52 characters of the parse message are compared, so any text after the
        // position is not checked.
        Assert.Equal("Configuration: not valid JSON at line 1, position 1.", FileValidator.Validate("", "{,").Issues.Single().Message[..52]);
        // Valid JSON without InvoiceConfiguration produces this one issue and nothing else.
        Assert.Equal("Configuration: InvoiceConfiguration is required.", FileValidator.Validate("", """{ "Key": "k", "Name": "n", "Version": 1 }""").Issues.Single().Message);
    }

    [Fact]
    public void An_invoice_section_alone_is_wrapped_and_a_short_row_is_reported_once()
    {
        // Only the InvoiceConfiguration section is passed in. The validator wraps it and adds an
        // Info issue to say it did so.
        var section = Newtonsoft.Json.Linq.JObject.Parse(Standard)["InvoiceConfiguration"]!.ToString();

        var report = FileValidator.Validate(StarterFiles.SampleCsv + "\nSAMPLEFOODS,10002", section);

        Assert.Contains(report.Issues, i => i.Severity == IssueSeverity.Info && i.Message.Contains("only the InvoiceConfiguration section"));
        var shortRow = Assert.Single(report.Issues, i => i.Severity == IssueSeverity.Error);
        Assert.Equal((8, "SAMPLEFOODS,10002"), (shortRow.Line!.Value, shortRow.Value));
    }
}
