using System.Collections.Generic;

namespace DevTool.Services
{
    /// <summary>
    /// A single data-quality finding.
    /// </summary>
    public record Issue(
        IssueSeverity Severity,
        int? Line,
        string Field,
        string Value,
        string Message)
    {
        /// <summary>A finding about no particular value.</summary>
        public Issue(IssueSeverity severity, int? line, string field, string message)
            : this(severity, line, field, null, message)
        {
        }
    }

    /// <summary>One expense charge, identified by key, with its amount.</summary>
    public record ExpensePreview(string Key, decimal Amount);

    /// <summary>
    /// One invoice group: invoice-level fields plus its expense charges.
    /// </summary>
    public record InvoicePreview(
        string Vendor,
        string Invoice,
        string Store,
        System.DateTimeOffset InvoiceDate,
        System.DateTimeOffset? DueDate,
        string? PO,
        int LineCount,
        decimal LinesTotal,
        IReadOnlyList<ExpensePreview> Expenses,
        decimal ExpensesTotal,
        decimal? DeclaredTotal,
        bool InvoiceDateHasTime = false,
        bool DueDateHasTime     = false);
}
