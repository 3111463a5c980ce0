/*
 * Turns the text of a delimited supplier invoice file into ParsedInvoiceLine records, one per
 * usable row, produced lazily as the caller enumerates. Parse checks the configuration up front,
 * then ParseLines reads rows with CsvHelper, resolves column positions through
 * ProcessColumnIndexMapping, and remembers header fields per vendor and invoice pair so later rows
 * of the same invoice reuse them. Each row is classified as an ordinary item or as a row-level
 * expense before quantity, price and per-column expenses are read. The date helpers parse with the
 * configured format or a general fallback and then place the value in the requested time zone.
 */
using System.Collections.Generic;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using Integration.Services;
using Microsoft.Extensions.Logging;


namespace Integration.Services;

/// <summary>
/// The importer's reader of a supplier's delimited invoice file: one ParsedInvoiceLine per line.
/// </summary>
public static class InvoiceFileParser
{
    /// <summary>
    /// Returns only the first expense of each expense column.
    /// Expenses with no column index are always included.
    /// </summary>
    /// <remarks>
    /// The first expense seen for each column index is kept across every call that shares the same
    /// seenColumns set. HashSet.Add returns false for a column already present. ToList runs the filter
    /// once, so the set is updated now and not again on each later enumeration.
    /// </remarks>
    public static IReadOnlyList<ParsedExpense> FirstOfEachExpense(
        IReadOnlyList<ParsedExpense> columnExpenses,
        HashSet<int> seenColumns)
        => columnExpenses.Where(e => e.Column is not { } column || seenColumns.Add(column)).ToList();

    /// <summary>
    /// Parse is not an iterator itself, so the two configuration checks throw as soon as it is
    /// called. Everything in ParseLines, including errors from reading the file or resolving
    /// columns, only runs when the returned sequence is enumerated.
    /// </summary>
    public static IEnumerable<ParsedInvoiceLine> Parse(ILogger logger, EdiIntegrationService.EdiIntegrationConfiguration ediConfiguration, string timeZoneId, string content)
    {
        if (ediConfiguration == null)
        {
            throw new Exception($"EdiConfiguration is required. Ensure you have configured the EdiSupplierKey and ran initialSetup at least once to save the default configurations");
        }

        if (ediConfiguration.InvoiceConfiguration == null)
        {
            throw new Exception($"Invoice configuration is required. Ensure this supplier supports Invoices and you have configured the Invoice section in the EdiConfiguration");
        }

        // The invoice section is passed separately so ParseLines works from the instance just
        // checked for null.
        return ParseLines(logger, ediConfiguration, ediConfiguration.InvoiceConfiguration, timeZoneId, content);
    }

    /// <summary>
    /// Parses the lines of a delimited invoice file.
    /// </summary>
    private static IEnumerable<ParsedInvoiceLine> ParseLines(
        ILogger logger,
        EdiIntegrationService.EdiIntegrationConfiguration ediConfiguration,
        EdiInvoiceConfiguration ediInvoiceConfiguration,
        string timeZoneId,
        string content)
    {
        // The first row seen for each (vendor, invoice) key fixes the store, dates, account and
        // purchase order for that invoice. For example, if two rows share a key but carry
        // different invoice dates, both lines get the date from the first row.
        Dictionary<(string VendorIdentifier, string InvoiceIdentifier), InvoiceHeader> invoiceHeaders = [];
        using StringReader stringReader = new(content);
        // Invariant culture governs CsvHelper's own conversions. Whether there is a header and
        // which delimiter is used both come from the supplier's invoice settings.
        CsvConfiguration csvConfiguration = new(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = ediInvoiceConfiguration.HasHeader,
            Delimiter = ediInvoiceConfiguration.ColumnDelimiter
        };
        using CsvReader csv = new(stringReader, csvConfiguration);

        // lineNumber counts every row read, including the header and rows that are skipped.
        // Warnings therefore point at file rows: with a header, the first data row is 2, and
        // without one it is 1.
        int lineNumber = 0;
        if (ediInvoiceConfiguration.HasHeader)
        {
            ++lineNumber;
            // This Read must come before ProcessColumnIndexMapping, because in name-mapping mode
            // ReadHeader takes its header from the row just read here.
            csv.Read(); // skip header row if configured
        }

        EdiInvoiceConfiguration.ColumnIndexMapping indexMapping = ProcessColumnIndexMapping(csv,
            ediInvoiceConfiguration);

        // Both lookup maps are built once per file and consulted for every row in the expense
        // classification below.
        UncasedDictionary<string> exactKeywordOverrides =
            ediInvoiceConfiguration.ExpenseExactKeywords.ToUncasedDictionary();

        UncasedDictionary<string> itemIdentifierOverrides =
            ediInvoiceConfiguration.ExpenseItemIdentifiers.ToUncasedDictionary();

        while (csv.Read())
        {
            ++lineNumber;
            // The invoice identifier is read before anything else, because a row without one
            // cannot be assigned to an invoice header.
            string invoiceIdentifier = csv.GetField(indexMapping.InvoiceIdentifier);
            if (string.IsNullOrWhiteSpace(invoiceIdentifier))
            {
                logger.LogWarning("Skipping Line: {lineNumber} with missing invoice identifier", lineNumber);
                // Lines with missing invoice identifier cannot be grouped
                // Skipping these lines entirely to avoid data integrity issues
                continue;
            }

            string itemIdentifier = csv.GetField(indexMapping.ItemIdentifier);
            if (string.IsNullOrWhiteSpace(itemIdentifier))
            {
                logger.LogWarning("Skipping Line: {lineNumber} with missing item identifier", lineNumber);
                // Lines with missing item identifier cannot be matched to items in the database
                // Skipping these lines entirely to avoid data integrity issues
                continue;
            }

            // The vendor is resolved per row, so one file can carry several vendors. When the
            // column is unmapped or blank, the configuration's Name is used instead.
            string vendorIdentifier = GetVendorIdentifier(logger, csv, indexMapping.VendorIdentifier,
                ediConfiguration.Name, lineNumber);

            (string VendorIdentifier, string InvoiceIdentifier) invoiceKey = (
                VendorIdentifier: vendorIdentifier,
                InvoiceIdentifier: invoiceIdentifier);

            if (!invoiceHeaders.TryGetValue(invoiceKey, out InvoiceHeader? invoiceHeader))
            {
                // Store falls back to "NO_STORE" when unmapped or null. Invoice date falls back to
                // today's date through GetDateTimeOffSetOrDefault. The due date stays null when
                // its column is unmapped or blank.
                invoiceHeader = new InvoiceHeader(
                    StoreIdentifier: indexMapping.StoreIdentifier.HasValue
                        ? csv.GetField(indexMapping.StoreIdentifier.Value) ?? "NO_STORE"
                        : "NO_STORE",
                    InvoiceDate: GetDateTimeOffSetOrDefault(logger, csv, indexMapping.InvoiceDate,
                        ediInvoiceConfiguration, timeZoneId),
                    AccountIdentifier: indexMapping.AccountIdentifier.HasValue
                        ? csv.GetField(indexMapping.AccountIdentifier.Value)
                        : null,
                    InvoiceDueDate: GetDateTimeOffSet(logger, csv,
                        indexMapping.InvoiceDueDate, ediInvoiceConfiguration, timeZoneId),
                    PurchaseOrderNumber: indexMapping.PurchaseOrderIdentifier.HasValue
                        ? csv.GetField(indexMapping.PurchaseOrderIdentifier.Value)
                        : null
                );
                invoiceHeaders.Add(invoiceKey, invoiceHeader);
            }

            (string StoreIdentifier, DateTimeOffset InvoiceDate, string? AccountIdentifier, DateTimeOffset? InvoiceDueDate,
                string? PurchaseOrderNumber) = invoiceHeader;

            string itemDescription = csv.GetField(indexMapping.ItemDescription) ?? "";
            bool hasItemDescription = !string.IsNullOrWhiteSpace(itemDescription);

            // Classification order matters: the expense flag wins, then an exact description
            // keyword, then an item identifier override, and only then the contains-keyword scan.
            // The kind is set even when the resulting expense amount is zero and no expense is
            // added.
            bool isExpense = csv.GetBoolOrDefault(indexMapping.IsExpense);
            ParsedExpenseKind expenseKind = ParsedExpenseKind.None;
            List<ParsedExpense> lineExpenses = [];

            if (isExpense)
            {
                // A flagged row keeps its own description as the expense description. A blank
                // description becomes MISC inside GetLineExpense, which is what the warning below
                // reports.
                expenseKind = ParsedExpenseKind.Flag;
                if (!hasItemDescription)
                {
                    logger.LogWarning(
                        "Line {lineNumber} is an expense with no description; it is imported as MISC",
                        lineNumber);
                }

                AddLineExpense(lineExpenses, csv, itemDescription, indexMapping.ItemQuantity,
                    indexMapping.ItemPrice);
            }
            else if (hasItemDescription && exactKeywordOverrides.TryGetValue(itemDescription, out string? overrideValue))
            {
                expenseKind = ParsedExpenseKind.ExactKeyword;
                AddLineExpense(lineExpenses, csv, overrideValue, indexMapping.ItemQuantity, indexMapping.ItemPrice);
            }
            else if (itemIdentifierOverrides.TryGetValue(itemIdentifier, out overrideValue))
            {
                expenseKind = ParsedExpenseKind.ItemIdentifier;
                AddLineExpense(lineExpenses, csv, overrideValue, indexMapping.ItemQuantity, indexMapping.ItemPrice);
            }
            else
            {
                // Every contains-keyword that occurs in the description adds its own expense. For
                // example, a description matching two configured keys yields two expenses, each
                // computed as quantity × price.
                foreach (KeyValuePair<string,string> expense in ediInvoiceConfiguration.ExpenseContainsKeywords)
                {
                    if (hasItemDescription && itemDescription.Contains(expense.Key,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        AddLineExpense(lineExpenses, csv, expense.Value, indexMapping.ItemQuantity,
                            indexMapping.ItemPrice);
                        expenseKind = ParsedExpenseKind.ContainsKeyword;
                    }
                }
            }

            // Expense rows are not warned about here. A flagged row with a blank description has
            // already been warned about above.
            if (expenseKind == ParsedExpenseKind.None && !hasItemDescription)
            {
                logger.LogWarning("Line {lineNumber} has no item description.", lineNumber);
            }

            string? itemSize = null;
            List<ParsedExpense> columnExpenses = [];
            // Item size and per-column expenses are only read for ordinary item rows. A mapped
            // size column is used even when its field is blank; ItemSizeDefault applies only when
            // no size column is mapped.
            if (expenseKind == ParsedExpenseKind.None)
            {
                itemSize = indexMapping.ItemSizeIdentifier.HasValue
                    ? csv.GetField(indexMapping.ItemSizeIdentifier.Value)
                    : (string.IsNullOrWhiteSpace(ediInvoiceConfiguration.ItemSizeDefault)
                        ? null
                        : ediInvoiceConfiguration.ItemSizeDefault);

                // Only positive parsed amounts are kept. Each kept amount carries its column index
                // so that FirstOfEachExpense can later keep one expense per column.
                foreach (KeyValuePair<int, string> expenseColumn in indexMapping.ExpenseColumns)
                {
                    decimal? columnExpense = csv.GetDecimalOrNull(expenseColumn.Key);
                    if (columnExpense.HasValue && columnExpense.Value > 0)
                    {
                        columnExpenses.Add(new ParsedExpense(columnExpense.Value, expenseColumn.Value, expenseColumn.Key));
                    }
                }
            }

            bool isWeighted = false;
            decimal? itemWeightedAmount = null;
            decimal itemQuantity = 0;
            decimal itemPrice = 0;
            // For expense rows, quantity and price stay 0 and the line is not weighted, so the
            // amount lives only in LineExpenses.
            if (expenseKind == ParsedExpenseKind.None)
            {
                isWeighted = csv.GetBoolOrDefault(indexMapping.IsWeighted);
                itemWeightedAmount = csv.GetDecimalOrNull(indexMapping.ItemWeightedAmount);
                // The weighted amount replaces the quantity only when the row is flagged as
                // weighted and the amount parses. For example, IsWeighted true with a weight of
                // 2.5 gives quantity 2.5 whatever the quantity column says.
                itemQuantity = isWeighted && itemWeightedAmount.HasValue
                    ? itemWeightedAmount.Value
                    : csv.GetDecimalOrDefault(indexMapping.ItemQuantity);
                itemPrice = csv.GetDecimalOrDefault(indexMapping.ItemPrice);

                // Convert total cost to per-unit price when requested
                if (ediInvoiceConfiguration.DividePriceByQuantity && itemPrice > 0 && itemQuantity > 0)
                {
                    // This runs only when both values are positive. For example, price 12 with
                    // quantity 4 becomes a unit price of 3, while a zero quantity leaves the price
                    // unchanged.
                    itemPrice /= itemQuantity;
                }
            }

            // Raw keeps the mapped fields as text, before any override or conversion. The two
            // identifiers reuse the values already validated above rather than reading the fields
            // again.
            RawInvoiceLine raw = new(
                InvoiceIdentifier: invoiceIdentifier,
                VendorIdentifier: csv.GetStringOrDefault(indexMapping.VendorIdentifier),
                StoreIdentifier: csv.GetStringOrDefault(indexMapping.StoreIdentifier),
                AccountIdentifier: csv.GetStringOrDefault(indexMapping.AccountIdentifier),
                InvoiceDate: csv.GetStringOrDefault(indexMapping.InvoiceDate),
                InvoiceDueDate: csv.GetStringOrDefault(indexMapping.InvoiceDueDate),
                PurchaseOrderIdentifier: csv.GetStringOrDefault(indexMapping.PurchaseOrderIdentifier),
                ItemIdentifier: itemIdentifier,
                ItemDescription: csv.GetStringOrDefault(indexMapping.ItemDescription),
                ItemQuantity: csv.GetStringOrDefault(indexMapping.ItemQuantity),
                ItemPrice: csv.GetStringOrDefault(indexMapping.ItemPrice),
                ItemSizeIdentifier: csv.GetStringOrDefault(indexMapping.ItemSizeIdentifier),
                ItemPackSize: csv.GetStringOrDefault(indexMapping.ItemPackSize),
                ItemUpc: csv.GetStringOrDefault(indexMapping.ItemUpc),
                AdditionalInformation: csv.GetStringOrDefault(indexMapping.AdditionalInformation),
                IsWeighted: csv.GetStringOrDefault(indexMapping.IsWeighted),
                ItemWeightedAmount: csv.GetStringOrDefault(indexMapping.ItemWeightedAmount),
                IsExpense: csv.GetStringOrDefault(indexMapping.IsExpense)
                // TotalCost NOT added to raw data
            );

            // Header fields come from the invoice's first row, but InvoiceTotalAmount is read from
            // the current row. ItemDescription is the row's own text, not any override value.
            yield return new ParsedInvoiceLine(
                LineNumber: lineNumber,
                Raw: raw,
                VendorIdentifier: vendorIdentifier,
                InvoiceIdentifier: invoiceIdentifier,
                StoreIdentifier: StoreIdentifier,
                AccountIdentifier: AccountIdentifier,
                InvoiceDate: InvoiceDate,
                InvoiceDueDate: InvoiceDueDate,
                PurchaseOrderNumber: PurchaseOrderNumber,
                InvoiceTotalAmount: csv.GetDecimalOrNull(indexMapping.InvoiceTotalAmount),
                ItemIdentifier: itemIdentifier,
                ItemDescription: itemDescription,
                ItemSizeIdentifier: itemSize,
                Quantity: itemQuantity,
                Price: itemPrice,
                PackSize: csv.GetStringOrDefault(indexMapping.ItemPackSize),
                Upc: csv.GetStringOrDefault(indexMapping.ItemUpc),
                AdditionalInformation: csv.GetStringOrDefault(indexMapping.AdditionalInformation),
                IsWeighted: isWeighted,
                WeightedAmount: itemWeightedAmount,
                ExpenseKind: expenseKind,
                LineExpenses: lineExpenses,
                ColumnExpenses: columnExpenses);
        }
    }

    /// <summary>
    /// Adds one row-level expense (the Is Expense flag, or a configured exact-keyword /
    /// item-identifier / contains-keyword match) to the line's expense list. The expense
    /// quantity falls back to 1 when the Quantity column is unmapped, and the expense is skipped
    /// altogether when the resulting amount is zero.
    /// </summary>
    private static void AddLineExpense(List<ParsedExpense> expenses, CsvReader csv, string expenseDescription, int quantityIndex, int priceIndex)
    {
        // A null result, meaning a zero amount, adds nothing, so a line can be classified as an
        // expense and still have an empty LineExpenses list.
        if (GetLineExpense(csv, expenseDescription, quantityIndex, priceIndex) is { } expense)
        {
            expenses.Add(expense);
        }
    }

    /// <summary>
    /// The line-expense calculation: amount = quantity × unit price, with the quantity falling
    /// back to 1 when unmapped and a null result for a zero amount.
    /// </summary>
    public static ParsedExpense? GetLineExpense(CsvReader csv, string expenseDescription, int quantityIndex, int priceIndex)
    {
        // A quantity that reads as null becomes 1. For example, a blank quantity with price 7.5
        // gives an amount of 7.5.
        decimal expenseQuantity = csv.GetDecimalOrNull(quantityIndex) ?? 1;
        decimal expenseCost = csv.GetDecimalOrDefault(priceIndex);

        decimal expenseAmount = expenseQuantity * expenseCost;
        // Only an exact zero is dropped. A negative amount, such as 2 × -3 = -6, is returned as an
        // expense.
        if (expenseAmount == 0)
        {
            return null;
        }

        // The MISC substitution happens after the zero check, so a blank-description row with a
        // zero amount produces no expense at all.
        if (string.IsNullOrWhiteSpace(expenseDescription))
        {
            expenseDescription = "MISC";
        }

        // No column index is given, so FirstOfEachExpense always keeps expenses created here.
        return new ParsedExpense(expenseAmount, expenseDescription);
    }

    /// <summary>
    /// Resolves column positions either from header names or from fixed indexes. In name mode the
    /// caller must already have read the header row with csv.Read().
    /// </summary>
    public static EdiInvoiceConfiguration.ColumnIndexMapping ProcessColumnIndexMapping(CsvReader csv, EdiInvoiceConfiguration ediInvoiceConfiguration)
    {
        // Name mapping looks up names in the header row, so it is rejected outright when the
        // configuration says the file has no header.
        if (ediInvoiceConfiguration.UseNameMapping)
        {
            if (!ediInvoiceConfiguration.HasHeader)
            {
                throw new Exception("UseNameMapping requires a header record. Ensure HasHeader is true.");
            }

            if (ediInvoiceConfiguration.NameMapping == null)
            {
                throw new Exception("NameMapping is required when UseNameMapping is true.");
            }

            // ReadHeader treats the current record as the header. It relies on the Read that
            // ParseLines performs before calling this method.
            csv.ReadHeader();
            string?[]? headerRow = csv.Context.Reader?.HeaderRecord;
            if (headerRow == null || headerRow.Length == 0)
            {
                throw new Exception("Header row is required when UseNameMapping is true. Could not parse header row.");
            }

            EdiInvoiceConfiguration.ColumnNameMapping nameMapping = ediInvoiceConfiguration.NameMapping;
            // Optional columns resolve to null when their name is blank or not found in the
            // header. The true argument makes CsvHelper return -1 on a miss instead of throwing.
            int? GetFieldIndex(string? columnName)
            {
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    return null;
                }

                int index = csv.GetFieldIndex(columnName, 0, true);
                return index < 0 ? null : index;
            }

            // Five columns are required: invoice identifier, item quantity, item price, item
            // identifier and item description. If any of them is absent from the header, an
            // exception stops the whole file.
            int GetFieldIndexRequired(string columnName)
            {
                int index = csv.GetFieldIndex(columnName, 0, true);
                if (index < 0)
                {
                    throw new Exception($"Column '{columnName}' was not found in the CSV header.");
                }
                return index;
            }

            EdiInvoiceConfiguration.ColumnIndexMapping indexMapping = new()
            {
                InvoiceIdentifier = GetFieldIndexRequired(nameMapping.InvoiceIdentifier),
                VendorIdentifier = GetFieldIndex(nameMapping.VendorIdentifier),
                StoreIdentifier = GetFieldIndex(nameMapping.StoreIdentifier),
                AccountIdentifier = GetFieldIndex(nameMapping.AccountIdentifier),
                InvoiceDate = GetFieldIndex(nameMapping.InvoiceDate),
                InvoiceDueDate = GetFieldIndex(nameMapping.InvoiceDueDate),
                PurchaseOrderIdentifier = GetFieldIndex(nameMapping.PurchaseOrderIdentifier),
                InvoiceTotalAmount = GetFieldIndex(nameMapping.InvoiceTotalAmount),
                ItemQuantity = GetFieldIndexRequired(nameMapping.ItemQuantity),
                ItemPrice = GetFieldIndexRequired(nameMapping.ItemPrice),
                ItemSizeIdentifier = GetFieldIndex(nameMapping.ItemSizeIdentifier),
                ItemIdentifier = GetFieldIndexRequired(nameMapping.ItemIdentifier),
                ItemDescription = GetFieldIndexRequired(nameMapping.ItemDescription),
                ItemPackSize = GetFieldIndex(nameMapping.ItemPackSize),
                AdditionalInformation = GetFieldIndex(nameMapping.AdditionalInformation),
                IsWeighted = GetFieldIndex(nameMapping.IsWeighted),
                ItemWeightedAmount = GetFieldIndex(nameMapping.ItemWeightedAmount),
                ItemUpc = GetFieldIndex(nameMapping.ItemUpc),
                IsExpense = GetFieldIndex(nameMapping.IsExpense),
                ExpenseColumns = new Dictionary<int, string>()
            };

            // Expense columns are keyed by their resolved index. Names not found in the header are
            // ignored silently, and two names resolving to the same index leave the later label in
            // place.
            foreach (KeyValuePair<string, string> expenseColumn in nameMapping.ExpenseColumns)
            {
                int expenseColumnIndex = csv.GetFieldIndex(expenseColumn.Key, 0, true);
                if (expenseColumnIndex >= 0)
                {
                    indexMapping.ExpenseColumns[expenseColumnIndex] = expenseColumn.Value;
                }
            }

            return indexMapping;
        }
        
        // In index mode the configured mapping is returned as it stands, with no check against the
        // file's actual columns.
        if (ediInvoiceConfiguration.IndexMapping == null)
        {
            throw new Exception("IndexMapping is required when UseNameMapping is false.");
        }

        return ediInvoiceConfiguration.IndexMapping;
    }

    /// <summary>
    /// Returns the vendor/company identifier for an invoice line read from the given column index.
    /// Falls back to the supplier's configured company name when the column is absent or empty,
    /// letting multi-company files map each row to its own company.
    /// </summary>
    public static string GetVendorIdentifier(
        ILogger logger,
        CsvReader csv,
        int? index,
        string fallbackVendorIdentifier,
        int lineNumber)
    {
        // An unmapped column falls back without a warning. A mapped but blank field falls back and
        // logs a warning naming the row.
        if (index == null)
        {
            return fallbackVendorIdentifier;
        }

        string? vendorIdentifier = csv.GetStringOrDefault(index);
        if (!string.IsNullOrWhiteSpace(vendorIdentifier))
        {
            return vendorIdentifier;
        }

        logger.LogWarning(
            "Line: {lineNumber} has no vendor identifier in the mapped column, using {fallbackVendorIdentifier}",
            lineNumber, fallbackVendorIdentifier);
        return fallbackVendorIdentifier;
    }

    /// <summary>
    /// Determines whether a date/time string includes a notable time component.
    /// </summary>
    public static bool HasTimePart(
        string? dateString,
        string? dateFormat,
        bool parsedWithFormat = true,
        DateTime? parsed = null)
    {
        // If we don't know the format, parse with the fallback rule 
        if (string.IsNullOrWhiteSpace(dateFormat) || !parsedWithFormat)
        {
            // When the format is missing or the value didn't match it, determine how the
            // fallback parse turned out: a non-zero DateTime time-of-day (inferred in
            // GetDateTimeOffSetOrDefault) means a time was present, otherwise the value is time-less.
            if (dateString != null)
            {
                // On the fallback path, a parsed value with a non-zero time of day proves that a
                // time was present. A midnight value is ambiguous, so the string itself is tested
                // below.
                if (parsed is { } dateTime && dateTime.TimeOfDay.Ticks > 0)
                {
                    return true;
                }

                // A string that DateOnly can parse is treated as date only. Anything it cannot
                // parse counts as having a time.
                return !DateOnly.TryParse(dateString, out _);
            }
            // A null string with no usable format is treated as having a time.
            return true;
        }

        // If the format is a single character, it is a shorthand for a specific format. Date only
        if (dateFormat.Length == 1)
        {
            // Of the single-letter standard formats, only d, D, m, M, y and Y count as date only.
            // Any other letter, such as g or o, counts as including a time.
            return !"dDmMyY".Contains(dateFormat[0]);
        }

        // Text inside single or double quotes is literal in a custom format, so its letters are
        // skipped while inQuote is true.
        bool inQuote = false;
        foreach (char character in dateFormat)
        {
            if (character is '"' or '\'')
            {
                inQuote = !inQuote;
                continue;
            }

            // Any unquoted H, h, m, s, f, t, z or K marks a time part. The space in the set is
            // excluded explicitly. For example, "yyyy-MM-dd" returns false, while "dd/MM/yyyy
            // HH:mm" returns true at the first H.
            if (!inQuote && "Hhmsft zK".Contains(character) && character != ' ')
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Tries to get a nullable DateTimeOffset from a CSV field.
    /// </summary>
    public static DateTimeOffset? GetDateTimeOffSet(
        ILogger logger,
        CsvReader csv,
        int? index,
        EdiInvoiceConfiguration ediInvoiceConfiguration,
        string timeZoneId)
    {
        // An unmapped or blank column gives null, so a due date never defaults to today the way
        // the invoice date does.
        if (index == null || string.IsNullOrWhiteSpace(csv.GetField(index.Value)))
        {
            return null;
        }

        return GetDateTimeOffSetOrDefault(logger, csv, index, ediInvoiceConfiguration, timeZoneId);
    }

    /// <summary>
    /// Gets a DateTimeOffset from a CSV field, or returns today's date as a default.
    /// </summary>
    public static DateTimeOffset GetDateTimeOffSetOrDefault(
        ILogger logger,
        CsvReader csv,
        int? index,
        EdiInvoiceConfiguration ediInvoiceConfiguration,
        string timeZoneId)
    {
        // Take the date only by default. Time (if it exists) will be figured out by TimeZone switch if existing
        // Unspecified kind, so a time zone switch reads the default as a wall-clock date in that zone
        DateTime dateTime = DateTime.SpecifyKind(DateTime.Now.Date, DateTimeKind.Unspecified);
        // When no column is mapped, today's date is returned as it is and no time zone is applied.
        if (index is { } columnIndex)
        {
            // The configured exact format is tried first. If it is missing or does not match,
            // DateTime.TryParse with the current culture is tried next. If both fail, today's date
            // stays in place and parsedWithFormat stays false.
            string dateString = csv.GetField(columnIndex);
            bool parsedWithFormat = false;
            if (!string.IsNullOrWhiteSpace(ediInvoiceConfiguration.DateFormat) &&
                DateTime.TryParseExact(
                    dateString,
                    ediInvoiceConfiguration.DateFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime exactDate))
            {
                // parsedWithFormat tells HasTimePart whether it can decide from the format string
                // or must inspect the parsed value instead.
                parsedWithFormat = true;
                // Check if we want UTC or local time
                if (ediInvoiceConfiguration.IsUtc)
                {
                    // IsUtc only relabels the parsed value as UTC; the clock value itself is not
                    // shifted.
                    dateTime = DateTime.SpecifyKind(exactDate, DateTimeKind.Utc);
                }
                else
                {
                    dateTime = exactDate;
                }
            }
            else
            {
                if (DateTime.TryParse(dateString, out DateTime parsedDate))
                {
                    // Check if we want UTC or local time
                    if (ediInvoiceConfiguration.IsUtc)
                    {
                        dateTime = DateTime.SpecifyKind(parsedDate, DateTimeKind.Utc);
                    }
                    else
                    {
                        dateTime = parsedDate;
                    }
                }
            }

            // The time zone step runs only for a mapped column and a non-blank zone id.
            if (!string.IsNullOrWhiteSpace(timeZoneId))
            {
                try
                {
                    TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                    // Values with unspecified kind, or with no time part, are taken as wall-clock
                    // dates in the target zone and given that zone's offset. For example, a
                    // date-only value in a zone at -05:00 becomes midnight at -05:00 rather than
                    // shifting to the previous day.
                    if (dateTime.Kind == DateTimeKind.Unspecified || !HasTimePart(
                            dateString,
                            ediInvoiceConfiguration.DateFormat,
                            parsedWithFormat,
                            dateTime))
                    {
                        // No time, keep off hours with the invoice in case of request issues
                        DateTime local = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
                        return new DateTimeOffset(local, timeZoneInfo.GetUtcOffset(local));
                    }

                    // A value with a real time and a UTC or local kind is treated as an instant
                    // and converted into the zone, so its clock time can change.
                    return TimeZoneInfo.ConvertTime(new DateTimeOffset(dateTime), timeZoneInfo);
                }
                catch (TimeZoneNotFoundException)
                {
                    // An unknown zone id is only logged. The method then falls through and returns
                    // the unconverted value, which the implicit DateTime to DateTimeOffset
                    // conversion gives offset zero for UTC kind and the machine's local offset
                    // otherwise.
                    logger.LogWarning("TimeZone not found for {timeZoneId}", timeZoneId);
                }
                catch (Exception e)
                {
                    // Any other failure in the zone step is logged with its exception, and the
                    // unconverted value is returned in the same way.
                    logger.LogError(e, "TimeZone could not be processed with {timeZoneId}", timeZoneId);
                }
            }
        }

        return dateTime;
    }
    
    /// <summary>
    /// Header fields shared by all lines of one invoice, keyed by VendorIdentifier + InvoiceIdentifier.
    /// </summary>
    private record InvoiceHeader(
        string StoreIdentifier,
        DateTimeOffset InvoiceDate,
        string? AccountIdentifier,
        DateTimeOffset? InvoiceDueDate,
        string? PurchaseOrderNumber
    );
}
