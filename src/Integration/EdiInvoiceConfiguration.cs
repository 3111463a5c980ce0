/*
 * Holds a supplier's invoice-reading settings, with defaults: a comma delimiter, IsUtc set to
 * true, and every other flag false. Columns are located by one of two shapes, zero-based positions
 * or header names; both are null until set. Nothing in this class ties UseNameMapping to which of
 * the two is filled in. The three expense dictionaries start empty, so they are null only if set
 * to null.
 */
namespace Integration;

/// <summary>
/// The invoice section of a supplier's configuration: how its delimited file is read and which
/// column holds each field. Only these settings are known; any other key has no effect.
/// </summary>
public class EdiInvoiceConfiguration
{
    public bool HasHeader { get; set; }
    public bool UseNameMapping { get; set; }
    /// <summary>
    /// A string rather than a char, so a delimiter longer than one character can be stored.
    /// </summary>
    public string ColumnDelimiter { get; set; } = ",";
    public string? DateFormat { get; set; }
    /// <summary>
    /// A configuration that leaves this out gets true.
    /// </summary>
    public bool IsUtc { get; set; } = true;
    public bool DividePriceByQuantity { get; set; }
    public bool ExpenseColumnsDuplicated { get; set; }
    public string? ItemSizeDefault { get; set; }
    /// <summary>
    /// Both mapping shapes start null; reading code has to cope with whichever one is absent.
    /// </summary>
    public ColumnIndexMapping? IndexMapping { get; set; }
    public ColumnNameMapping? NameMapping { get; set; }
    /// <summary>
    /// These dictionaries use the default case-sensitive comparer, so "Fuel" and "fuel" are
    /// different keys.
    /// </summary>
    public Dictionary<string, string> ExpenseExactKeywords { get; set; } = [];
    public Dictionary<string, string> ExpenseContainsKeywords { get; set; } = [];
    public Dictionary<string, string> ExpenseItemIdentifiers { get; set; } = [];

    /// <summary>Zero-based column positions. A required column that is left out reads as column 0.</summary>
    public class ColumnIndexMapping
    {
        /// <summary>
        /// Required columns are plain ints and optional ones are int?, so only an optional column
        /// can be left unmapped with null.
        /// </summary>
        public int InvoiceIdentifier { get; set; }
        public int? VendorIdentifier { get; set; }
        public int? StoreIdentifier { get; set; }
        public int? AccountIdentifier { get; set; }
        public int? InvoiceDate { get; set; }
        public int? InvoiceDueDate { get; set; }
        public int? PurchaseOrderIdentifier { get; set; }
        public int? InvoiceTotalAmount { get; set; }
        public int ItemIdentifier { get; set; }
        public int ItemDescription { get; set; }
        public int ItemQuantity { get; set; }
        public int ItemPrice { get; set; }
        public int? ItemSizeIdentifier { get; set; }
        public int? ItemPackSize { get; set; }
        public int? ItemUpc { get; set; }
        public int? IsWeighted { get; set; }
        public int? ItemWeightedAmount { get; set; }
        public int? AdditionalInformation { get; set; }
        public int? IsExpense { get; set; }
        /// <summary>
        /// Maps a column position to a string; starts empty.
        /// </summary>
        public Dictionary<int, string> ExpenseColumns { get; set; } = [];
    }

    /// <summary>Header names. A field that is left out takes its standard name; null maps no column.</summary>
    public class ColumnNameMapping
    {
        /// <summary>
        /// The only field without a standard name, so leaving it out maps no vendor column.
        /// </summary>
        public string? VendorIdentifier { get; set; }
        /// <summary>
        /// The required names are non-nullable strings that default to a standard header, so they
        /// always name some column.
        /// </summary>
        public string InvoiceIdentifier { get; set; } = "InvoiceNumber";
        public string? InvoiceDate { get; set; } = "InvoiceDate";
        public string? InvoiceDueDate { get; set; } = "InvoiceDueDate";
        public string? PurchaseOrderIdentifier { get; set; } = "PurchaseOrderNumber";
        public string? AccountIdentifier { get; set; } = "Account";
        public string? StoreIdentifier { get; set; } = "Store";
        public string? InvoiceTotalAmount { get; set; } = "InvoiceTotalAmount";
        public string ItemIdentifier { get; set; } = "Item";
        public string ItemDescription { get; set; } = "Description";
        public string ItemQuantity { get; set; } = "Quantity";
        public string ItemPrice { get; set; } = "Price";
        public string? ItemSizeIdentifier { get; set; } = "Size";
        public string? ItemPackSize { get; set; } = "PackSize";
        public string? ItemUpc { get; set; } = "UPC";
        public string? IsWeighted { get; set; } = "IsWeighted";
        public string? ItemWeightedAmount { get; set; } = "ItemWeightedAmount";
        public string? AdditionalInformation { get; set; } = "AdditionalInformation";
        public string? IsExpense { get; set; } = "IsExpense";
        /// <summary>
        /// Maps a header name to a string; starts empty, and its keys are case-sensitive like the
        /// dictionaries above.
        /// </summary>
        public Dictionary<string, string> ExpenseColumns { get; set; } = [];
    }
}
