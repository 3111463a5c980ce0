/*
 * Tests ConfigForm, the editable model behind Build config. FromJson loads a configuration,
 * setters change columns, header and mapping mode, and ToToken renders the JSON so assertions read
 * what would be written. The sample's header ties column names to positions, which is how
 * switching the mapping mode converts names to indexes. Without a header, the form refuses name
 * mapping altogether.
 */
using DevTool.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevTool.Tests;

/// <summary>The configuration being authored on Build config, and the JSON it writes.</summary>
public class ConfigFormTests
{
    /// <summary>
    /// A header and one row. Inv through Fuel sit at positions 0 to 5, which are the indexes the
    /// first test expects.
    /// </summary>
    private const string Sample = "Inv,Item,Desc,Qty,Price,Fuel\n1,A,Apples,2,1.50,0.25\n";

    /// <summary>
    /// Reads one mapping object, NameMapping or IndexMapping, from the rendered JSON. The cast
    /// fails if that mapping was written as null, so call it only for the active mode.
    /// </summary>
    private static JObject Mapping(ConfigForm form, string name) => (JObject)form.ToToken()["InvoiceConfiguration"]![name]!;

    [Fact]
    public void Switching_the_mapping_mode_converts_columns_through_the_header()
    {
        var form = ConfigForm.FromJson(StarterFiles.StandardConfigurationJson());
        // The sample supplies the header that turns column names into positions.
        form.SetSample(Sample);
        foreach (var (field, column) in new[] { ("InvoiceIdentifier", "Inv"), ("ItemIdentifier", "Item"), ("ItemDescription", "Desc"), ("ItemQuantity", "Qty"), ("ItemPrice", "Price") })
            form.SetColumn(field, column);
        // An empty column name clears the field's mapping, so StoreIdentifier is left unmapped.
        form.SetColumn("StoreIdentifier", "");
        // Fuel is header position 5, so in index mode it is written under ExpenseColumns with the
        // key "5".
        form.ExpenseColumns.Add(new KeyValueEntry { Key = "Fuel", Value = "Fuel" });

        // Names the header lacks ("Vendor", "InvoiceDate", ...) have no position.
        form.UseNameMapping = false;
        // Only fields whose column is in the header get an index, in header order: Inv is 0 and
        // Price is 4.
        Assert.Equal([("InvoiceIdentifier", 0), ("ItemIdentifier", 1), ("ItemDescription", 2), ("ItemQuantity", 3), ("ItemPrice", 4)],
            Mapping(form, "IndexMapping").Properties().Where(p => p.Name != "ExpenseColumns").Select(p => (p.Name, (int)p.Value)));
        Assert.Equal("Fuel", (string)Mapping(form, "IndexMapping")["ExpenseColumns"]!["5"]!);
        // Only the active mapping carries values; the other one is written as a JSON null.
        Assert.Equal(JTokenType.Null, form.ToToken()["InvoiceConfiguration"]!["NameMapping"]!.Type);

        // Back to names, every field without a column is written as an explicit null.
        form.SetColumn("ItemPrice", "");
        form.UseNameMapping = true;
        var names = Mapping(form, "NameMapping");
        Assert.Equal("Inv", (string)names["InvoiceIdentifier"]!);
        Assert.Equal(JTokenType.Null, names["StoreIdentifier"]!.Type);
        Assert.False(names.ContainsKey("ItemPrice"));
        // Both unmapped required fields are reported. The first two issues from Validate name them
        // by label and by field.
        Assert.Equal(["ItemPrice", "StoreIdentifier"], form.MissingRequiredFields.Order());
        Assert.Equal(["Configuration: Store (StoreIdentifier) is required but not mapped to a column.", "Configuration: Unit price (ItemPrice) is required but not mapped to a column."],
            form.Validate()!.Issues.Take(2).Select(i => i.Message));
    }

    [Fact]
    public void Without_a_header_there_is_no_name_mapping_and_unmapped_required_fields_are_minus_one()
    {
        var form = ConfigForm.FromJson(StarterFiles.StandardConfigurationJson());

        // The header is turned off before name mapping is requested, so the request is refused and
        // the form stays in index mode.
        form.HasHeader = false;
        form.UseNameMapping = true;

        Assert.False(form.UseNameMapping);
        var index = Mapping(form, "IndexMapping");
        // InvoiceIdentifier is written as -1, while StoreIdentifier is left out of the index
        // mapping entirely.
        Assert.Equal(-1, (int)index["InvoiceIdentifier"]!);
        Assert.False(index.ContainsKey("StoreIdentifier"));
        Assert.Empty(form.Headers);
    }

    [Fact]
    public void Choices_fall_back_to_other_and_custom()
    {
        var form = new ConfigForm { Delimiter = "~", DateFormat = "dd MMM yyyy" };
        // Values outside the preset lists select the Other delimiter and the Custom date format.
        // The raw delimiter goes into the Other text box.
        Assert.Equal((ConfigForm.OtherDelimiter, "~", ConfigForm.CustomDateFormat), (form.DelimiterChoice, form.OtherDelimiterText, form.DateFormatChoice));
        // ParseDate applies the custom format that was set.
        Assert.Equal(new DateTime(2026, 1, 5), form.ParseDate("05 Jan 2026"));

        form.Delimiter = "\t";
        form.CustomDateFormatText = "  ";
        // A tab is a preset, so the choice becomes the tab itself and the Other text is cleared.
        Assert.Equal(("\t", ""), (form.DelimiterChoice, form.OtherDelimiterText));
        // Custom text that is only whitespace leaves no date format, so ParseDate returns null
        // even for a well-formed date.
        Assert.Null(form.DateFormat);
        Assert.Null(form.ParseDate("2026-01-05"));
    }

    [Theory]
    [InlineData("[1]", "The configuration must be a JSON object.")]
    [InlineData("""{ "Version": "one" }""", "The configuration has a value of the wrong type")]
    [InlineData("{", "Error reading JObject")]
    public void Json_that_is_not_a_configuration_is_refused(string json, string message)
    {
        // ThrowsAny accepts any JsonException subtype, and only the start of the message is
        // compared.
        Assert.StartsWith(message, Assert.ThrowsAny<JsonException>(() => ConfigForm.FromJson(json)).Message);
    }

    [Fact]
    public void A_minimal_configuration_reads_the_schema_defaults()
    {
        // Only one section and one keyword are given, so everything else must come from defaults.
        var form = ConfigForm.FromJson("""{ "InvoiceConfiguration": { "ExpenseExactKeywords": { "Delivery": "Shipping" } } }""");

        // The defaults are an empty key, version 1, no header, index mode, a comma delimiter and
        // UTC.
        Assert.Equal(("", 1, false, false, ",", true), (form.Key, form.Version, form.HasHeader, form.UseNameMapping, form.Delimiter, form.IsUtc));
        var entry = Assert.Single(form.ExpenseDescriptions);
        // An exact keyword loads as an expense description flagged Exact, and it is written back
        // under ExpenseExactKeywords.
        Assert.Equal(("Delivery", "Shipping", true), (entry.Key, entry.Value, entry.Exact));
        Assert.Equal("Shipping", (string)form.ToToken()["InvoiceConfiguration"]!["ExpenseExactKeywords"]!["Delivery"]!);
    }
}
