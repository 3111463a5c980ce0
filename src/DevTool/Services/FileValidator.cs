/*
 * Validate sets the current culture to en-US, runs ValidateCore and restores the culture, so every
 * check below runs under the same date rules. ValidateCore reads the configuration JSON into a
 * typed configuration. ScanFile then walks the CSV with CsvHelper, recording where each record
 * starts and checking mappings, field counts and cell values. The importer's own parser then reads
 * the same text through a CapturingLogger, and the parsed lines are grouped into per-invoice
 * previews whose totals are compared with the file's. A single issues list is passed through every
 * step, and the scan's record-to-line map is used by the logger and CsvError, so the scan must run
 * before the parse.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Integration;
using Integration.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Integration.Services.EdiIntegrationService;

namespace DevTool.Services
{
    /// <summary>
    /// Checks an invoice file against the configuration before anything is uploaded. The importer reads
    /// almost everything leniently - a blank date becomes today, a non-number becomes 0, a missing field
    /// ignores the line, an expense column without the right flags sends no expense - so a problem in the
    /// file produces no invoice, a wrong invoice or a credit memo, and says nothing. These checks report
    /// what the importer would do with the file.
    ///
    /// The file is parsed with the importer's own parser (Integration.Services.InvoiceFileParser), and what
    /// it logs is captured. Nothing is uploaded and nothing is copied.
    ///
    /// Checked with the current culture set to en-US, so that a date the importer's fallback would read
    /// differently on the server is only accepted with DateFormat.
    /// </summary>
    public static class FileValidator
    {
        /// <summary>The culture these validations run under.</summary>
        public const string CultureName = "en-US";

        /// <summary>
        /// Used by CheckDate to decide whether a date that only the culture-dependent fallback
        /// could read is at least in an unambiguous year-first form; K accepts an offset or Z, and
        /// FFFFFFF allows zero to seven fraction digits.
        /// </summary>
        private static readonly string[] IsoDateFormats = new[]
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        };

        /// <summary>
        /// The IndexMapping properties that CheckIndexMappingIsExplicit requires in the raw JSON;
        /// nameof keeps the names in step with the configuration class if a property is renamed.
        /// </summary>
        private static readonly string[] RequiredIndexColumns =
        {
            nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceIdentifier),
            nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemIdentifier),
            nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemDescription),
            nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemQuantity),
            nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPrice),
        };

        /// <summary>
        /// A file total may differ from lines plus expenses by up to one cent: reported 100.00
        /// against a computed 100.005 passes, while against 99.98 the difference is 0.02 and a
        /// warning is raised.
        /// </summary>
        private const decimal TotalTolerance = 0.01m;

        /// <summary>
        /// Null file or configuration text is treated as empty, so ValidateCore never sees null;
        /// the coverage comes back through a callback because ValidateCore only fills the lists it
        /// is given.
        /// </summary>
        public static ValidationReport Validate(string? fileContent, string? configJson, string? timeZoneId = null)
        {
            var issues = new List<Issue>();
            var invoices = new List<InvoicePreview>();
            FileCoverage? coverage = null;
            // The previous culture is kept so the finally block can put it back for the calling
            // thread.
            var original = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(CultureName);
            try
            {
                // The lambda stores the coverage in the local, which stays null when validation
                // stops before any lines are parsed.
                ValidateCore(fileContent ?? "", configJson ?? "", timeZoneId, issues, invoices, item => coverage = item);
            }
            catch (Exception ex)
            {
                // Anything ValidateCore does not catch itself becomes one file-wide error, so the
                // caller always receives a report rather than an exception.
                issues.Add(new Issue(IssueSeverity.Error, null, null, null, "Unexpected error while validating: " + ex.Message));
            }
            finally
            {
                // Restored even after an error, so the caller's culture is not left as en-US.
                CultureInfo.CurrentCulture = original;
            }

            return new ValidationReport(
                issues.Distinct().OrderBy(i => i.Line ?? 0).ThenBy(i => i.Severity).ToList(),
                invoices,
                CultureName,
                coverage);
        }

        /// <summary>
        /// Steps run in a fixed order: configuration, scan, importer parse, then per-invoice
        /// previews; each step returns early when the one before left nothing to work on.
        /// </summary>
        private static void ValidateCore(
            string content,
            string configJson,
            string? timeZoneId,
            List<Issue> issues,
            List<InvoicePreview> invoices,
            Action<FileCoverage> setCoverage)
        {
            // A null result means ReadConfiguration has already added the error that explains why.
            var config = ReadConfiguration(configJson, issues);
            if (config?.InvoiceConfiguration is null)
            {
                return;
            }

            // Reported as information only, because the setting changes how every Price in the
            // file is read.
            if (config.InvoiceConfiguration.DividePriceByQuantity)
            {
                issues.Add(new Issue(
                    IssueSeverity.Info,
                    null,
                    nameof(EdiInvoiceConfiguration.DividePriceByQuantity),
                    "true",
                    "DividePriceByQuantity is on: when Price and the quantity (or the weight) are both above zero, Price is read as the line total and divided by the quantity to get the unit price, so that line's total is its Price. Lines with a zero or negative Price or quantity (returns and credits) keep Price as the unit price. Turn it off when Price is the price of one unit."));
            }

            // When the scan could not read the header, the mapping or a record, the importer's
            // parser would fail the same way, so no parse is attempted.
            var scan = ScanFile(content, config, issues);
            if (scan.Failed)
            {
                return;
            }

            // The logger is given the scan's record-to-line map so the parser's record numbers are
            // reported as lines the user can find.
            var capture = new CapturingLogger(scan.PhysicalLine);
            List<ParsedInvoiceLine>? parsed = null;
            try
            {
                // ToList runs the whole parse inside the try, so an exception raised while the
                // result is enumerated is caught here as well.
                parsed = InvoiceFileParser.Parse(capture, config, timeZoneId, content).ToList();
            }
            catch (CsvHelperException ex)
            {
                // The scan already reported a row with the wrong number of fields; do not say it twice.
                if (ex is not CsvHelper.MissingFieldException || !scan.ShortRowReported)
                {
                    // CsvError places the failure at the physical line of the record the parser
                    // had reached.
                    issues.Add(CsvError(ex, scan));
                }
            }
            catch (Exception ex)
            {
                // A non-CSV failure has no record position, so it is reported for the whole file.
                issues.Add(new Issue(IssueSeverity.Error, null, null, null, ex.Message));
            }

            // Added whether or not the parse threw, so warnings logged before a failure are still
            // shown.
            issues.AddRange(capture.Issues);

            // With no parsed lines there is nothing to preview or total.
            if (parsed is null)
            {
                return;
            }

            // An empty result is only reported on its own when no other error already explains it,
            // such as every row lacking an invoice identifier.
            if (parsed.Count == 0)
            {
                if (!issues.Any(i => i.Severity == IssueSeverity.Error))
                {
                    // HasHeader is named because a wrong setting can swallow the only data row as
                    // a header or treat the header as data.
                    issues.Add(new Issue(IssueSeverity.Error, null, null, null, "No invoice lines found. The file has no rows the importer would read; check the file and HasHeader."));
                }
            }

            // Coverage is set even for an empty list, so the report shows the parse ran.
            setCoverage(FileCoverage.From(parsed));

            // Expense lines are left out, so only items repeated within an invoice are paired;
            // both record numbers are converted to physical lines for the message.
            foreach (var (first, second) in FileCoverage.RepeatedItems(parsed.Where(l => !l.IsExpenseLine)))
            {
                var firstLine = scan.PhysicalLine(first.LineNumber);
                var secondLine = scan.PhysicalLine(second.LineNumber);
                issues.Add(new Issue(
                    IssueSeverity.Warning,
                    secondLine,
                    nameof(ParsedInvoiceLine.ItemIdentifier),
                    second.ItemIdentifier,
                    $"Item {second.ItemIdentifier} appears on lines {firstLine} and {secondLine} of invoice {second.InvoiceIdentifier}. " +
                    "Send multiples of the same item as one line with the total quantity."));
            }

            // The key is the vendor and invoice pair, so the same invoice identifier under two
            // vendors gives two previews.
            foreach (var group in parsed.GroupBy(l => (l.VendorIdentifier, l.InvoiceIdentifier)))
            {
                // The first line supplies the invoice's header fields, matching the rule ScanRow
                // checks that only the first line of an invoice is used.
                var first = group.First();
                var expenses = new List<ExpensePreview>();
                var itemCount = 0;
                var itemTotal = 0m;
                // Per-invoice state: addedColumns is handed to the importer's FirstOfEachExpense,
                // columnAmounts keeps the first amount seen per column, and warnedColumns limits
                // the disagreement warning to one per column per invoice.
                var duplicated = config.InvoiceConfiguration.ExpenseColumnsDuplicated;
                var addedColumns = new HashSet<int>();
                var columnAmounts = new Dictionary<int, decimal>();
                var warnedColumns = new HashSet<int>();

                foreach (var line in group)
                {
                    // Expense lines add their own LineExpenses and never count toward itemCount or
                    // itemTotal.
                    if (line.IsExpenseLine)
                    {
                        expenses.AddRange(line.LineExpenses.Select(e => new ExpensePreview(e.Key, e.Amount)));
                    }
                    else
                    {
                        itemCount++;
                        // For example, quantity 3 at price 2.50 adds 7.50 to the item total.
                        itemTotal += line.Quantity * line.Price;
                        var columns = line.ColumnExpenses;
                        if (duplicated)
                        {
                            // The importer keeps the first value for each column and ignores the rest of
                            // the lines. Choosing the largest or adding them up would invent a number the
                            // file does not contain, so it keeps the first too, and says so when two of
                            // the lines disagree.
                            foreach (var column in columns)
                            {
                                // Expenses without a column number share the key -1, so they are
                                // compared with one another.
                                var columnId = column.Column ?? -1;
                                if (!columnAmounts.TryGetValue(columnId, out var firstAmount))
                                {
                                    // The first line carrying a column fixes the amount later
                                    // lines are compared against.
                                    columnAmounts[columnId] = column.Amount;
                                }
                                else if (firstAmount != column.Amount && warnedColumns.Add(columnId))
                                {
                                    issues.Add(new Issue(
                                        IssueSeverity.Warning,
                                        scan.PhysicalLine(line.LineNumber),
                                        column.Key,
                                        Format(column.Amount),
                                        $"Invoice {line.InvoiceIdentifier}: {column.Key} has different amounts on its lines but " +
                                        $"ExpenseColumnsDuplicated is on, so only the first value ({Format(firstAmount)}) is used."));
                                }
                            }

                            // The importer's own helper decides which column amounts remain;
                            // addedColumns persists across this invoice's lines, so the preview
                            // reflects the importer's choice rather than this loop's.
                            columns = InvoiceFileParser.FirstOfEachExpense(columns, addedColumns);
                        }

                        expenses.AddRange(columns.Select(e => new ExpensePreview(e.Key, e.Amount)));
                    }
                }

                // Line expenses and column expenses are summed together for the comparison below.
                var expenseTotal = expenses.Sum(e => e.Amount);
                // The first line that has a total supplies it, even when earlier lines of the
                // invoice leave the total blank.
                var reported = group.Select(l => l.InvoiceTotalAmount).FirstOrDefault(t => t.HasValue);
                // HasTime looks at the raw date text of the first line, since the parsed date
                // value cannot show whether a time was written.
                invoices.Add(new InvoicePreview(
                    first.VendorIdentifier,
                    first.InvoiceIdentifier,
                    first.StoreIdentifier,
                    first.InvoiceDate,
                    first.InvoiceDueDate,
                    first.PurchaseOrderNumber,
                    itemCount,
                    itemTotal,
                    expenses,
                    expenseTotal,
                    reported,
                    HasTime(first.Raw.InvoiceDate, config.InvoiceConfiguration.DateFormat),
                    HasTime(first.Raw.InvoiceDueDate, config.InvoiceConfiguration.DateFormat)));

                // For example, a file total of 120.00 against 100.00 of lines and 19.50 of
                // expenses differs by 0.50, beyond the tolerance, so a warning is raised.
                if (reported is not null && Math.Abs(reported.Value - (itemTotal + expenseTotal)) > TotalTolerance)
                {
                    issues.Add(new Issue(
                        IssueSeverity.Warning,
                        scan.PhysicalLine(first.LineNumber),
                        nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceTotalAmount),
                        Format(reported.Value),
                        $"Invoice {first.InvoiceIdentifier}: Bluefin will use the file's total ({Format(reported.Value)}) while the lines plus expenses " +
                        $"come to {Format(itemTotal + expenseTotal)} ({Format(itemTotal)} lines, {Format(expenseTotal)} expenses)."));
                }
            }
        }

        /// <summary>
        /// Reports whether a raw date carries a time of day; blank text has none.
        /// </summary>
        private static bool HasTime(string? value, string? dateFormat)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The exact flag tells HasTimePart whether the value matched DateFormat; it is parsed
            // under the current culture, which Validate has set to en-US.
            var exact = !string.IsNullOrWhiteSpace(dateFormat) &&
                DateTime.TryParseExact(value.Trim(), dateFormat!, CultureInfo.CurrentCulture, DateTimeStyles.None, out _);
            // Delegates to the importer's helper so the answer matches what the importer would
            // store.
            return InvoiceFileParser.HasTimePart(value.Trim(), dateFormat, exact);
        }

        // InvariantCulture so the amounts next to the culture warning are separated with a point and no
        // thousands separator, the same in any culture.
        private static string Format(decimal value) => value.ToString("0.00######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses the JSON itself, accepts a bare InvoiceConfiguration section, reports unknown or
        /// missing settings, patches gaps so the file can still be checked, then deserializes into
        /// EdiIntegrationConfiguration; null means an error was added.
        /// </summary>
        private static EdiIntegrationConfiguration? ReadConfiguration(string json, List<Issue> issues)
        {
            JToken token;
            try
            {
                // DateParseHandling.None keeps date-like strings as plain strings, so they reach
                // deserialization exactly as written.
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                token = JToken.ReadFrom(reader);
                // Reading to the end makes the reader throw on content after the first JSON value,
                // such as a second object pasted below the first.
                while (reader.Read())
                {
                }
            }
            catch (JsonReaderException ex)
            {
                // The exception's line is used only when it is positive; zero means the reader did
                // not know it.
                issues.Add(new Issue(
                    IssueSeverity.Error,
                    ex.LineNumber > 0 ? ex.LineNumber : null,
                    "Configuration",
                    null,
                    $"Configuration: not valid JSON at line {ex.LineNumber}, position {ex.LinePosition}. {ex.Message}"));
                return null;
            }

            // An array or bare value cannot hold settings, so nothing further is checked.
            if (token is not JObject obj)
            {
                issues.Add(new Issue(IssueSeverity.Error, null, "Configuration", null, "Configuration: the JSON must be an object."));
                return null;
            }

            // None of the top-level keys is present, so the object may be the invoice section
            // pasted on its own.
            if (Find(obj, nameof(EdiIntegrationConfiguration.InvoiceConfiguration)) is null &&
                Find(obj, nameof(EdiIntegrationConfiguration.Key)) is null &&
                Find(obj, nameof(EdiIntegrationConfiguration.Name)) is null)
            {
                // The section the importer receives, pasted on its own. It is the only thing that tells
                // the file's columns and dates; without it nothing below can be checked.
                var knownInvoice = KnownProperties(typeof(EdiInvoiceConfiguration));
                // Wrapped only when at least one property is a known InvoiceConfiguration setting
                // (case-insensitive); otherwise the object is checked as a full configuration and
                // its keys are reported as unknown.
                if (obj.Properties().Any(p => knownInvoice.ContainsKey(p.Name)))
                {
                    // The placeholder Key, Name and Version let the required checks below pass;
                    // the wrapper is built in code, so its tokens carry no line numbers.
                    obj = new JObject
                    {
                        [nameof(EdiIntegrationConfiguration.Key)] = "vendor-v1",
                        [nameof(EdiIntegrationConfiguration.Name)] = "Vendor",
                        [nameof(EdiIntegrationConfiguration.Version)] = 1,
                        [nameof(EdiIntegrationConfiguration.InvoiceConfiguration)] = obj,
                    };
                    issues.Add(new Issue(
                        IssueSeverity.Info,
                        null,
                        "Configuration",
                        null,
                        "Configuration: the JSON is only the InvoiceConfiguration section. It was wrapped in a configuration named \"Vendor\" for this check. The full configuration needs Key, Name, Version and InvoiceConfiguration."));
                }
            }

            // The importer ignores settings it does not know, so a misspelt or misplaced one is reported here
            // instead of being silently dropped.
            CheckUnknownProperties(obj, typeof(EdiIntegrationConfiguration), "", issues);

            // Key and Name must be non-blank strings; a number, null or whitespace counts as
            // missing.
            foreach (var required in new[] { nameof(EdiIntegrationConfiguration.Key), nameof(EdiIntegrationConfiguration.Name) })
            {
                var property = Find(obj, required);
                if (property?.Value is not JValue value || value.Type != JTokenType.String || string.IsNullOrWhiteSpace(value.Value<string>()))
                {
                    issues.Add(new Issue(IssueSeverity.Error, LineOf(property), required, null, $"Configuration: {required} is required."));
                    // A placeholder value lets deserialization continue, so the file can still be
                    // checked against the rest of the configuration.
                    obj[required] = "MISSING";
                }
            }

            // Only a warning: the value 1 is filled in and checking continues.
            if (Find(obj, nameof(EdiIntegrationConfiguration.Version)) is null)
            {
                issues.Add(new Issue(IssueSeverity.Warning, null, nameof(EdiIntegrationConfiguration.Version), null, "Configuration: Version is missing. Add \"Version\": 1."));
                obj[nameof(EdiIntegrationConfiguration.Version)] = 1;
            }

            // The index-mapping check needs the raw JSON, because after deserialization an omitted
            // column cannot be told apart from an explicit 0.
            var invoiceProperty = Find(obj, nameof(EdiIntegrationConfiguration.InvoiceConfiguration));
            if (invoiceProperty?.Value is JObject invoiceConfiguration)
            {
                CheckIndexMappingIsExplicit(invoiceConfiguration, issues);
            }

            // A missing or null section leaves nothing to read the file with, so validation stops
            // here.
            if (invoiceProperty is null || invoiceProperty.Value.Type == JTokenType.Null)
            {
                issues.Add(new Issue(IssueSeverity.Error, LineOf(invoiceProperty), nameof(EdiIntegrationConfiguration.InvoiceConfiguration), null, "Configuration: InvoiceConfiguration is required."));
                return null;
            }

            try
            {
                // The patched object is written out and read back into the typed configuration;
                // the original line positions are lost, so a failure here has no line.
                return JsonConvert.DeserializeObject<EdiIntegrationConfiguration>(obj.ToString(Formatting.None));
            }
            catch (JsonException ex)
            {
                issues.Add(new Issue(IssueSeverity.Error, null, "Configuration", null, "Configuration: could not be read. " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// When the file is mapped by index, an IndexMapping column that is left out is read as column 0.
        /// The columns the importer needs must therefore be set explicitly.
        /// </summary>
        private static void CheckIndexMappingIsExplicit(JObject invoiceConfiguration, List<Issue> issues)
        {
            // Index mapping applies unless UseNameMapping is present and is the boolean true; a
            // missing value, a string "true" or false all lead into the check.
            if (Find(invoiceConfiguration, nameof(EdiInvoiceConfiguration.UseNameMapping))?.Value is not JValue { Type: JTokenType.Boolean } useByNames ||
                !useByNames.Value<bool>())
            {
                // Without an IndexMapping object there are no entries to inspect here.
                if (Find(invoiceConfiguration, nameof(EdiInvoiceConfiguration.IndexMapping))?.Value is not JObject index)
                {
                    return;
                }

                // Each required column missing from the JSON gets its own error, placed at the
                // IndexMapping object's line.
                foreach (var name in RequiredIndexColumns)
                {
                    if (Find(index, name) is null)
                    {
                        issues.Add(new Issue(
                            IssueSeverity.Error,
                            LineOf(index),
                            $"{nameof(EdiInvoiceConfiguration.IndexMapping)}.{name}",
                            null,
                            $"Configuration: {nameof(EdiInvoiceConfiguration.IndexMapping)}.{name} is required. When it is omitted the importer reads column 0 (the first column). " +
                            "Set it to the zero-based index of the column; 0 is allowed when the first column is meant."));
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive lookup, because the Json.NET deserializer also matches property names
        /// without regard to case.
        /// </summary>
        private static JProperty? Find(JObject obj, string name) => obj.Property(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tokens read from the JSON carry line info; tokens built in code, such as the wrapper
        /// object, have none and give null.
        /// </summary>
        private static int? LineOf(JToken? token) => token is IJsonLineInfo info && info.HasLineInfo() ? info.LineNumber : null;

        /// <summary>
        /// Public instance properties keyed case-insensitively, the settings the deserializer can
        /// fill.
        /// </summary>
        private static Dictionary<string, System.Reflection.PropertyInfo> KnownProperties(Type type)
            => type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Walks the JSON object and recurses into nested settings objects; path is the dotted
        /// prefix for messages, and ancestors holds the name and type of every enclosing object for
        /// AncestorHint.
        /// </summary>
        private static void CheckUnknownProperties(
            JObject obj,
            Type type,
            string path,
            List<Issue> issues,
            List<(string Path, Type Type)>? ancestors = null,
            string? ownName = null)
        {
            // The chain runs from the root configuration down to this object; at the root the type
            // name is used because there is no property name.
            var chain = (ancestors ?? new List<(string Path, Type Type)>()).Append((ownName ?? type.Name, type)).ToList();
            var known = KnownProperties(type);
            foreach (var property in obj.Properties())
            {
                if (!known.TryGetValue(property.Name, out var propertyInfo))
                {
                    // The first known name within two edits is suggested, compared in lower case;
                    // for example HasHeadr is one edit from HasHeader.
                    var suggestion = known.Keys.Where(k => Distance(k.ToLowerInvariant(), property.Name.ToLowerInvariant()) <= 2).FirstOrDefault();
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        LineOf(property),
                        path + property.Name,
                        null,
                        $"Configuration: unknown setting '{path + property.Name}'. The importer ignores unknown settings, so this one would have no effect." +
                        (suggestion is null ? "" : $" Did you mean '{suggestion}'?") +
                        AncestorHint(property.Name, chain)));
                    // An unknown property is not descended into, since there is no type to check
                    // its contents against.
                    continue;
                }

                // Nullable wrappers are removed so the underlying type decides whether to recurse.
                var propertyType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                // Only class-typed settings objects are descended into; dictionaries are skipped
                // because their keys are data, such as column names, not setting names.
                if (property.Value is JObject nested &&
                    propertyType.IsClass && propertyType != typeof(string) && !typeof(System.Collections.IDictionary).IsAssignableFrom(propertyType))
                {
                    // The property's declared name is used for the path, so messages show the
                    // setting's proper casing even when the JSON differs.
                    CheckUnknownProperties(nested, propertyType, path + propertyInfo.Name + ".", issues, chain, propertyInfo.Name);
                }
            }
        }

        /// <summary>
        /// Searches the enclosing objects from the nearest parent upward for one that knows the
        /// unknown name; a hit usually means the enclosing object was closed too late.
        /// </summary>
        private static string AncestorHint(string name, List<(string Path, Type Type)> chain)
        {
            // The last chain entry is the object holding the unknown name, so the search starts
            // one level above it.
            for (var depth = chain.Count - 2; depth >= 0; depth--)
            {
                if (KnownProperties(chain[depth].Type).ContainsKey(name))
                {
                    // For example, HasHeader found inside IndexMapping returns a hint that it
                    // belongs in InvoiceConfiguration, next to IndexMapping.
                    return $" It belongs in {chain[depth].Path}, next to {chain[depth + 1].Path}. Check the closing brace of {chain[depth + 1].Path}.";
                }
            }

            return "";
        }

        /// <summary>
        /// Edit distance (insertions, deletions, substitutions) kept in one row of the table
        /// instead of a full matrix.
        /// </summary>
        private static int Distance(string a, string b)
        {
            // The starting row is the cost of building each prefix of b from an empty string: 0,
            // 1, 2 and so on.
            var row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (var i = 1; i <= a.Length; i++)
            {
                // diagonal holds the previous row's value for j-1, which the substitution step
                // needs after that cell has been overwritten.
                var diagonal = row[0];
                row[0] = i;
                for (var j = 1; j <= b.Length; j++)
                {
                    var above = row[j];
                    // The minimum of deletion, insertion and substitution, the last free when the
                    // characters match; for "abc" against "abd" the result is 1.
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }

            // The last cell holds the distance between the whole of a and the whole of b.
            return row[b.Length];
        }

        /// <summary>
        /// Where each CSV record began. A row is one record unless a quoted value holds a line break, so
        /// every problem is reported at the physical line the person can see, not the record number.
        /// </summary>
        private sealed class ScanResult
        {
            /// <summary>
            /// Set when CsvHelper could not read the header, the mapping or a record; ValidateCore
            /// then skips the importer parse.
            /// </summary>
            public bool Failed { get; set; }

            /// <summary>Set when a row with the wrong number of fields was reported, so the parser's error is not reported as well.</summary>
            public bool ShortRowReported { get; set; }

            /// <summary>Record number (header is 1) to the physical line it starts on.</summary>
            public Dictionary<int, int> RecordStarts { get; } = new();

            /// <summary>
            /// A record the scan never reached falls back to its own number, so the parser's later
            /// records still get a line.
            /// </summary>
            public int PhysicalLine(int record) => RecordStarts.TryGetValue(record, out var line) ? line : record;
        }

        /// <summary>
        /// Reads the file with the same header and delimiter settings the importer uses, maps each
        /// record to the line it starts on, and checks the mapping and every row; records are
        /// numbered from 1, with the header as record 1 when there is one.
        /// </summary>
        private static ScanResult ScanFile(string content, EdiIntegrationConfiguration config, List<Issue> issues)
        {
            var result = new ScanResult();
            var invoice = config.InvoiceConfiguration;
            // Invariant culture for the CSV reader, so the number parsing in CheckNumber does not
            // follow the en-US culture set by Validate.
            var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = invoice.HasHeader,
                Delimiter = invoice.ColumnDelimiter,
            };

            using var reader = new StringReader(content);
            using var csv = new CsvReader(reader, csvConfig);

            var record = 0;
            // The field count every row must match; -1 until the header or, without a header, the
            // first data row sets it.
            var expected = -1;
            EdiInvoiceConfiguration.ColumnIndexMapping mapping;
            try
            {
                // The header is read here so its start line is recorded and its field count
                // becomes the expected one.
                if (invoice.HasHeader)
                {
                    record++;
                    csv.Read();
                    result.RecordStarts[record] = StartLine(csv);
                    expected = csv.Parser.Count;
                }

                // The importer's own helper resolves names or indexes, so the scan reads the same
                // columns the importer will.
                mapping = InvoiceFileParser.ProcessColumnIndexMapping(csv, invoice);
            }
            catch (CsvHelperException ex)
            {
                // A failure at this point leaves no mapping, so the scan cannot continue.
                issues.Add(CsvError(ex, result));
                result.Failed = true;
                return result;
            }
            catch (Exception ex)
            {
                issues.Add(new Issue(IssueSeverity.Error, null, null, null, ex.Message));
                result.Failed = true;
                return result;
            }

            // The file-wide mapping problems come before any row is read, so they carry no line.
            CheckMappings(invoice, mapping, csv, issues);

            // Rows repeat on an invoice: the importer sends only the first line of each.
            var firstLines = new Dictionary<(string Vendor, string Invoice), FirstLine>();
            // The range check needs the field count, which without a header is only known at the
            // first data row, so it runs once there; a file with no data rows never reaches it.
            var columnsChecked = false;
            try
            {
                while (csv.Read())
                {
                    record++;
                    var line = StartLine(csv);
                    result.RecordStarts[record] = line;

                    if (expected < 0)
                    {
                        expected = csv.Parser.Count;
                    }

                    if (!columnsChecked)
                    {
                        columnsChecked = true;
                        CheckColumnRange(mapping, expected, issues);
                    }

                    // A row whose field count differs has its fields shifted, so its values are
                    // not checked and the next row is read.
                    if (csv.Parser.Count != expected)
                    {
                        result.ShortRowReported = true;
                        issues.Add(new Issue(
                            IssueSeverity.Error,
                            line,
                            null,
                            Truncate(csv.Parser.RawRecord),
                            $"The row has {csv.Parser.Count} fields but the {(invoice.HasHeader ? "header" : "first row")} has {expected}. " +
                            "Check for a missing or extra delimiter, or text containing the delimiter that is not wrapped in double quotes."));
                        continue;
                    }

                    // Only rows with the expected field count get the per-field checks.
                    ScanRow(csv, config, mapping, line, firstLines, result, issues);
                }
            }
            catch (CsvHelperException ex)
            {
                // An error mid-file stops the scan but keeps the line map built so far; Failed
                // stops the importer parse too.
                issues.Add(CsvError(ex, result));
                result.Failed = true;
            }

            return result;
        }

        /// <summary>
        /// Reports mapping problems that affect every row: negative indexes, named columns the
        /// header lacks, and important columns left unmapped.
        /// </summary>
        private static void CheckMappings(EdiInvoiceConfiguration config, EdiInvoiceConfiguration.ColumnIndexMapping map, CsvReader csv, List<Issue> issues)
        {
            // Phrases the cause for the mapping mode in use, for example the column 'Store' was
            // not found in the header under name mapping, or StoreIdentifier is not set in
            // IndexMapping otherwise.
            string Setting(string property, Func<EdiInvoiceConfiguration.ColumnNameMapping, string?> nameOf)
                => config.UseNameMapping && config.NameMapping != null
                    ? $"the column '{nameOf(config.NameMapping)}' was not found in the header"
                    : $"{property} is not set in IndexMapping";

            // A negative index names no column at all.
            foreach (var (property, index) in MappedColumns(map))
            {
                // Each negative index gets its own error, including expense column keys.
                if (index < 0)
                {
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        null,
                        property,
                        index.ToString(),
                        $"{property} is column index {index}, but a column index cannot be negative. Set it to the zero-based index of the column " +
                        "(-1 means the column was not identified, for example by the inferrer)."));
                }
            }

            if (config.UseNameMapping && config.NameMapping != null)
            {
                // A null vendor index with a configured name means the header lookup failed, not
                // that vendor mapping is off.
                if (map.VendorIdentifier is null && !string.IsNullOrWhiteSpace(config.NameMapping.VendorIdentifier))
                {
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        null,
                        nameof(EdiInvoiceConfiguration.ColumnIndexMapping.VendorIdentifier),
                        config.NameMapping.VendorIdentifier,
                        $"The vendor column '{config.NameMapping.VendorIdentifier}' was not found in the header. Every invoice would use the configuration Name as its vendor, so invoices from different vendors could be merged."));
                }

                // A listed expense column the header does not have is a typo in the configuration; its
                // amounts are silently dropped.
                foreach (var expense in config.NameMapping.ExpenseColumns)
                {
                    // With isTryGet the lookup returns -1 for an absent column instead of
                    // throwing.
                    if (csv.GetFieldIndex(expense.Key, isTryGet: true) < 0)
                    {
                        issues.Add(new Issue(
                            IssueSeverity.Error,
                            null,
                            $"{nameof(EdiInvoiceConfiguration.NameMapping.ExpenseColumns)}[{expense.Key}]",
                            expense.Key,
                            $"The expense column '{expense.Key}' (for '{expense.Value}') was not found in the header. Its amounts would be ignored."));
                    }
                }
            }

            // StoreIdentifier and InvoiceDate are errors because every invoice would be affected;
            // size and pack size are only warnings.
            if (map.StoreIdentifier is null)
            {
                issues.Add(new Issue(IssueSeverity.Error, null, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.StoreIdentifier), null,
                    $"No store column: {Setting(nameof(EdiInvoiceConfiguration.ColumnIndexMapping.StoreIdentifier), m => m.StoreIdentifier)}. Every invoice would get the store NO_STORE."));
            }

            if (map.InvoiceDate is null)
            {
                issues.Add(new Issue(IssueSeverity.Error, null, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDate), null,
                    $"No invoice date column: {Setting(nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDate), m => m.InvoiceDate)}. Every invoice would get the date the file is processed."));
            }

            // A size default covers the missing column, so the warning is only raised when both
            // are absent.
            if (map.ItemSizeIdentifier is null && string.IsNullOrWhiteSpace(config.ItemSizeDefault))
            {
                issues.Add(new Issue(IssueSeverity.Warning, null, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemSizeIdentifier), null,
                    $"No size column: {Setting(nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemSizeIdentifier), m => m.ItemSizeIdentifier)}, and ItemSizeDefault is not set. Items would have no size."));
            }

            if (map.ItemPackSize is null)
            {
                issues.Add(new Issue(IssueSeverity.Warning, null, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPackSize), null,
                    $"No pack size column: {Setting(nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPackSize), m => m.ItemPackSize)}. Pack size helps customers identify the item."));
            }
        }

        /// <summary>
        /// Lists every mapping property with its column index; non-nullable indexes are cast so all
        /// entries share the int? type, and expense columns are listed by their index keys.
        /// </summary>
        private static IEnumerable<(string Property, int Index)> MappedColumns(EdiInvoiceConfiguration.ColumnIndexMapping map)
        {
            var mapped = new[]
            {
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceIdentifier), (int?)map.InvoiceIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.VendorIdentifier), map.VendorIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.StoreIdentifier), map.StoreIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.AccountIdentifier), map.AccountIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDate), map.InvoiceDate),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDueDate), map.InvoiceDueDate),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.PurchaseOrderIdentifier), map.PurchaseOrderIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceTotalAmount), map.InvoiceTotalAmount),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemQuantity), (int?)map.ItemQuantity),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPrice), (int?)map.ItemPrice),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemSizeIdentifier), map.ItemSizeIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemIdentifier), (int?)map.ItemIdentifier),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemDescription), (int?)map.ItemDescription),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPackSize), map.ItemPackSize),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.AdditionalInformation), map.AdditionalInformation),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.IsWeighted), map.IsWeighted),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemWeightedAmount), map.ItemWeightedAmount),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemUpc), map.ItemUpc),
                (nameof(EdiInvoiceConfiguration.ColumnIndexMapping.IsExpense), map.IsExpense),
            }.Concat(map.ExpenseColumns.Keys.Select(k => ($"{nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ExpenseColumns)}[{k}]", (int?)k)));

            // Unmapped (null) entries are skipped, so callers only see columns that were set.
            foreach (var (property, index) in mapped)
            {
                if (index is int value)
                {
                    yield return (property, value);
                }
            }
        }

        /// <summary>
        /// Column indexes are zero-based, so with 7 fields an index of 7 or more points past the
        /// last column.
        /// </summary>
        private static void CheckColumnRange(EdiInvoiceConfiguration.ColumnIndexMapping map, int fieldCount, List<Issue> issues)
        {
            foreach (var (property, index) in MappedColumns(map))
            {
                if (index >= fieldCount)
                {
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        null,
                        property,
                        index.ToString(),
                        $"{property} is column index {index} (zero-based) but the file has {fieldCount} columns."));
                }
            }
        }

        /// <summary>
        /// Checks one data row that has the expected field count; header fields are checked on an
        /// invoice's first line only, and later lines are compared with it.
        /// </summary>
        private static void ScanRow(
            CsvReader csv,
            EdiIntegrationConfiguration config,
            EdiInvoiceConfiguration.ColumnIndexMapping map,
            int line,
            Dictionary<(string Vendor, string Invoice), FirstLine> firstLines,
            ScanResult result,
            List<Issue> issues)
        {
            var invoice = csv.GetStringOrDefault(map.InvoiceIdentifier);
            var item = csv.GetStringOrDefault(map.ItemIdentifier);
            // Without an invoice or item identifier the importer skips the line, so no further
            // fields of it are checked.
            if (string.IsNullOrWhiteSpace(invoice))
            {
                issues.Add(MissingInvoiceIdentifier(line));
                return;
            }

            if (string.IsNullOrWhiteSpace(item))
            {
                issues.Add(MissingItemIdentifier(line));
                return;
            }

            var vendor = csv.GetStringOrDefault(map.VendorIdentifier);
            // Only reported when a vendor column is mapped; without one every line uses the
            // configuration Name.
            if (map.VendorIdentifier is not null && string.IsNullOrWhiteSpace(vendor))
            {
                issues.Add(EmptyVendor(line));
            }

            // An empty description is a warning on a flagged expense line, is accepted for an item
            // listed in ExpenseItemIdentifiers (looked up through ToUncasedDictionary), and is an
            // error otherwise.
            if (string.IsNullOrWhiteSpace(csv.GetField(map.ItemDescription)))
            {
                if (csv.GetBoolOrDefault(map.IsExpense))
                {
                    issues.Add(ExpenseWithoutDescription(line));
                }
                else if (!config.InvoiceConfiguration.ExpenseItemIdentifiers.ToUncasedDictionary().ContainsKey(item))
                {
                    issues.Add(EmptyDescription(line));
                }
            }

            // A blank vendor falls back to the configuration Name, so a line with an empty vendor
            // joins that invoice's group.
            var vendorName = string.IsNullOrWhiteSpace(vendor) ? config.Name : vendor;
            var key = (Vendor: vendorName, Invoice: invoice);

            var store = csv.GetStringOrDefault(map.StoreIdentifier);
            var date = csv.GetStringOrDefault(map.InvoiceDate);
            var account = csv.GetStringOrDefault(map.AccountIdentifier);
            var po = csv.GetStringOrDefault(map.PurchaseOrderIdentifier);
            var due = csv.GetStringOrDefault(map.InvoiceDueDate);

            // The first line of each invoice is stored and is the only one whose store and dates
            // are checked; later lines are compared with it.
            if (!firstLines.TryGetValue(key, out var first))
            {
                firstLines[key] = new FirstLine(line, store, date, account, po, due);
                // The store is required only when a store column is mapped; an unmapped column is
                // already reported by CheckMappings.
                if (map.StoreIdentifier is not null && string.IsNullOrWhiteSpace(store))
                {
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        line,
                        nameof(EdiInvoiceConfiguration.ColumnIndexMapping.StoreIdentifier),
                        store,
                        $"Invoice {invoice}: the store is empty. The importer would not be able to match the invoice to a store."));
                }

                if (map.InvoiceDate is not null)
                {
                    // The invoice date is required, while the due date may be blank.
                    CheckDate(config.InvoiceConfiguration, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDate), date, required: true, line, issues);
                }

                if (map.InvoiceDueDate is not null)
                {
                    CheckDate(config.InvoiceConfiguration, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDueDate), due, required: false, line, issues);
                }
            }
            else
            {
                // Each Diff reports a value that differs from the invoice's first line, and does
                // so only when that column is mapped.
                Diff(map.StoreIdentifier, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.StoreIdentifier), store, first.Store);
                Diff(map.InvoiceDate, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDate), date, first.InvoiceDate);
                Diff(map.AccountIdentifier, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.AccountIdentifier), account, first.Account);
                Diff(map.PurchaseOrderIdentifier, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.PurchaseOrderIdentifier), po, first.PO);
                Diff(map.InvoiceDueDate, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceDueDate), due, first.DueDate);
            }

            // Size and pack size are checked on every line, because they belong to the item rather
            // than to the invoice.
            if (map.ItemSizeIdentifier is not null && string.IsNullOrWhiteSpace(csv.GetStringOrDefault(map.ItemSizeIdentifier)))
            {
                issues.Add(new Issue(
                    IssueSeverity.Warning,
                    line,
                    nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemSizeIdentifier),
                    null,
                    "The size is empty. Size is strongly recommended; ItemSizeDefault is not applied to blank cells."));
            }

            if (map.ItemPackSize is not null && string.IsNullOrWhiteSpace(csv.GetStringOrDefault(map.ItemPackSize)))
            {
                issues.Add(new Issue(IssueSeverity.Warning, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPackSize), null, "The pack size is empty. Pack size is strongly recommended."));
            }

            // Quantity and price must be filled on every line; weight, total and expense amounts
            // may be blank but must be numbers when present.
            CheckNumber(csv, map.ItemQuantity, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemQuantity), line, required: true, issues);
            CheckNumber(csv, map.ItemPrice, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemPrice), line, required: true, issues);
            CheckNumber(csv, map.ItemWeightedAmount, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemWeightedAmount), line, required: false, issues);
            CheckNumber(csv, map.InvoiceTotalAmount, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceTotalAmount), line, required: false, issues);

            foreach (var expense in map.ExpenseColumns)
            {
                // The header name is used for the message when there is one, otherwise the column
                // index.
                var columnName = csv.HeaderRecord is { } headers && expense.Key < headers.Length ? headers[expense.Key] : expense.Key.ToString();
                CheckNumber(csv, expense.Key, $"{nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ExpenseColumns)}[{columnName}]", line, required: false, issues);
            }

            // Only IsWeighted's value is needed below; IsExpense is checked just for a readable
            // value.
            var isWeighted = CheckBool(csv, map.IsWeighted, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.IsWeighted), line, issues);
            CheckBool(csv, map.IsExpense, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.IsExpense), line, issues);

            // A weighted line takes its quantity from the weight, so an empty weight gives the
            // line no quantity.
            if (isWeighted && string.IsNullOrWhiteSpace(csv.GetStringOrDefault(map.ItemWeightedAmount)))
            {
                issues.Add(new Issue(IssueSeverity.Error, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemWeightedAmount), null, "IsWeighted is true but ItemWeightedAmount is empty. The weight is used as the quantity."));
            }

            // Captures invoice, line and first from ScanRow; comparison is ordinal and treats null
            // and empty as equal, so "12" and "012" differ while a missing and a blank value do
            // not.
            void Diff(int? column, string field, string? value, string? firstValue)
            {
                if (column is not null && !string.Equals(value ?? "", firstValue ?? "", StringComparison.Ordinal))
                {
                    issues.Add(new Issue(
                        IssueSeverity.Error,
                        line,
                        field,
                        value,
                        $"Invoice {invoice}: {field} '{value}' differs from '{firstValue}' on line {first.Line}. " +
                        $"Only the first line of an invoice is used, so line {line}'s value is ignored."));
                }
            }
        }

        /// <summary>
        /// Checks in order: blank, unparseable, contains a comma, too many decimals; every rejected
        /// value returns null, and an unmapped column is not checked at all.
        /// </summary>
        private static decimal? CheckNumber(CsvReader csv, int? index, string field, int line, bool required, List<Issue> issues)
        {
            if (index is null)
            {
                return null;
            }

            var raw = csv.GetStringOrDefault(index);
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (required)
                {
                    issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} is empty. It is required on every line."));
                }

                return null;
            }

            // TryGetField uses the reader's converter and the invariant culture set in ScanFile.
            if (!csv.TryGetField<decimal?>(index.Value, out var value) || value is null)
            {
                issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} '{raw}' is not a number. Use digits with a '.' decimal point and no thousands separators; the importer would use 0."));
                return null;
            }

            // A value that parses yet contains a comma is still rejected, and the message shows
            // the number it would become.
            if (raw.Contains(','))
            {
                issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} '{raw}' contains a comma. The importer reads a comma as a thousands separator, so this would be {Format(value.Value)}. Use '.' as the decimal point and no thousands separators."));
                return null;
            }

            // Only a warning: the value is still returned.
            if (DecimalPlaces(raw) > 8)
            {
                issues.Add(new Issue(IssueSeverity.Warning, line, field, raw, $"{field} '{raw}' has more than 8 decimal places."));
            }

            return value;
        }

        /// <summary>
        /// Returns the flag for the caller; an unmapped or blank cell is false without an issue,
        /// and an unreadable value is an error and also false.
        /// </summary>
        private static bool CheckBool(CsvReader csv, int? index, string field, int line, List<Issue> issues)
        {
            if (index is null)
            {
                return false;
            }

            var raw = csv.GetStringOrDefault(index);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // GetBoolOrNull gives null for text it cannot read as a boolean, which the importer
            // would treat as false.
            var value = csv.GetBoolOrNull(index);
            if (value is null)
            {
                issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} '{raw}' is not true, false, Y, N, Yes, No, 0 or 1; the importer would use false."));
                return false;
            }

            return value.Value;
        }

        /// <summary>
        /// Counts the digits after the decimal point in the mantissa: "1.2345e-3" gives 4, "12"
        /// gives 0 and " 1.50 " gives 2.
        /// </summary>
        private static int DecimalPlaces(string raw)
        {
            var text = raw.Trim();
            var exponent = text.IndexOfAny(new[] { 'e', 'E' });
            if (exponent >= 0)
            {
                text = text.Substring(0, exponent);
            }

            var point = text.IndexOf('.');
            // TakeWhile stops at the first non-digit, so trailing text after the digits is not
            // counted.
            return point < 0 ? 0 : text.Substring(point + 1).TakeWhile(char.IsDigit).Count();
        }

        /// <summary>
        /// Accepts an exact DateFormat match; otherwise, with DateFormat set, it is an error;
        /// without DateFormat, an unreadable date is an error and a date readable only by the
        /// culture fallback and not in a year-first form is a warning.
        /// </summary>
        private static void CheckDate(EdiInvoiceConfiguration config, string field, string? raw, bool required, int line, List<Issue> issues)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (required)
                {
                    issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} is empty. The importer would use the date the file is processed."));
                }

                return;
            }

            // The exact match uses the invariant culture, so month and day names in the format
            // must be English.
            var exact = !string.IsNullOrWhiteSpace(config.DateFormat) &&
                DateTime.TryParseExact(raw, config.DateFormat!, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
            if (exact)
            {
                return;
            }

            // Parses under the current culture, which Validate has set to en-US; for a numeric
            // date with slashes the month is read first.
            var ok = DateTime.TryParse(raw, out var asUs);
            if (!string.IsNullOrWhiteSpace(config.DateFormat))
            {
                // With DateFormat set, any mismatch is an error, and the message shows what the
                // fallback would read, if anything.
                issues.Add(new Issue(
                    IssueSeverity.Error,
                    line,
                    field,
                    raw,
                    $"{field} '{raw}' does not match the DateFormat '{config.DateFormat}'. " +
                    (ok
                        ? $"The importer's fallback would read it as {asUs:yyyy-MM-dd}, which depends on the server's culture."
                        : "The importer would use the date the file is processed.")));
            }
            else if (!ok)
            {
                issues.Add(new Issue(IssueSeverity.Error, line, field, raw, $"{field} '{raw}' is not a valid date. The importer would use the date the file is processed."));
            }
            else if (!DateTime.TryParseExact(raw, IsoDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                issues.Add(new Issue(
                    IssueSeverity.Warning,
                    line,
                    field,
                    raw,
                    $"{field} '{raw}' is read as {asUs:yyyy-MM-dd} only by the culture-dependent fallback (US rules). Set DateFormat to make it exact."));
            }
        }

        /// <summary>
        /// These factories are shared by the scan and by CapturingLogger, so the same problem
        /// reported by both builds the same Issue and Validate's Distinct can merge them.
        /// </summary>
        private static Issue MissingInvoiceIdentifier(int? line) => new(
            IssueSeverity.Error, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.InvoiceIdentifier), null,
            "The line has no invoice identifier. The importer skips the line.");

        private static Issue MissingItemIdentifier(int? line) => new(
            IssueSeverity.Error, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemIdentifier), null,
            "The line has no item identifier. The importer skips the line.");

        private static Issue EmptyVendor(int? line) => new(
            IssueSeverity.Error, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.VendorIdentifier), null,
            "The vendor column is mapped but empty on this line. The importer would use the configuration Name.");

        private static Issue EmptyDescription(int? line) => new(
            IssueSeverity.Error, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemDescription), null,
            "The item description is empty.");

        private static Issue ExpenseWithoutDescription(int? line) => new(
            IssueSeverity.Warning, line, nameof(EdiInvoiceConfiguration.ColumnIndexMapping.ItemDescription), null,
            "Line is an expense with no description; it is imported as MISC.");

        /// <summary>
        /// Returns the physical line where the current record starts: the parser's RawRow minus the
        /// line breaks inside the raw record, not counting its own ending terminator.
        /// </summary>
        private static int StartLine(CsvReader csv)
        {
            var raw = csv.Parser.RawRecord ?? "";
            var length = raw.Length;
            // The record's own terminator is excluded, so a single-line record counts no breaks
            // inside.
            if (raw.EndsWith("\r\n", StringComparison.Ordinal))
            {
                length -= 2;
            }
            else if (raw.EndsWith('\n') || raw.EndsWith('\r'))
            {
                length -= 1;
            }

            var linesInside = 0;
            for (var i = 0; i < length; i++)
            {
                // A CR followed by LF is one line break, so the index skips the CR and the LF is
                // counted.
                if (raw[i] == '\r' && i + 1 < length && raw[i + 1] == '\n')
                {
                    i++;
                }

                if (raw[i] == '\n' || raw[i] == '\r')
                {
                    linesInside++;
                }
            }

            return Math.Max(1, csv.Parser.RawRow - linesInside);
        }

        /// <summary>
        /// Long raw rows are cut to 200 characters followed by "...".
        /// </summary>
        private static string? Truncate(string? text)
            => text is not null && text.Length > 200 ? text.Substring(0, 200) + "..." : text;

        /// <summary>
        /// Turns a CsvHelper exception into an issue at the physical start line of the failing
        /// record, falling back to the parser's raw row, or no line when the exception has no
        /// parser context.
        /// </summary>
        private static Issue CsvError(CsvHelperException ex, ScanResult scan)
        {
            var parser = ex.Context?.Parser;
            var line = parser is not null
                ? scan.RecordStarts.TryGetValue(parser.Row, out var mapped) ? mapped : parser.RawRow
                : (int?)null;
            // Only the first line of the exception message is kept, leaving out the parser detail
            // CsvHelper appends below it.
            var message = ex.Message.Split('\n')[0].Trim();
            return new Issue(
                IssueSeverity.Error,
                line is > 0 ? line : null,
                null,
                Truncate(parser?.RawRecord),
                (ex is CsvHelper.MissingFieldException ? "A field is missing" : ex is BadDataException ? "Bad data in the row" : "The file could not be read") + ": " + message);
        }

        /// <summary>
        /// The values from an invoice's first row, kept so Diff can compare each later row with
        /// them.
        /// </summary>
        private record FirstLine(int Line, string? Store, string? InvoiceDate, string? Account, string? PO, string? DueDate);

        /// <summary>
        /// Captures the warnings and errors the importer's parser logs while reading the file, reported at
        /// the physical line of the record they name.
        /// </summary>
        private sealed class CapturingLogger : ILogger
        {
            /// <summary>
            /// Maps the parser's record numbers to physical lines, normally
            /// ScanResult.PhysicalLine.
            /// </summary>
            private readonly Func<int, int> physicalLine;

            public CapturingLogger(Func<int, int> physicalLine)
            {
                this.physicalLine = physicalLine;
                Issues = new List<Issue>();
            }

            public List<Issue> Issues { get; }

            /// <summary>
            /// Scopes are not tracked, so no disposable is returned.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Every level is enabled so the parser always calls Log; the level filter is applied
            /// inside Log.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Information and debug messages carry no problem, so only warnings and worse
                // become issues.
                if (logLevel < LogLevel.Warning)
                {
                    return;
                }

                int? number = null;
                // Structured log state is a list of key-value pairs; the one named exactly
                // lineNumber gives the record number.
                if (state is IEnumerable<KeyValuePair<string, object?>> scope)
                {
                    foreach (var entry in scope)
                    {
                        if (entry.Key == "lineNumber" && entry.Value is int value)
                        {
                            number = value;
                        }
                    }
                }

                var line = number.HasValue ? physicalLine(number.Value) : (int?)null;
                var message = formatter(state, exception);
                // Known messages are matched by text and turned into the same Issues the scan
                // builds, so Distinct can merge duplicates; the first matching phrase wins, and
                // unmatched messages become plain errors.
                if (message.Contains("missing invoice identifier"))
                {
                    Issues.Add(MissingInvoiceIdentifier(line));
                }
                else if (message.Contains("missing item identifier"))
                {
                    Issues.Add(MissingItemIdentifier(line));
                }
                else if (message.Contains("has no item description"))
                {
                    Issues.Add(EmptyDescription(line));
                }
                else if (message.Contains("is an expense with no description"))
                {
                    Issues.Add(ExpenseWithoutDescription(line));
                }
                else if (message.Contains("no vendor identifier"))
                {
                    Issues.Add(EmptyVendor(line));
                }
                else if (message.Contains("TimeZone"))
                {
                    // A time zone message is tagged with TimeZoneId, the value passed to Validate
                    // rather than a file column.
                    Issues.Add(new Issue(IssueSeverity.Error, line, "TimeZoneId", null, message));
                }
                else
                {
                    Issues.Add(new Issue(IssueSeverity.Error, line, null, null, message));
                }
            }
        }
    }
}
