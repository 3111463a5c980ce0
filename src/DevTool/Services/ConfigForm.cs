using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Integration.Services.EdiIntegrationService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevTool.Services;

/// <summary>
/// The EDI configuration being authored: every file property plus the expense
/// keyword tables and the detection sample.
/// </summary>
public class ConfigForm
{
    public string Key { get; set; } = "";

    public string Name { get; set; } = "";

    public int Version { get; set; } = 1;

    // --- Reading the file ---

    /// <summary>The column delimiter; characters are conveyed as a choice plus an "other" for the rest.</summary>
    public const string OtherDelimiter = "Other";

    /// <summary>The delimiter choice: a preset, or <see cref="OtherDelimiter"/> when the value is not one of the presets.</summary>
    public string DelimiterChoice { get; set; } = ",";

    public string OtherDelimiterText { get; set; } = "";

    public static readonly IReadOnlyList<(string Value, string Label)> DelimiterPresets =
    [
        (",", "Comma ,"),
        ("\t", "Tab \\t"),
        ("|", "Pipe |"),
        (";", "Semicolon ;"),
    ];

    public string Delimiter
    {
        // A blank "other" text gives an empty delimiter, and that empty string is written to the
        // JSON.
        get => DelimiterChoice == OtherDelimiter ? OtherDelimiterText : DelimiterChoice;
        set
        {
            // Any value that is not a preset, including an empty one, goes to the "other" text.
            if (DelimiterPresets.Any(p => p.Value == value))
            {
                DelimiterChoice = value;
                OtherDelimiterText = "";
            }
            else
            {
                DelimiterChoice = OtherDelimiter;
                OtherDelimiterText = value;
            }
        }
    }

    /// <summary>The date formats offered as presets.</summary>
    public static IReadOnlyList<string> DateFormatPresets => ConfigInferrer.DateFormats;

    public const string CustomDateFormat = "Custom";

    /// <summary>The date format choice: a preset, <see cref="CustomDateFormat"/>, or empty.</summary>
    public string DateFormatChoice { get; set; } = "yyyy-MM-dd";

    public string CustomDateFormatText { get; set; } = "";

    /// <summary>The date format in effect; a blank value (choice, or custom text) means none is configured.</summary>
    public string DateFormat
    {
        get
        {
            var format = DateFormatChoice == CustomDateFormat ? CustomDateFormatText : DateFormatChoice;
            // Whitespace-only text counts as no format, so it is written to JSON as null.
            return string.IsNullOrWhiteSpace(format) ? null : format;
        }
        set
        {
            // A null value becomes the custom choice with empty text, which the getter reads back
            // as null.
            if (value != null && DateFormatPresets.Contains(value))
            {
                DateFormatChoice = value;
                CustomDateFormatText = "";
            }
            else
            {
                DateFormatChoice = CustomDateFormat;
                CustomDateFormatText = value ?? "";
            }
        }
    }

    public bool IsUtc { get; set; } = true;

    private bool _hasHeader = true;

    /// <summary>Whether the file has a header row; turning it off also turns off column-name mapping, which needs one.</summary>
    public bool HasHeader
    {
        get => _hasHeader;
        set
        {
            // Name mapping is switched off while the header is still on, so the conversion can
            // still read the header names and turn each name into its position. If the header were
            // cleared first, Headers would be empty and the names would be left unconverted.
            if (!value && _useNameMapping)
            {
                UseNameMapping = false;
            }
            _hasHeader = value;
        }
    }

    private bool _useNameMapping = true;

    /// <summary>
    /// Choosing names from a header row versus giving zero-based .NET positions; converting switches every field's value.
    /// </summary>
    public bool UseNameMapping
    {
        get => _useNameMapping;
        set
        {
            // Setting the same value returns early, so the maps are not rebuilt.
            if (value == _useNameMapping)
            {
                return;
            }

            // Without a header row there are no names to map to, so the switch is refused.
            if (value && !_hasHeader)
            {
                return;
            }

            // Headers depends on HasHeader and the sample, not on the mapping mode, so reading it
            // before or after the switch gives the same list.
            var headers = Headers;
            _useNameMapping = value;
            // With no sample there are no headers to convert through. Each map then keeps its own
            // values, and switching back shows them unchanged.
            if (headers.Count > 0)
            {
                ConvertMapping(headers, toName: value);
            }
        }
    }

    /// <summary>The chosen column for a field: a header name under name mapping, or "0", "1", …; null or empty for no column.</summary>
    public string GetColumn(string field) => _useNameMapping
        ? _nameMap.GetValueOrDefault(field)
        : _indexMap.TryGetValue(field, out var index) ? index.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>Chooses a column for a field; null or empty means no column.</summary>
    public void SetColumn(string field, string column)
    {
        if (_useNameMapping)
        {
            // Clearing a nullable field under name mapping marks it as explicitly unmapped.
            // Required fields are not marked, because they are simply left out when unmapped.
            if (string.IsNullOrEmpty(column))
            {
                _nameMap.Remove(field);
                if (!NonNullableIndexFields.Contains(field))
                {
                    _unmappedNames.Add(field);
                }
            }
            else
            {
                _nameMap[field] = column;
                _unmappedNames.Remove(field);
            }
        }
        else if (int.TryParse(column, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0)
        {
            _indexMap[field] = index;
        }
        else
        {
            _indexMap.Remove(field);
        }
    }

    /// <summary>Converts the fields and expense columns between header names and positions, keeping what the headers allow.</summary>
    private void ConvertMapping(IReadOnlyList<string> headers, bool toName)
    {
        if (toName)
        {
            // Converting to names rebuilds the name map from the positions alone. Earlier names
            // and explicit-unmapped marks are discarded.
            _nameMap.Clear();
            _unmappedNames.Clear();
            foreach (var (field, index) in _indexMap)
            {
                // A position past the end of the header row, or one whose header is empty, has no
                // name, so that field ends up unmapped.
                if (index < headers.Count && headers[index].Length > 0)
                {
                    _nameMap[field] = headers[index];
                }
            }

            foreach (var f in Fields)
            {
                // After conversion, a nullable field without a name counts as explicitly unmapped,
                // so it is written as null.
                if (!NonNullableIndexFields.Contains(f.Name) && !_nameMap.ContainsKey(f.Name))
                {
                    _unmappedNames.Add(f.Name);
                }
            }

            NameExpenseColumns.Clear();
            foreach (var e in IndexExpenseColumns)
            {
                if (int.TryParse(e.Key, out var index) && index >= 0 && index < headers.Count && headers[index].Length > 0)
                {
                    NameExpenseColumns.Add(new KeyValueEntry { Key = headers[index], Value = e.Value });
                }
            }
        }
        else
        {
            // Names that match no header are dropped, so those fields have no position.
            _indexMap.Clear();
            foreach (var (field, column) in _nameMap)
            {
                // With duplicate headers, a name converts to its first position. For headers
                // "Qty", "Price", "Qty", the name "Qty" becomes 0.
                var index = IndexOfHeader(headers, column);
                if (index >= 0)
                {
                    _indexMap[field] = index;
                }
            }

            IndexExpenseColumns.Clear();
            foreach (var e in NameExpenseColumns)
            {
                var index = IndexOfHeader(headers, e.Key);
                if (index >= 0)
                {
                    IndexExpenseColumns.Add(new KeyValueEntry { Key = index.ToString(CultureInfo.InvariantCulture), Value = e.Value });
                }
            }
        }
    }

    /// <summary>The position of the first header with the name; -1 when there is none.</summary>
    private static int IndexOfHeader(IReadOnlyList<string> headers, string name)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            if (string.Equals(headers[i], name, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>The two maps behind the form: header names under name mapping, zero-based .NET positions under index mapping.</summary>
    private readonly Dictionary<string, string> _nameMap = [];

    private readonly Dictionary<string, int> _indexMap = [];

    /// <summary>
    /// The fields that were explicitly unmapped when name mapping was active. Without this, setting a name-mapped field
    /// to empty and re-entering name mapping would lose the distinction between "unmapped" and "never configured" — the
    /// same way the non-nullable index fields retain their explicit -1 values.
    /// </summary>
    private readonly HashSet<string> _unmappedNames = [];

    /// <summary>Fields the reader requires a complete, non-negative mapping for; everything else may be absent.</summary>
    private static readonly HashSet<string> NonNullableIndexFields = ["InvoiceIdentifier", "ItemQuantity", "ItemPrice", "ItemIdentifier", "ItemDescription"];

    public List<KeyValueEntry> NameExpenseColumns { get; } = [];

    public List<KeyValueEntry> IndexExpenseColumns { get; } = [];

    /// <summary>The expense file columns in use, through whichever mapping is active.</summary>
    public List<KeyValueEntry> ExpenseColumns => _useNameMapping ? NameExpenseColumns : IndexExpenseColumns;

    public List<KeyValueEntry> ExpenseItemIdentifiers { get; } = [];

    public List<ExpenseDescriptionEntry> ExpenseDescriptions { get; } = [];

    public IEnumerable<ExpenseDescriptionEntry> ExpenseExactKeywords => ExpenseDescriptions.Where(e => e.Exact);

    public IEnumerable<ExpenseDescriptionEntry> ExpenseContainsKeywords => ExpenseDescriptions.Where(e => !e.Exact);

    public bool DividePriceByQuantity { get; set; }

    public bool ExpenseColumnsDuplicated { get; set; }

    public string ItemSizeDefault { get; set; } = "";

    // --- The sample and what is detected from it ---

    private const int SampleRows = 200;

    /// <summary>The sampled content the detection runs over; replaced when a new file is loaded.</summary>
    private string _sample;

    private List<string[]> _rows = [];

    private (string, bool)? _parsedWith;

    public string SampleContent => _sample;

    /// <summary>Installs a sampled file as the detection sample and drops anything detected from the previous one.</summary>
    public void SetSample(string content)
    {
        // Whitespace-only content leaves no sample, so HasSample is false and Validate returns
        // null.
        _sample = string.IsNullOrWhiteSpace(content) ? null : content;
        _parsedWith = null;
    }

    /// <summary>The sampled content read with the delimiter in use; reparsed when the delimiter or header changes.</summary>
    private List<string[]> Rows
    {
        get
        {
            // The cache key is the delimiter and header setting, so changing either forces a
            // reparse. SetSample clears the key to force one as well.
            var parsingWith = (Delimiter, HasHeader);
            if (_parsedWith != parsingWith)
            {
                _rows = _sample is null
                    ? []
                    : ReadRows(_sample, Delimiter.Length > 0 ? Delimiter : ",");
                _parsedWith = parsingWith;
            }

            return _rows;
        }
    }

    private static List<string[]> ReadRows(string content, string delimiter)
    {
        var rows = new List<string[]>();
        try
        {
            // With the bad-data and missing-field callbacks set to null, malformed quoting and
            // short rows are read as they are instead of failing.
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = false,
                Delimiter = delimiter,
                BadDataFound = null,
                MissingFieldFound = null,
            };
            using var csv = new CsvReader(new StringReader(content), configuration);
            // The 200-row cap includes the header row.
            while (rows.Count < SampleRows && csv.Read())
            {
                // Rows can differ in length, so ColumnCount takes the longest row.
                rows.Add(csv.Parser.Record);
            }
        }
        catch (CsvHelperException)
        {
            // The rows read so far are what the detection has to go on.
        }

        return rows;
    }

    public IReadOnlyList<string> Headers => HasHeader && Rows.Count > 0 ? Rows[0].ToList() : [];

    /// <summary>The sampled rows under the header when there is one — what the file's columns hold.</summary>
    private IEnumerable<string[]> DataRows => Rows.Skip(HasHeader ? 1 : 0);

    public bool HasSample => Rows.Count > 0;

    public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Length);

    /// <summary>
    /// The columns the selections are chosen among: header names under name mapping, otherwise zero-based positions
    /// labeled by their header or, unnamed, by the first value found in them — "4: 41170259″.
    /// </summary>
    public IReadOnlyList<(string Value, string Label)> ColumnChoices()
    {
        if (_useNameMapping)
        {
            // Empty header names are not offered, and a name repeated in the header is offered
            // only once.
            return Headers.Where(h => h.Length > 0).Distinct(StringComparer.Ordinal).Select(h => (h, HeaderLabel(h))).ToList();
        }

        var headers = Headers;
        return Enumerable.Range(0, ColumnCount).Select(i =>
        {
            var header = i < headers.Count && headers[i].Trim().Length > 0
                ? HeaderLabel(headers[i])
                : DataRows.Select(r => i < r.Length ? r[i].Trim() : "").FirstOrDefault(v => v.Length > 0) ?? "";
            // A column with no header and no values gets a label of just its position: "4: " trims
            // to "4".
            return (i.ToString(CultureInfo.InvariantCulture), $"{i}: {header}".TrimEnd(' ', ':'));
        }).ToList();
    }

    /// <summary>A header with surrounding spaces is quoted in the label, so it can be told apart.</summary>
    private static string HeaderLabel(string header) => header.Trim() != header ? $"\"{header}\"" : header;

    /// <summary>The values in a column's sampled rows, for a preview under its selection.</summary>
    public IReadOnlyList<string> SampleValues(string column, int count = 3)
    {
        var index = ColumnIndex(column);
        return index < 0
            ? Array.Empty<string>()
            : DataRows.Select(r => index < r.Length ? r[index].Trim() : "").Where(v => v.Length > 0).Take(count).ToList();
    }

    private int ColumnIndex(string column)
    {
        if (string.IsNullOrEmpty(column))
        {
            return -1;
        }

        return _useNameMapping
            ? IndexOfHeader(Headers, column)
            : int.TryParse(column, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? index : -1;
    }

    /// <summary>The first non-empty value under the invoice date column — the example behind a date format.</summary>
    public string FirstDateValue => SampleValues(GetColumn(nameof(Integration.EdiInvoiceConfiguration.ColumnNameMapping.InvoiceDate)), 1).FirstOrDefault();

    /// <summary>A value read with the configured date format; null when not parseable.</summary>
    public DateTime? ParseDate(string value)
    {
        var format = DateFormat;
        return format is not null && DateTime.TryParseExact(
            value, format, CultureInfo.GetCultureInfo("en-US"),
            DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Validates the sample against the configuration being authored, with the missing required mappings listed first.
    /// Null when there is no sample.
    /// </summary>
    public ValidationReport? Validate(string timeZoneId = null)
    {
        if (_sample is null)
        {
            return null;
        }

        // The sample is checked against the form's current JSON, not against saved settings.
        var report = FileValidator.Validate(_sample, ToJson(), timeZoneId);
        var missing = MissingRequiredFields.Select(name => new Issue(
            IssueSeverity.Error, null, name, null,
            $"Configuration: {Fields.First(f => f.Name == name).Label} ({name}) is required but not mapped to a column.")).ToList();
        return missing.Count == 0
            ? report
            : report with { Issues = [.. missing, .. report.Issues] };
    }

    /// <summary>A configuration being edited: every value as it is, not as the schema defaults it.</summary>
    public static ConfigForm FromConfiguration(EdiIntegrationConfiguration configuration) => FromToken(JObject.FromObject(configuration));

    /// <summary>
    /// Builds the form from configuration JSON. Values of the wrong type end in the same <see cref="JsonException"/> as
    /// malformed JSON, because that is what the caller catches.
    /// </summary>
    public static ConfigForm FromJson(string json)
    {
        try
        {
            if (JToken.Parse(json) is not JObject root)
            {
                throw new JsonException("The configuration must be a JSON object.");
            }

            return FromToken(root);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or ArgumentException or OverflowException)
        {
            // Type errors from the casts in FromToken are rethrown as JsonException, so callers
            // catch one exception type for bad JSON and bad values. FromConfiguration does not
            // wrap them.
            throw new JsonException("The configuration has a value of the wrong type: " + e.Message, e);
        }
    }

    private static ConfigForm FromToken(JObject root)
    {
        // A missing Version reads as 1, and a missing Key or Name reads as empty.
        var form = new ConfigForm { Key = (string)Prop(root, "Key") ?? "", Name = (string)Prop(root, "Name") ?? "", Version = (int?)Prop(root, "Version") ?? 1 };
        if (Prop(root, "InvoiceConfiguration") is not JObject invoice)
        {
            return form;
        }

        // This writes to the backing fields directly, so the setters cannot run a conversion while
        // the maps are still empty. A missing HasHeader reads as false here, although a new form
        // defaults to true.
        form._hasHeader = (bool?)Prop(invoice, "HasHeader") ?? false;
        // Name mapping is kept only when the file has a header, the same rule the UseNameMapping
        // setter enforces.
        form._useNameMapping = (bool?)Prop(invoice, "UseNameMapping") == true && form._hasHeader;
        form.Delimiter = (string)Prop(invoice, "ColumnDelimiter") ?? ",";
        form.DateFormat = (string)Prop(invoice, "DateFormat");
        form.IsUtc = (bool?)Prop(invoice, "IsUtc") ?? true;
        form.DividePriceByQuantity = (bool?)Prop(invoice, "DividePriceByQuantity") == true;
        form.ExpenseColumnsDuplicated = (bool?)Prop(invoice, "ExpenseColumnsDuplicated") == true;
        form.ItemSizeDefault = (string)Prop(invoice, "ItemSizeDefault") ?? "";
        if (Prop(invoice, "NameMapping") is JObject names)
        {
            foreach (var field in Fields)
            {
                var token = Prop(names, field.Name);
                var column = (string)token;
                if (column is { Length: > 0 })
                {
                    form._nameMap[field.Name] = column;
                }
                else if (token is not null && token.Type == JTokenType.Null && !NonNullableIndexFields.Contains(field.Name))
                {
                    // Explicitly set to null — record it so re-entering name mapping preserves the distinction.
                    form._unmappedNames.Add(field.Name);
                }
            }

            ReadEntries(Prop(names, "ExpenseColumns"), form.NameExpenseColumns);
        }

        if (Prop(invoice, "IndexMapping") is JObject indexes)
        {
            foreach (var field in Fields)
            {
                // Negative positions, such as the -1 written for an unmapped required field, load
                // as no column. They are written as -1 again on output.
                var index = (int?)Prop(indexes, field.Name);
                if (index is >= 0)
                {
                    form._indexMap[field.Name] = index.Value;
                }
            }

            ReadEntries(Prop(indexes, "ExpenseColumns"), form.IndexExpenseColumns);
        }

        ReadEntries(Prop(invoice, "ExpenseItemIdentifiers"), form.ExpenseItemIdentifiers);
        ReadDescriptions(Prop(invoice, "ExpenseExactKeywords"), exact: true, form.ExpenseDescriptions);
        ReadDescriptions(Prop(invoice, "ExpenseContainsKeywords"), exact: false, form.ExpenseDescriptions);
        return form;
    }

    /// <summary>A property by name, whatever the casing it was written in.</summary>
    private static JToken Prop(JObject obj, string name) => obj.GetValue(name, StringComparison.OrdinalIgnoreCase);

    private static void ReadEntries(JToken token, List<KeyValueEntry> into)
    {
        if (token is not JObject obj)
        {
            return;
        }

        foreach (var p in obj.Properties())
        {
            // Each property of the object is one key/value entry.
            into.Add(new KeyValueEntry { Key = p.Name, Value = (string)p.Value ?? "" });
        }
    }

    private static void ReadDescriptions(JToken token, bool exact, List<ExpenseDescriptionEntry> into)
    {
        if (token is not JObject obj)
        {
            return;
        }

        foreach (var p in obj.Properties())
        {
            // Same as ReadEntries: a plain keyword/category mapping, no wrapper.
            into.Add(new ExpenseDescriptionEntry { Key = p.Name, Value = (string)p.Value ?? "", Exact = exact });
        }
    }

    // --- Validation and output ---

    /// <summary>The fields a column can be mapped to.</summary>
    public static readonly IReadOnlyList<MappingField> Fields =
    [
        new("VendorIdentifier", "Vendor", FieldLevel.Optional),
        new("InvoiceIdentifier", "Invoice number", FieldLevel.Required),
        new("InvoiceDate", "Invoice date", FieldLevel.Recommended),
        new("InvoiceDueDate", "Invoice due date", FieldLevel.Optional),
        new("PurchaseOrderIdentifier", "Purchase order number", FieldLevel.Optional),
        new("AccountIdentifier", "Account number", FieldLevel.Optional),
        new("StoreIdentifier", "Store", FieldLevel.Required),
        new("InvoiceTotalAmount", "Invoice total", FieldLevel.Optional),
        new("ItemIdentifier", "Item number / SKU", FieldLevel.Required),
        new("ItemDescription", "Item description", FieldLevel.Required),
        new("ItemQuantity", "Quantity", FieldLevel.Required),
        new("ItemPrice", "Unit price", FieldLevel.Required),
        new("ItemSizeIdentifier", "Size (each, case...)", FieldLevel.Recommended),
        new("ItemPackSize", "Pack size", FieldLevel.Recommended),
        new("ItemUpc", "UPC", FieldLevel.Optional),
        new("IsWeighted", "Is weighted", FieldLevel.Optional),
        new("ItemWeightedAmount", "Weighted amount", FieldLevel.Optional),
        new("AdditionalInformation", "Additional information", FieldLevel.Optional),
        new("IsExpense", "Is expense", FieldLevel.Optional),
    ];

    /// <summary>The standard expense names.</summary>
    public static readonly IReadOnlyList<string> StandardExpenseNames = ["Fuel", "Shipping", "Fee"];

    private static readonly Integration.EdiInvoiceConfiguration.ColumnNameMapping NameDefaults = new();

    /// <summary>
    /// The schema default for a name-mapped field, read from <see cref="Integration.EdiInvoiceConfiguration.ColumnNameMapping"/>.
    /// </summary>
    private static string DefaultColumnName(string field)
    {
        // Returns null when the schema has no such property or it is not a string.
        return typeof(Integration.EdiInvoiceConfiguration.ColumnNameMapping).GetProperty(field)?.GetValue(NameDefaults) as string;
    }

    /// <summary>The configuration as indented JSON.</summary>
    public string ToJson() => ToToken().ToString(Formatting.Indented);

    public JObject ToToken()
    {
        var obj = new JObject
        {
            ["HasHeader"] = HasHeader,
            ["UseNameMapping"] = UseNameMapping,
            ["ColumnDelimiter"] = Delimiter,
            ["DateFormat"] = DateFormat,
            ["IsUtc"] = IsUtc,
            ["DividePriceByQuantity"] = DividePriceByQuantity,
        };
        // A blank size default is written as null.
        obj["ItemSizeDefault"] = string.IsNullOrWhiteSpace(ItemSizeDefault) ? null : ItemSizeDefault;
        // Only the active mapping is written. The other mapping is written as null.
        obj["IndexMapping"] = UseNameMapping ? null : IndexMappingToken();
        obj["NameMapping"] = UseNameMapping ? NameMappingToken() : null;
        // The exact and contains keywords go to separate objects, so the Exact flag is carried by
        // which object an entry is in.
        obj["ExpenseExactKeywords"] = ToObject(ExpenseExactKeywords.Select(e => new KeyValueEntry { Key = e.Key, Value = e.Value }));
        obj["ExpenseContainsKeywords"] = ToObject(ExpenseContainsKeywords.Select(e => new KeyValueEntry { Key = e.Key, Value = e.Value }));
        obj["ExpenseItemIdentifiers"] = ToObject(ExpenseItemIdentifiers);
        // The flag is written only when it is true.
        if (ExpenseColumnsDuplicated)
        {
            obj["ExpenseColumnsDuplicated"] = true;
        }

        return new JObject
        {
            ["Key"] = Key,
            ["Name"] = Name,
            ["Version"] = Version,
            ["InvoiceConfiguration"] = obj,
        };
    }

    /// <summary>The required fields that are not mapped to a column.</summary>
    public IReadOnlyList<string> MissingRequiredFields => Fields.Where(f => f.Level == FieldLevel.Required && IsMissing(f.Name)).Select(f => f.Name).ToList();

    /// <summary>
    /// Under index mapping, a field with no stored position reads as null and so counts as missing.
    /// </summary>
    public bool IsMissing(string field) => string.IsNullOrEmpty(GetColumn(field));

    /// <summary>The fields that share their column with another field.</summary>
    public ISet<string> DuplicateFields() => Fields
        .Select(f => (f.Name, Column: GetColumn(f.Name)))
        .Where(x => !string.IsNullOrEmpty(x.Column))
        .GroupBy(x => x.Column, StringComparer.Ordinal)
        .Where(g => g.Count() > 1)
        .SelectMany(g => g.Select(x => x.Name))
        .ToHashSet();

    private JObject NameMappingToken()
    {
        var obj = new JObject();
        var header = Headers;
        foreach (var f in Fields)
        {
            // Explicit column choice wins regardless of _unmappedNames.
            if (_nameMap.TryGetValue(f.Name, out var column) && column.Length > 0)
            {
                obj[f.Name] = column;
            }
            else if (_unmappedNames.Contains(f.Name) && !NonNullableIndexFields.Contains(f.Name))
            {
                // Explicitly unmapped — emit null so the intent survives a round-trip.
                obj[f.Name] = JValue.CreateNull();
            }
            else if (!NonNullableIndexFields.Contains(f.Name))
            {
                // Not mapped: when the schema default names a header of this file, it is nulled out explicitly;
                // otherwise the field is left out.
                var defaultName = DefaultColumnName(f.Name);
                // Leaving the field out would let the schema default apply, and that default
                // matches a column in this file. An explicit null stops that.
                if (defaultName is not null && header.Contains(defaultName, StringComparer.Ordinal))
                {
                    obj[f.Name] = JValue.CreateNull();
                }
            }
            // (non-nullable index fields with no column are left out)
        }

        obj["ExpenseColumns"] = ToObject(NameExpenseColumns);
        return obj;
    }

    private JObject IndexMappingToken()
    {
        var obj = new JObject();
        foreach (var f in Fields)
        {
            if (_indexMap.TryGetValue(f.Name, out var index))
            {
                obj[f.Name] = index;
            }
            else if (NonNullableIndexFields.Contains(f.Name))
            {
                // An unmapped required field is written as -1 under index mapping.
                obj[f.Name] = -1;
            }
            // (a nullable index field with no column is left out)
        }

        // Keys that are not numbers, or are negative, are dropped. The rest are normalized, so "
        // 007" is written as "7".
        obj["ExpenseColumns"] = ToObject(IndexExpenseColumns.Where(e => int.TryParse(e.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0)
            .Select(e => new KeyValueEntry { Key = int.Parse(e.Key, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), Value = e.Value }));
        return obj;
    }

    private static JObject ToObject(IEnumerable<KeyValueEntry> entries)
    {
        var obj = new JObject();
        // Entries with an empty key are skipped. When two entries share a key, the later value
        // wins.
        foreach (var e in entries.Where(e => e.Key.Length > 0))
        {
            obj[e.Key] = e.Value;
        }

        return obj;
    }
}
