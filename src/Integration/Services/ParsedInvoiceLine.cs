/*
 * Immutable positional record for one parsed invoice line: invoice header values repeated on each
 * line, item quantity, price and weight data, two expense lists, and a derived flag marking
 * expense lines.
 */
using System;
using System.Collections.Generic;

namespace Integration.Services;

/// <summary>
/// The Generic EDI invoice seam: one record per rendered line, vendor-agnostic.
/// </summary>
public record ParsedInvoiceLine(
    int LineNumber,
    RawInvoiceLine? Raw,
    string? VendorIdentifier,
    string? InvoiceIdentifier,
    string? StoreIdentifier,
    string? AccountIdentifier,
    DateTimeOffset InvoiceDate,
    DateTimeOffset? InvoiceDueDate,
    string? PurchaseOrderNumber,
    decimal? InvoiceTotalAmount,
    string? ItemIdentifier,
    string? ItemDescription,
    string? ItemSizeIdentifier,
    decimal Quantity,
    decimal Price,
    string? PackSize,
    string? Upc,
    string? AdditionalInformation,
    bool IsWeighted,
    decimal? WeightedAmount,
    ParsedExpenseKind ExpenseKind,
    IReadOnlyList<ParsedExpense> LineExpenses,
    IReadOnlyList<ParsedExpense> ColumnExpenses)
{
    /// <summary>
    /// Computed from ExpenseKind on every read, so a `with` copy that changes ExpenseKind also
    /// changes this flag.
    /// </summary>
    public bool IsExpenseLine => ExpenseKind != ParsedExpenseKind.None;
}
