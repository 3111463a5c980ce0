/*
 * Builds a draft invoice-import configuration from the raw text of a delimited file. It also
 * returns a list of issues and a validation report for that draft. Infer runs a fixed sequence: it
 * detects the delimiter from a sample, reads all rows and trims them to the dominant width, and
 * decides whether the first row is a header. It then fills the starter JSON by header names or by
 * column positions, and picks a date format from whichever date columns were mapped. Each step
 * appends its findings to one shared issue list. The finished JSON is validated against the same
 * content before it is returned.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json.Linq;

namespace DevTool.Services;

/// <summary>
/// Infers a first configuration draft from the raw contents of an invoice file. The draft is a starting
/// point for review, never a guaranteed fit: anything that could not be determined from the file is
/// returned as an Issue.
/// </summary>
public static class ConfigInferrer
{
    /// <summary>The rows read for each candidate delimiter while detecting the delimiter.</summary>
    private const int SampleRecords = 50;

    /// <summary>
    /// Order matters: DetectDelimiter sorts with a stable sort. When consistency and column count
    /// are both equal, the candidate that comes earlier here wins, so a comma beats a tab.
    /// </summary>
    private static readonly string[] Delimiters = [",", ";", "|", "\t"];

    /// <summary>
    /// Order decides the pick. InferDateFormat keeps the first entry that reads every value, so the
    /// dash and dot forms come before the slash forms, and month-first slash forms come before
    /// day-first ones. IsDate also tries every entry when classifying cells for header and index
    /// detection.
    /// </summary>
    public static readonly string[] DateFormats =
    [
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyyMMdd",
        "dd.MM.yyyy", "dd-MMM-yyyy", "MM-dd-yyyy", "MM/dd/yyyy", "M/d/yyyy", "dd/MM/yyyy", "d/M/yyyy",
    ];

    /// <summary>Slash date formats, month first and day first.</summary>
    private static readonly string[] MonthFirstFormats = ["MM/dd/yyyy", "M/d/yyyy"];
    /// <summary>
    /// Both arrays hold only entries that also appear in DateFormats. InferDateFormat uses them to
    /// see whether a value set reads both ways.
    /// </summary>
    private static readonly string[] DayFirstFormats = ["dd/MM/yyyy", "d/M/yyyy"];

    /// <summary>An unmapped numeric column whose header contains one of these most likely holds a fee.</summary>
    private static readonly string[] FeeWords =
        ["fuel", "freight", "delivery", "fee", "surcharge", "shipping", "tax", "deposit", "misc", "charge"];

    /// <summary>
    /// A mappable invoice property: its mapping name, its default column header, whether it is required,
    /// and normalized header aliases in order of preference.
    /// </summary>
    private sealed record Prop(string Name, string DefaultName, bool Required, string[] Aliases);

    /// <summary>
    /// The order of this array fixes the key order written to NameMapping and IndexMapping, the
    /// order of missing-property issues, and which property keeps a shared alias in
    /// AliasToProperty. It must stay declared above AliasToProperty, because static initializers
    /// run in textual order and Props would otherwise still be null.
    /// </summary>
    private static readonly Prop[] Props =
    [
        new("VendorIdentifier", "Vendor", false, ["vendor", "vendorcode", "vendorname", "supplier", "distributor"]),
        new("InvoiceIdentifier", "InvoiceNumber", true, ["invoicenumber", "invoice", "invoiceno", "invno", "invoiceid", "inv"]),
        new("InvoiceDate", "InvoiceDate", true, ["invoicedate", "date", "invdate", "postingdate"]),
        new("InvoiceDueDate", "InvoiceDueDate", false, ["duedate", "invoiceduedate"]),
        new("PurchaseOrderIdentifier", "PurchaseOrderNumber", false, ["po", "ponumber", "purchaseorder", "purchaseordernumber"]),
        new("AccountIdentifier", "Account", false, ["account", "accountnumber", "acct", "customeraccount"]),
        new("StoreIdentifier", "Store", true, ["store", "storenumber", "storeid", "location", "site", "shipto", "customernumber"]),
        new("InvoiceTotalAmount", "InvoiceTotalAmount", false, ["total", "invoicetotal", "invoicetotalamount", "amountdue", "invoiceamount"]),
        new("ItemIdentifier", "Item", true, ["item", "itemnumber", "itemcode", "sku", "productcode", "productnumber"]),
        new("ItemDescription", "Description", true, ["description", "itemdescription", "productdescription", "desc", "discription", "itemdiscription"]),
        new("ItemQuantity", "Quantity", true, ["quantity", "qty", "qtyshipped", "shippedqty", "cases", "qtysold"]),
        new("ItemPrice", "Price", true, ["price", "unitprice", "cost", "unitcost", "caseprice"]),
        new("ItemSizeIdentifier", "Size", false, ["size", "uom", "unit", "unitofmeasure"]),
        new("ItemPackSize", "PackSize", false, ["packsize", "pack", "packaging"]),
        new("ItemUpc", "UPC", false, ["upc", "gtin", "barcode"]),
        new("IsWeighted", "IsWeighted", false, ["isweighted", "weighted", "catchweight", "isweightedyes"]),
        new("ItemWeightedAmount", "ItemWeightedAmount", false, ["weight", "weightedamount", "catchweightamount", "weightquantity"]),
        new("AdditionalInformation", "AdditionalInformation", false, ["notes", "comments", "additionalinformation"]),
        new("IsExpense", "IsExpense", false, ["isexpense", "expense"]),
    ];

    /// <summary>
    /// Maps every alias, plus each normalized default name, to its property name. If one key
    /// belonged to several properties, the first in Props would keep it. DetectHeaderCore uses this
    /// only to count recognized header cells. For example, "Invoice No." normalizes to "invoiceno",
    /// which maps to InvoiceIdentifier.
    /// </summary>
    private static readonly Dictionary<string, string> AliasToProperty = Props
        .SelectMany(p => p.Aliases.Append(Normalize(p.DefaultName)).Select(a => (Alias: a, p.Name)))
        .GroupBy(x => x.Alias).ToDictionary(g => g.Key, g => g.First().Name);

    /// <summary>
    /// Returns an empty JSON string and a null report when no delimiter can be found. Otherwise it
    /// returns the indented draft JSON.
    /// </summary>
    public static InferenceResult Infer(string fileContent)
    {
        var issues = new List<Issue>();
        // Null input is treated as empty, which DetectDelimiter reports as an empty-file error.
        fileContent ??= string.Empty;

        var delimiter = DetectDelimiter(fileContent, issues);
        if (delimiter is null)
            return new InferenceResult(string.Empty, issues, null);

        var all = ReadRows(fileContent, delimiter) ?? [];
        // The width is the most common field count (on equal counts, the one seen first), so a title
        // line or a header with a trailing delimiter does not decide it. Rows that are shorter, or
        // longer with anything but blank cells past the width, are dropped; the rest are cut to the
        // width. Header detection and both mappers then index any column below width without bounds checks.
        var width = all.Count > 0 ? all.GroupBy(r => r.Length).MaxBy(g => g.Count())!.Key : 0;
        var rows = all.Where(r => r.Length >= width && r.Skip(width).All(string.IsNullOrWhiteSpace))
            .Select(r => r[..width]).ToList();

        // Because short title rows were dropped above, the row tested here is the first row of the
        // dominant width, not necessarily the file's first line.
        var hasHeader = DetectHeader(rows, issues);

        // The placeholder key and name come from the starter JSON. The Info issue added below asks
        // for them to be replaced.
        var draft = JObject.Parse(StarterFiles.StandardConfigurationJson("{SUPPLIER NAME}-v1", "{SUPPLIER NAME}"));
        var invoice = (JObject)draft["InvoiceConfiguration"]!;
        invoice["ColumnDelimiter"] = delimiter;
        invoice["HasHeader"] = hasHeader;
        // Name mapping requires a header, so UseNameMapping simply follows HasHeader.
        invoice["UseNameMapping"] = hasHeader;

        // Collects the zero-based columns of InvoiceDate and InvoiceDueDate from whichever mapper
        // ran. InferDateFormat reads only these columns.
        var dateIndexes = new Dictionary<string, int>();
        if (hasHeader)
        {
            var mapped = MapByName(rows, invoice, issues);
            // Only one mapping style is kept. MapByIndex likewise sets NameMapping to null.
            invoice["IndexMapping"] = JValue.CreateNull();
            foreach (var property in new[] { "InvoiceDate", "InvoiceDueDate" })
                if (mapped.TryGetValue(property, out var column)) dateIndexes[property] = column;
        }
        else
        {
            MapByIndex(rows, invoice, issues);
            var index = (JObject)invoice["IndexMapping"]!;
            foreach (var property in new[] { "InvoiceDate", "InvoiceDueDate" })
            {
                var value = index[property];
                // The type check skips properties that have no IndexMapping entry. MapByIndex
                // writes InvoiceDate only when it finds a date column, and it never writes
                // InvoiceDueDate.
                if (value is not null && value.Type == JTokenType.Integer)
                    dateIndexes[property] = (int)value;
            }
        }

        // Must run after mapping, because it needs the mapped date columns. It skips the header
        // row itself when hasHeader is true.
        InferDateFormat(rows, hasHeader, dateIndexes, invoice, issues);

        issues.Add(new Issue(IssueSeverity.Info, null, "Key",
            message: "Replace the placeholder {SUPPLIER NAME} in Key and Name with the supplier. " +
                     "Name is also used as the vendor identifier for invoices without one in the file."));

        var json = draft.ToString(Newtonsoft.Json.Formatting.Indented);
        // The report validates the draft against the full original content, not the width-trimmed
        // rows used for inference.
        var report = FileValidator.Validate(fileContent, json);

        // Issues are sorted by the numeric order of IssueSeverity. OrderBy is stable, so issues of
        // equal severity keep the order in which they were added.
        return new InferenceResult(json,
            issues.OrderBy(i => i.Severity).ToList(), report);
    }

    // ---------------------------------------------------------------------------------------------------
    //  Delimiter
    // ---------------------------------------------------------------------------------------------------

    private static string? DetectDelimiter(string content, List<Issue> issues)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            // Whitespace-only content also counts as empty.
            issues.Add(Error(null, "The file is empty."));
            return null;
        }

        // Each candidate is scored by its most common field count and the share of sampled rows
        // with that count. For example, if 48 of 50 rows split into 6 fields by a comma, the score
        // is (",", 6, 0.96).
        var scored = new List<(string Delimiter, int Columns, double Consistency)>();
        foreach (var candidate in Delimiters)
        {
            var rows = ReadRows(content, candidate, SampleRecords);
            // A null result means quoting broke inside the sample for this delimiter, so the
            // candidate is skipped.
            if (rows is null || rows.Count == 0) continue;
            // Sorting by count is stable, so when two field counts are equally common, the one
            // grouped first (seen first) is taken.
            var (columns, count) = rows.GroupBy(r => r.Length).Select(g => (g.Key, g.Count()))
                .OrderByDescending(g => g.Item2).First();
            // A delimiter absent from the file yields one field per row with perfect consistency.
            // Requiring more than one column keeps such candidates out.
            if (columns > 1)
                scored.Add((candidate, columns, (double)count / rows.Count));
        }

        // Highest consistency wins; ties go to the widest split. A comma is preferred over a tab at a tie.
        var ranked = scored.OrderByDescending(c => c.Consistency).ThenByDescending(c => c.Columns).ToList();
        // The winner must split at least half of the sampled rows into its most common width.
        if (ranked.Count == 0 || ranked[0].Consistency < 0.5)
        {
            issues.Add(Error(null, "No delimiter splits the file into more than one column, or into the same " +
                                   "number of columns on most rows. Supported delimiters are comma, " +
                                   "semicolon, pipe and tab. Check that the file is a delimited text file."));
            return null;
        }

        var best = ranked[0];
        // Ties are judged on consistency alone, with a small tolerance for floating-point
        // comparison. For example, comma at 1.0 with 5 columns and semicolon at 1.0 with 3 columns
        // both count as tied. Comma is used because it has more columns, and the semicolon is
        // named in the Info issue.
        var tied = ranked.Skip(1).Where(c => Math.Abs(c.Consistency - best.Consistency) < 1e-9).ToList();
        if (tied.Count > 0)
            issues.Add(new Issue(IssueSeverity.Info, null, "ColumnDelimiter", null,
                $"Using {Describe(best.Delimiter)} ({best.Columns} columns), but " +
                $"{string.Join(" and ", tied.Select(t => $"{Describe(t.Delimiter)} ({t.Columns} columns)"))} " +
                $"split the sample just as consistently. Check that the delimiter is the right one."));

        issues.Add(new Issue(IssueSeverity.Info, null, "ColumnDelimiter",
            message: $"Delimiter is {Describe(best.Delimiter)} ({best.Columns} columns)."));
        return best.Delimiter;
    }

    private static string Describe(string delimiter) => delimiter switch
    {
        "\t" => "tab",
        "," => "comma",
        ";" => "semicolon",
        "|" => "pipe",
        _ => delimiter,
    };

    /// <summary>
    /// With a limit, reads at most that many records and returns null on malformed quoting. Without
    /// one, it returns every row read before any parse error.
    /// </summary>
    private static List<string[]>? ReadRows(string content, string delimiter, int? limit = null)
    {
        // Setting the two callbacks to null keeps stray quotes and short records from raising
        // errors, so rows of any length come back as they were split. HasHeaderRecord is false so
        // the first line is returned as an ordinary record.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = false,
            Delimiter = delimiter,
            BadDataFound = null,
            MissingFieldFound = null,
        };

        var rows = new List<string[]>();
        using var reader = new StringReader(content);
        using var csv = new CsvReader(reader, config);
        try
        {
            // Read is called before the limit test, so one record past the limit may be parsed but
            // is never added. Parser.Record holds the raw fields of the current record.
            while (csv.Read() && (limit is null || rows.Count < limit.Value))
                rows.Add(csv.Parser.Record!);
        }
        catch (CsvHelperException)
        {
            // Unbalanced or unterminated quoting: unreadable unless everything was read before the damage.
            if (limit is not null) return null;
        }
        return rows;
    }

    // ---------------------------------------------------------------------------------------------------
    //  Header
    // ---------------------------------------------------------------------------------------------------

    private static bool DetectHeader(List<string[]> rows, List<Issue> issues)
    {
        var (hasHeader, because) = DetectHeaderCore(rows);
        // Row 1 is reported as the header row's position.
        issues.Add(new Issue(IssueSeverity.Info, 1, "HasHeader",
            message: hasHeader
                ? "The first row is treated as a header: " + because + "."
                : "The first row is treated as data, not a header: " + because + "."));
        return hasHeader;
    }

    private static (bool HasHeader, string Because) DetectHeaderCore(List<string[]> rows)
    {
        if (rows.Count == 0) return (false, "there are no rows");

        var first = rows[0];
        // Only non-blank trimmed cells count in the checks below. With 5 such cells, the first row
        // is treated as data unless at least 4 are neither numbers nor dates.
        var values = first.Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        if (values.Count == 0) return (false, "the first row is empty");

        // Mostly data-like cells: the first row holds data.
        if (values.Count(c => !IsNumber(c) && !IsDate(c)) * 5 < values.Count * 4)
            return (false, "most cells in the first row are numbers or dates");

        // Text with numeric data under it is the baseline signal: headers are text, and even a one-column
        // invoice file (item list only) qualifies as soon as the column holds data.
        for (var col = 0; col < first.Length; col++)
        {
            var header = first[col].Trim();
            // Indexing r[col] without a bounds check is valid only because every row was cut to
            // the same width in Infer. Blank cells below are ignored, but at least one value must
            // remain.
            var below = rows.Skip(1).Select(r => r[col].Trim()).Where(v => v.Length > 0).ToList();
            // One column is enough. For example, "Item,Qty" over "A1,3" makes a header, because
            // "Qty" is text and every value under it is a number.
            if (header.Length > 0 && !IsNumber(header) && !IsDate(header) && below.Count > 0
                && below.All(v => IsNumber(v) || IsDate(v)))
                return (true, $"the first row is text, while the values below '{first[col]}' are numbers or dates");
        }

        // All text on both sides: decide on how many cells match known names.
        int recognized = values.Count(c => AliasToProperty.ContainsKey(Normalize(c)));
        // When every column is text on both sides, at least two recognized names are needed, so a
        // single accidental match does not make a header.
        if (recognized >= 2)
            return (true, $"{recognized} of its cells match known column names");

        return (false, "its cells are text, but no column below it differs in type and fewer than two " +
                       "cells match known column names. Set HasHeader by hand if it is one");
    }

    /// <summary>
    /// A value counts as a date if any DateFormats entry reads it exactly.
    /// </summary>
    private static bool IsDate(string value) => DateFormats.Any(f => Parses(value, f));

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts a sign, a point and thousands commas,
    /// such as "-3" or "1,234.50". It does not accept currency symbols.
    /// </summary>
    private static bool IsNumber(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);

    // ---------------------------------------------------------------------------------------------------
    //  Field mapping
    // ---------------------------------------------------------------------------------------------------

    private static Dictionary<string, int> MapByName(List<string[]> rows, JObject config, List<Issue> issues)
    {
        // Infer calls this only when a header was detected, which guarantees that row 0 exists.
        var headers = rows[0];
        var data = rows.Skip(1).ToList();

        // A header can match several properties. The tightest fit (exact default name, then the earliest
        // alias) wins, and each column and each property is used only once.
        var candidates = new List<(int Column, Prop Prop, int Rank)>();
        for (var col = 0; col < headers.Length; col++)
        {
            // Headers are compared in normalized form. For example, "Invoice No." becomes
            // "invoiceno", which is the alias at index 2 of InvoiceIdentifier and so gets rank 3.
            var header = Normalize(headers[col]);
            if (header.Length == 0) continue;
            foreach (var prop in Props)
            {
                // An exact default name gets rank 0, and alias positions start at rank 1. A header
                // equal to the default name is not also ranked as an alias.
                if (header == Normalize(prop.DefaultName))
                    candidates.Add((col, prop, 0));
                else
                {
                    var rank = Array.IndexOf(prop.Aliases, header);
                    if (rank >= 0) candidates.Add((col, prop, 1 + rank));
                }
            }
        }

        var byProperty = new Dictionary<string, int>();
        var byColumn = new Dictionary<int, string>();
        // Assignment is greedy in rank order, then column order. With headers "Invoice" (rank 2)
        // and "InvoiceNumber" (rank 0), the second column takes InvoiceIdentifier and the first is
        // reported and left unmapped.
        foreach (var (col, prop, _) in candidates.OrderBy(m => m.Rank).ThenBy(m => m.Column))
        {
            if (byProperty.TryGetValue(prop.Name, out var other))
            {
                issues.Add(new Issue(IssueSeverity.Info, 1, prop.Name, headers[col],
                    $"Both '{headers[other]}' and '{headers[col]}' look like {prop.Name}. " +
                    $"'{headers[other]}' is used; '{headers[col]}' is left unmapped."));
                continue;
            }
            // A column already claimed by a tighter-fitting property is not reused for another
            // one.
            if (byColumn.TryGetValue(col, out var owner))
            {
                issues.Add(new Issue(IssueSeverity.Info, 1, prop.Name, headers[col],
                    $"Column '{headers[col]}' could also be {prop.Name}, but it is already mapped to {owner}."));
                continue;
            }
            byProperty[prop.Name] = col;
            byColumn[col] = prop.Name;
        }

        // Keys follow Props order. Each value is the header exactly as written in the file, not
        // its normalized form.
        var nameMapping = new JObject();
        foreach (var prop in Props.Where(p => byProperty.ContainsKey(p.Name)))
            nameMapping[prop.Name] = headers[byProperty[prop.Name]];
        // Fee columns are only suggested in issues, so ExpenseColumns starts empty.
        nameMapping["ExpenseColumns"] = new JObject();
        config["NameMapping"] = nameMapping;

        // Missing required properties are errors. Among optional ones, only size and pack size
        // produce a warning; the others are omitted silently.
        foreach (var prop in Props.Where(p => !byProperty.ContainsKey(p.Name)))
        {
            var missing = $"No column in the file looks like {prop.Name} (default column name '{prop.DefaultName}'). ";
            if (prop.Required)
                issues.Add(Error(prop.Name,
                    missing + $"Add the column to the file or set NameMapping.{prop.Name} to the header that holds it."));
            else if (prop.Name is "ItemSizeIdentifier" or "ItemPackSize")
                issues.Add(new Issue(IssueSeverity.Warning, null, prop.Name,
                    message: missing + "It is strongly recommended" +
                             (prop.Name == "ItemSizeIdentifier" ? "; without it set ItemSizeDefault (for example \"EA\")." : ".")));
        }

        // Every unmapped column gets exactly one Info issue: blank header, possible fee, or
        // unrecognized.
        for (var col = 0; col < headers.Length; col++)
        {
            if (byColumn.ContainsKey(col)) continue;

            if (headers[col].Trim().Length == 0)
            {
                issues.Add(new Issue(IssueSeverity.Info, 1, null, null, $"Column {col + 1} has no header and is ignored."));
                continue;
            }

            // A numeric column that looks like fees gets NameMapping.ExpenseColumns guidance.
            var values = data.Select(r => r[col].Trim()).Where(v => v.Length > 0).ToList();
            var header = Normalize(headers[col]);
            // This is a substring match on the normalized header, and the first word in FeeWords
            // order wins. For example, "Fuel Surcharge" becomes "fuelsurcharge", which matches
            // "fuel" and is suggested as Fuel.
            var word = FeeWords.FirstOrDefault(header.Contains);
            // The column needs at least one non-blank value, and all of its values must be
            // numbers.
            if (word is not null && values.Count > 0 && values.All(IsNumber))
                issues.Add(new Issue(IssueSeverity.Info, 1, headers[col],
                    message: $"Column '{headers[col]}' is not mapped. It is numeric and looks like a fee. " +
                             $"To import it as an expense, add it to NameMapping.ExpenseColumns " +
                             $"with an expense name from the standard codes, for example \"{headers[col]}\": \"{ExpenseName(word)}\" " +
                             "(Fuel, Shipping or Fee). It is not added automatically."));
            else
                issues.Add(new Issue(IssueSeverity.Info, 1, headers[col],
                    message: "Column '" + headers[col] + "' is not recognized and is ignored."));
        }

        // Infer reads date columns from this map, keyed by property name with zero-based column
        // indexes.
        return byProperty;
    }

    /// <summary>
    /// Maps the matched fee word to one of three expense names. Any word without its own case
    /// becomes Fee.
    /// </summary>
    private static string ExpenseName(string word) => word switch
    {
        "fuel" => "Fuel",
        "freight" or "delivery" or "shipping" => "Shipping",
        _ => "Fee",
    };

    private static void MapByIndex(List<string[]> rows, JObject config, List<Issue> issues)
    {
        // All rows share one width after trimming in Infer. With no header, row 0 is data and is
        // included in every column.
        var width = rows.Count > 0 ? rows[0].Length : 0;
        // Each entry holds the non-blank trimmed values of one column and is used for all type
        // tests below.
        var columns = Enumerable.Range(0, width)
            .Select(c => rows.Select(r => r[c].Trim()).Where(v => v.Length > 0).ToList()).ToList();

        // A date-formatted column could be the invoice date, the due date or a posting date: never guessed.
        var dateColumns = Enumerable.Range(0, width)
            .Where(c => columns[c].Count > 0 && columns[c].All(IsDate)).ToList();

        // Quantity is inferred as the integer column immediately left of a column of decimal numbers.
        // Zero-prefixed codes are never taken as numbers.
        var numeric = Enumerable.Range(0, width)
            .Where(c => !dateColumns.Contains(c) && columns[c].Count > 0
                        && columns[c].All(v => IsNumber(v) && (v.Length <= 1 || v[0] != '0' || v[1] == '.')))
            .ToList();
        // Under the test above, "0" and "0.75" count as numbers while "0042" does not. A decimal
        // column is a numeric column with at least one value containing a point; for example, "12"
        // and "3.50" together qualify.
        var decimals = numeric.Where(c => columns[c].Any(v => v.Contains('.'))).ToList();

        var index = new JObject();
        var byProperty = new Dictionary<string, int>();
        // Only the leftmost all-date column is mapped as InvoiceDate.
        if (dateColumns.Count > 0)
        {
            byProperty["InvoiceDate"] = dateColumns[0];
            if (dateColumns.Count > 1)
                issues.Add(new Issue(IssueSeverity.Info, null, "InvoiceDate", null,
                    $"Columns {string.Join(", ", dateColumns)} (zero-based) all look like dates. " +
                    $"Column {dateColumns[0]} is used as InvoiceDate; set InvoiceDueDate by hand if one of the " +
                    "others is the due date."));
        }

        // Price is inferred only from a single decimal column. For example, with integer column 4
        // and decimal column 5, Price is 5 and Quantity is 4. If the decimal column is 0, column
        // -1 is never numeric, so Quantity stays unset.
        if (decimals.Count == 1)
        {
            byProperty["ItemPrice"] = decimals[0];
            if (numeric.Contains(decimals[0] - 1))
                byProperty["ItemQuantity"] = decimals[0] - 1;
        }
        else if (decimals.Count > 1)
        {
            issues.Add(new Issue(IssueSeverity.Info, null, "ItemPrice", null,
                $"Columns {string.Join(", ", decimals)} (zero-based) are all decimal numbers, so " +
                $"quantity and price cannot be told apart."));
        }

        // Only required properties are written. Of these, only InvoiceDate, ItemPrice and
        // ItemQuantity can ever be inferred here. Unresolved InvoiceIdentifier and the four item
        // properties get -1, while a missing InvoiceDate or StoreIdentifier gets no key.
        foreach (var prop in Props.Where(p => p.Required))
        {
            if (byProperty.TryGetValue(prop.Name, out var column)) index[prop.Name] = column;
            else
            {
                if (prop.Name is "InvoiceIdentifier" or "ItemQuantity" or "ItemPrice" or "ItemIdentifier" or "ItemDescription")
                    index[prop.Name] = -1;
                issues.Add(Error(prop.Name, $"{prop.Name} could not be inferred without a header. Set " +
                                            $"IndexMapping.{prop.Name} to its zero-based column index by hand."));
            }
        }

        // These warnings are added every time, because nothing here attempts to infer size or pack
        // size.
        foreach (var name in new[] { "ItemSizeIdentifier", "ItemPackSize" })
            issues.Add(new Issue(IssueSeverity.Warning, null, name,
                message: $"{name} is strongly recommended but is not inferred without a header. Set " +
                         $"IndexMapping.{name} by hand if the file has it."));

        index["ExpenseColumns"] = new JObject();

        // The mapping is rebuilt in Props order with ExpenseColumns last, so key order matches the
        // name-mapping branch.
        var indexMapping = new JObject();
        foreach (var prop in Props.Where(p => index.ContainsKey(p.Name)))
            indexMapping[prop.Name] = index[prop.Name];
        indexMapping["ExpenseColumns"] = index["ExpenseColumns"];
        config["IndexMapping"] = indexMapping;
        config["NameMapping"] = JValue.CreateNull();

        issues.Add(new Issue(IssueSeverity.Warning, null, "HasHeader",
            message: "The file has no header row. Adding one is recommended: name mapping is more robust than " +
                     "index mapping because columns can move without breaking the import."));
    }

    // ---------------------------------------------------------------------------------------------------
    //  Dates
    // ---------------------------------------------------------------------------------------------------

    /// <summary>
    /// Writes the first DateFormats entry that reads every value under the mapped date columns to
    /// DateFormat. A value that only one of a month-first and a day-first format reads rules the other
    /// out; where both read every value, the choice is ambiguous and reported so.
    /// </summary>
    private static void InferDateFormat(List<string[]> rows, bool hasHeader, Dictionary<string, int> dateIndexes,
        JObject config, List<Issue> issues)
    {
        // Values from all mapped date columns are pooled, trimmed and de-duplicated. Blanks are
        // dropped, so empty due dates do not block a format.
        var values = rows.Skip(hasHeader ? 1 : 0)
            .SelectMany(r => dateIndexes.Values.Select(c => r[c].Trim()))
            .Where(v => v.Length > 0).Distinct().ToList();
        if (values.Count == 0)
        {
            issues.Add(new Issue(IssueSeverity.Warning, null, "DateFormat",
                message: "No date column with values was found, so the date format was not inferred. Set DateFormat by hand."));
            return;
        }

        // Keeps every format that reads all values, in DateFormats order.
        var formats = DateFormats.Where(f => values.All(v => Parses(v, f))).ToList();
        if (formats.Count == 0)
        {
            // The closest format is the one that reads the most values, with ties going to the
            // earlier entry. Since it fails on at least one value here, the unread value always
            // exists.
            var closest = DateFormats.MaxBy(f => values.Count(v => Parses(v, f)))!;
            var unread = values.First(v => !Parses(v, closest));
            issues.Add(new Issue(IssueSeverity.Warning, null, "DateFormat", unread,
                $"No supported date format reads every date (for example '{unread}'). Set DateFormat by hand."));
            return;
        }

        var format = formats[0];
        config["DateFormat"] = format;
        // For "03/04/2024", both MM/dd/yyyy and dd/MM/yyyy read it, so a warning is raised and
        // MM/dd/yyyy is used because it comes first. For "14/03/2024", no month-first format reads
        // it, so there is no ambiguity.
        var monthFirst = formats.FirstOrDefault(MonthFirstFormats.Contains);
        var dayFirst = formats.FirstOrDefault(DayFirstFormats.Contains);
        if (monthFirst is not null && dayFirst is not null)
        {
            issues.Add(new Issue(IssueSeverity.Warning, null, "DateFormat", format,
                $"Every date reads both month first ({monthFirst}) and day first ({dayFirst}), for example '{values[0]}'. " +
                $"{format} is used; check it against a date whose day is above 12."));
            return;
        }

        // Non-slash formats have no opposite reading, so the decider stays null and no reason is
        // appended.
        var others = MonthFirstFormats.Contains(format) ? DayFirstFormats : DayFirstFormats.Contains(format) ? MonthFirstFormats : [];
        // The decider is a value that no opposite-order format reads. For example, "14/03/2024"
        // explains why a day-first format was chosen.
        var decider = values.FirstOrDefault(v => others.Length > 0 && others.All(f => !Parses(v, f)));
        issues.Add(new Issue(IssueSeverity.Info, null, "DateFormat", format,
            $"DateFormat is {format}: it reads all {values.Count} dates" +
            (decider is null ? "." : $", and '{decider}' can only be read {(MonthFirstFormats.Contains(format) ? "month" : "day")} first.")));
    }

    /// <summary>
    /// Exact parsing with the invariant culture, where "/" in a format matches a literal slash.
    /// Surrounding whitespace is rejected because DateTimeStyles.None is used.
    /// </summary>
    private static bool Parses(string value, string format) =>
        DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    // ---------------------------------------------------------------------------------------------------
    //  Shared
    // ---------------------------------------------------------------------------------------------------

    private static string Normalize(string text) =>
        new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Errors carry no row number, only the field name.
    /// </summary>
    private static Issue Error(string? field, string message) =>
        new(IssueSeverity.Error, null, field, message: message);
}
