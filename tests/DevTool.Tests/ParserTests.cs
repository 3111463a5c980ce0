/*
 * Tests InvoiceFileParser.Parse, which turns file content and an EdiIntegrationConfiguration into
 * ParsedInvoiceLine records. Each line is classified as an item or an expense, and expense columns
 * become separate charges. The file also tests the CsvReader extension readers the parser rests
 * on: for cells that are blank, unreadable or past the record, they return null or a default
 * instead of throwing.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using DevTool.Services;
using Integration.Services;
using Integration.Services.EdiIntegrationService;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace DevTool.Tests;

/// <summary>The importer's own parser and the lenient cell readers it rests on.</summary>
public class ParserTests
{
    /// <summary>
    /// Deserializes the configuration with Newtonsoft, passes a null logger, and turns the lines
    /// into a list so tests can index them.
    /// </summary>
    private static List<ParsedInvoiceLine> Parse(string content, string json) =>
        InvoiceFileParser.Parse(NullLogger.Instance, JsonConvert.DeserializeObject<EdiIntegrationConfiguration>(json)!, null!, content).ToList();

    [Fact]
    public void Sample_lines_become_items_expenses_and_a_weighted_line()
    {
        var lines = Parse(StarterFiles.SampleCsv, StarterFiles.StandardConfigurationJson());

        // The sample yields six lines. The first keeps its vendor, invoice, size, pack and UPC as
        // text, and its quantity and price as decimals.
        Assert.Equal(6, lines.Count);
        var patty = lines[0];
        Assert.Equal(("SAMPLEFOODS", "10001", "CASE", "40x 4oz", "123456789012"), (patty.VendorIdentifier, patty.InvoiceIdentifier, patty.ItemSizeIdentifier, patty.PackSize, patty.Upc));
        Assert.Equal((2m, 25.00m), (patty.Quantity, patty.Price));
        // The weighted brisket is counted by its weight, not by its quantity of 1.
        Assert.Equal((true, 3.4m, 3.4m), (lines[1].IsWeighted, lines[1].WeightedAmount, lines[1].Quantity));
        // FUEL, SHIPPING and FEE are expense item codes: the line is a charge with no quantity of goods.
        Assert.Equal(ParsedExpenseKind.ItemIdentifier, lines[2].ExpenseKind);
        // The fuel line's charge comes from its price, and its goods fields are zeroed or null.
        Assert.Equal(new ParsedExpense(7.50m, "Fuel"), Assert.Single(lines[2].LineExpenses));
        Assert.Equal((0m, 0m, (string?)null), (lines[2].Quantity, lines[2].Price, lines[2].ItemSizeIdentifier));
        Assert.Equal("Deliver to back door", lines[4].AdditionalInformation);
        // A due date without a time is read as midnight at offset zero.
        Assert.Equal(new DateTimeOffset(2026, 1, 20, 0, 0, 0, TimeSpan.Zero), lines[4].InvoiceDueDate);
    }

    [Fact]
    public void Expense_rules_follow_their_order_and_expense_columns_keep_positive_amounts()
    {
        // Row by row: a description that hits two contains keywords, an exact keyword in a
        // different case, an item with a Fuel column charge, and a flagged line with no
        // description.
        const string file = "Invoice,Item,Description,Qty,Price,Fuel,Expense\n" +
                            "1,A,Fuel surcharge July,2,3.00,0,\n" +
                            "1,B,Delivery,1,5.00,,\n" +
                            "1,C,Apples,4,20.00,1.25,\n" +
                            "1,D,,1,2.00,,yes\n";
        // Price cells are line totals here. Column 6 is the expense flag, and column 5 is an
        // expense column named Fuel.
        const string json = """
            { "Key": "k", "Name": "Vendor", "Version": 1, "InvoiceConfiguration": {
              "HasHeader": true, "UseNameMapping": false, "DividePriceByQuantity": true,
              "IndexMapping": { "InvoiceIdentifier": 0, "ItemIdentifier": 1, "ItemDescription": 2, "ItemQuantity": 3, "ItemPrice": 4,
                                "IsExpense": 6, "ExpenseColumns": { "5": "Fuel" } },
              "ExpenseExactKeywords": { "delivery": "Shipping" },
              "ExpenseContainsKeywords": { "fuel": "Fuel", "surcharge": "Fee" } } }
            """;

        var lines = Parse(file, json);

        // Every contains keyword that matches adds its own charge.
        Assert.Equal(ParsedExpenseKind.ContainsKeyword, lines[0].ExpenseKind);
        // Each charge is 6, which is quantity 2 times the 3.00 price cell.
        Assert.Equal([new ParsedExpense(6m, "Fuel"), new ParsedExpense(6m, "Fee")], lines[0].LineExpenses);
        // An exact keyword matches ignoring case, and names the charge by its value.
        Assert.Equal(ParsedExpenseKind.ExactKeyword, lines[1].ExpenseKind);
        // The keyword is written "Delivery" in the file and "delivery" in the configuration.
        Assert.Equal(new ParsedExpense(5m, "Shipping"), Assert.Single(lines[1].LineExpenses));
        // An item line divides its total price by the quantity and keeps its expense column.
        Assert.Equal((ParsedExpenseKind.None, 4m, 5m), (lines[2].ExpenseKind, lines[2].Quantity, lines[2].Price));
        // A price of 20.00 over a quantity of 4 gives 5. The Fuel cell's 1.25 is kept together
        // with its column index, 5.
        Assert.Equal(new ParsedExpense(1.25m, "Fuel", 5), Assert.Single(lines[2].ColumnExpenses));
        // The flag wins, and an expense without a description is MISC.
        Assert.Equal(ParsedExpenseKind.Flag, lines[3].ExpenseKind);
        // The charge of 2 is the price cell times a quantity of 1.
        Assert.Equal(new ParsedExpense(2m, "MISC"), Assert.Single(lines[3].LineExpenses));
    }

    [Fact]
    public void Name_mapping_needs_its_required_columns_in_the_header()
    {
        // Only the configuration's "Item" column name becomes "Sku", a column the sample's header
        // lacks.
        var json = StarterFiles.StandardConfigurationJson().Replace("\"Item\"", "\"Sku\"");

        var error = Assert.Throws<Exception>(() => Parse(StarterFiles.SampleCsv, json));
        // Parse throws a plain Exception that names the missing column.
        Assert.Equal("Column 'Sku' was not found in the CSV header.", error.Message);
    }

    [Fact]
    public void Cells_read_leniently()
    {
        // One record without a header: boolean-like cells, numbers with a dot and with a quoted
        // comma, text, and blank cells at indexes 0 to 8.
        using var csv = new CsvReader(new StringReader("Y,no,1,maybe,,12.50,\"12,50\",abc, \n"), new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false });
        csv.Read();

        // "Y", "no" and "1" read as booleans; "maybe" and an empty cell give null.
        Assert.Equal([true, false, true, null, null], new[] { 0, 1, 2, 3, 4 }.Select(i => csv.GetBoolOrNull(i)));
        // The default reader turns that null into false.
        Assert.False(csv.GetBoolOrDefault(3));
        // The quoted "12,50" reads as 1250, with the comma taken as a group separator. Text, a
        // space, an index past the record and a null index all give null.
        Assert.Equal([12.50m, 1250m, null, null, null, null], new int?[] { 5, 6, 7, 8, 20, null }.Select(i => csv.GetDecimalOrNull(i)));
        // Text that is not a number falls back to 0.
        Assert.Equal(0m, csv.GetDecimalOrDefault(7));
        // A null index and an empty cell give null, and text comes back unchanged.
        Assert.Equal([null, null, "abc"], new int?[] { null, 4, 7 }.Select(i => csv.GetStringOrDefault(i)));
    }
}
