/*
 * Holds one invoice line as an immutable record in which every field, including dates, quantity,
 * price and the weighted and expense flags, stays unparsed text.
 */
namespace Integration.Services;

/// <summary>
/// As a record, two lines with identical strings compare equal.
/// </summary>
public record RawInvoiceLine(
    string InvoiceIdentifier,
    string VendorIdentifier,
    string StoreIdentifier,
    string AccountIdentifier,
    string InvoiceDate,
    string InvoiceDueDate,
    string PurchaseOrderIdentifier,
    string ItemIdentifier,
    string ItemDescription,
    string ItemQuantity,
    string ItemPrice,
    string ItemSizeIdentifier,
    string ItemPackSize,
    string ItemUpc,
    string AdditionalInformation,
    string IsWeighted,
    string ItemWeightedAmount,
    string IsExpense);
