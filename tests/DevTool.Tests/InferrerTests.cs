/*
 * Tests ConfigInferrer.Infer, which reads a raw file and returns three things: a draft
 * configuration as JSON text, issues explaining each guess, and a validation of the file under
 * that draft. The draft records the guessed delimiter, header, mapping mode and date format. When
 * no delimiter can be found, there is no draft and no validation, only an issue.
 */
using DevTool.Services;
using Newtonsoft.Json.Linq;

namespace DevTool.Tests;

/// <summary>The first configuration draft inferred from a file.</summary>
public class InferrerTests
{
    /// <summary>
    /// Parses the draft JSON text and returns its InvoiceConfiguration section.
    /// </summary>
    private static JObject Invoice(InferenceResult result) => (JObject)JObject.Parse(result.ConfigJson)["InvoiceConfiguration"]!;

    [Fact]
    public void A_file_with_aliased_headers_gets_a_name_mapping_that_validates()
    {
        // This file is split by semicolons, uses aliased header names and has an unrecognized Fuel
        // Surcharge column. Both rows belong to one invoice.
        var file = "Supplier;Inv No;Date;Store;SKU;Desc;Qty;Unit Price;Fuel Surcharge\n" +
                   "ACME;A1;2026-01-05;9875;X1;Apples;2;1.50;3.00\n" +
                   "ACME;A1;2026-01-05;9875;X2;Pears;1;2.00;3.00\n";

        var result = ConfigInferrer.Infer(file);

        var invoice = Invoice(result);
        // The semicolon is detected, and because there is a header, columns are mapped by name.
        Assert.Equal((";", true, true, "yyyy-MM-dd"), ((string)invoice["ColumnDelimiter"]!, (bool)invoice["HasHeader"]!, (bool)invoice["UseNameMapping"]!, (string)invoice["DateFormat"]!));
        // Each recognized field maps to the header text exactly as written. Fuel Surcharge is not
        // among them.
        Assert.Equal(["Supplier", "Inv No", "Date", "Store", "SKU", "Desc", "Qty", "Unit Price"],
            ((JObject)invoice["NameMapping"]!).Properties().Where(p => p.Name != "ExpenseColumns").Select(p => (string)p.Value!));
        // The unrecognized column gets an issue whose message suggests the ExpenseColumns entry to
        // add.
        Assert.Contains(result.Issues, i => i.Field == "Fuel Surcharge" && i.Message.Contains("\"Fuel Surcharge\": \"Fuel\""));
        Assert.Contains(result.Issues, i => i is { Severity: IssueSeverity.Warning, Field: "ItemPackSize" });
        // The issues come sorted by severity.
        Assert.Equal(result.Issues.OrderBy(i => i.Severity), result.Issues);
        Assert.True(result.Validation.Passed);
        // Both rows land in the single invoice, giving it two lines.
        Assert.Equal(2, result.Validation.Invoices.Single().LineCount);
    }

    [Fact]
    public void A_file_without_a_vendor_column_gets_a_configuration_that_passes_under_its_name()
    {
        // This file has no vendor column at all.
        var result = ConfigInferrer.Infer("Invoice,Date,Store,Item,Description,Qty,Price\n" +
                                          "B-10,2026-05-01,12,APL,Apples,2,3.50\nB-10,2026-05-01,12,PEA,Pears,1,4.00\n");

        // VendorIdentifier is absent from the name mapping, and the validated invoice takes its
        // vendor from the draft's Name instead.
        Assert.Null(Invoice(result)["NameMapping"]!["VendorIdentifier"]);
        Assert.True(result.Validation.Passed);
        Assert.Equal((string)JObject.Parse(result.ConfigJson)["Name"]!, result.Validation.Invoices.Single().Vendor);
    }

    [Fact]
    public void A_file_without_a_header_gets_an_index_mapping_with_what_it_can_tell()
    {
        // Without a header, columns can only be placed by what their values look like.
        var result = ConfigInferrer.Infer("A1,25/04/2026,S1,X1,Apples,2,1.50\nA2,05/06/2026,S1,X2,Pears,3,2.25\n");

        var invoice = Invoice(result);
        Assert.False((bool)invoice["HasHeader"]!);
        Assert.Equal(JTokenType.Null, invoice["NameMapping"]!.Type);
        var index = (JObject)invoice["IndexMapping"]!;
        // Columns recognized by their content get a position, and the other fields are -1.
        // StoreIdentifier is left out and gets an error issue instead.
        Assert.Equal([("InvoiceIdentifier", -1), ("InvoiceDate", 1), ("ItemIdentifier", -1), ("ItemDescription", -1), ("ItemQuantity", 5), ("ItemPrice", 6)],
            index.Properties().Where(p => p.Name != "ExpenseColumns").Select(p => (p.Name, (int)p.Value)));
        Assert.Contains(result.Issues, i => i is { Severity: IssueSeverity.Error, Field: "StoreIdentifier" });
        // 25/04 can only be read day first, so it decides.
        Assert.Equal("dd/MM/yyyy", (string)invoice["DateFormat"]!);
        Assert.Contains(result.Issues, i => i.Field == "DateFormat" && i.Message.Contains("'25/04/2026' can only be read day first"));
    }

    [Theory]
    [InlineData("December invoices\nInvoice,Date,Store,Item\n")]
    [InlineData("Invoice,Date,Store,Item,\n")]
    public void A_first_line_of_another_width_leaves_the_data_rows_in(string firstLines)
    {
        // A title line, or a trailing delimiter in the header, makes the first line a different
        // width from the data. The header is still found, and both data rows stay in.
        var result = ConfigInferrer.Infer(firstLines + "A1,05.01.2026,S1,X1\nA2,06.01.2026,S1,X2\n");

        var invoice = Invoice(result);
        Assert.True((bool)invoice["HasHeader"]!);
        Assert.Equal(("Invoice", "dd.MM.yyyy"), ((string)invoice["NameMapping"]!["InvoiceIdentifier"]!, (string)invoice["DateFormat"]!));
    }

    /// <summary>
    /// The four cases are: dates that read either way, which warn and take month first; a date no
    /// format reads, which keeps the default; no date column, which also keeps the default; and two
    /// date columns, both read, which give an info issue with the count of 2.
    /// </summary>
    [Theory]
    [InlineData("Invoice,Date,Item\n1,03/04/2026,A\n2,05/06/2026,B\n", IssueSeverity.Warning, "MM/dd/yyyy", "both month first (MM/dd/yyyy) and day first (dd/MM/yyyy)")]
    [InlineData("Invoice,Date,Item\n1,2026-01-05,A\n2,20260106,B\n", IssueSeverity.Warning, "yyyy-MM-dd", "No supported date format reads every date (for example '20260106')")]
    [InlineData("Invoice,Item,Qty\n1,A,2\n2,B,3\n", IssueSeverity.Warning, "yyyy-MM-dd", "No date column with values was found")]
    [InlineData("Invoice,Date,DueDate,Item\n1,05.01.2026,04.02.2026,A\n", IssueSeverity.Info, "dd.MM.yyyy", "DateFormat is dd.MM.yyyy: it reads all 2 dates.")]
    public void The_date_format_is_the_first_that_reads_every_date(string file, IssueSeverity severity, string format, string message)
    {
        var result = ConfigInferrer.Infer(file);

        Assert.Equal(format, (string?)Invoice(result)["DateFormat"]);
        // Exactly one issue explains the date format choice.
        var issue = Assert.Single(result.Issues, i => i.Field == "DateFormat");
        Assert.Equal(severity, issue.Severity);
        Assert.Contains(message, issue.Message);
    }

    [Theory]
    [InlineData("", "The file is empty.")]
    [InlineData("just one column\nof text\n", "No delimiter splits the file")]
    public void A_file_that_is_not_delimited_gives_no_draft(string file, string message)
    {
        // Both an empty file and a file no delimiter splits give no JSON, no validation and a
        // single issue.
        var result = ConfigInferrer.Infer(file);

        Assert.Equal("", result.ConfigJson);
        Assert.Null(result.Validation);
        Assert.StartsWith(message, Assert.Single(result.Issues).Message);
    }
}
