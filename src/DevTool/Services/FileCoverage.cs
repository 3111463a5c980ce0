/*
 * Rates a parsed invoice file by which kinds of lines it contains, giving one status per category.
 * From computes these statuses and uses RepeatedItems to find items listed more than once within
 * the same invoice.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Integration;
using Integration.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevTool.Services;

public record FileCoverage (
    CoverageStatus Expenses,
    CoverageStatus Multiples,
    CoverageStatus Returns,
    CoverageStatus Weighted,
    CoverageStatus MultipleInvoices,
    CoverageStatus Order
) {
    public static FileCoverage From(IReadOnlyList<ParsedInvoiceLine> lines) {
        // Expense lines are left out of the item checks, though the Expenses, Weighted and
        // MultipleInvoices checks still scan all lines.
        var items = lines.Where(l => !l.IsExpenseLine).ToList();
        // Any repeated vendor, invoice and item combination among non-expense lines makes
        // Multiples CheckByHand, which takes precedence over the quantity check.
        var hasDuplicates = RepeatedItems(items).Any();
        return new(
            Expenses: lines.Any(l => l.IsExpenseLine || l.ColumnExpenses.Count > 0)
                        ? CoverageStatus.Found
                        : CoverageStatus.NotFound,
            Multiples: hasDuplicates
                        ? CoverageStatus.CheckByHand
                        : items.Any(l => l.Quantity > 1)
                            ? CoverageStatus.Found
                            : CoverageStatus.NotFound,
            Returns: items.Any(l => l.Quantity < 0)
                        ? CoverageStatus.Found
                        : CoverageStatus.NotFound,
            Weighted: lines.Any(l => l.IsWeighted)
                        ? CoverageStatus.Found
                        : CoverageStatus.Optional,
            MultipleInvoices: lines
                .Select(l => new { v = l.VendorIdentifier, i = l.InvoiceIdentifier })
                .Distinct().Count() > 1
                    ? CoverageStatus.Found
                    : CoverageStatus.Optional,
            Order: CoverageStatus.CheckByHand
        );
    }

    /// <summary>
    /// Pairs each later occurrence with the first line of its group, so three lines for one item
    /// yield two pairs and single occurrences yield none.
    /// </summary>
    public static IEnumerable<(ParsedInvoiceLine, ParsedInvoiceLine)> RepeatedItems(IEnumerable<ParsedInvoiceLine> items)
        => items
            .GroupBy(l => new { v = l.VendorIdentifier, i = l.InvoiceIdentifier, it = l.ItemIdentifier })
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Skip(1).Select((repeat) => (g.First(), repeat))
            );
}
