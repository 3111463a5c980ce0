/*
 * Holds a validation result, which passes when no issue has Error severity, including when the
 * issue list is empty.
 */
using Integration;
using Integration.Services;
using System.Collections.Generic;
using System.Linq;

namespace DevTool.Services;


public record ValidationReport(IReadOnlyList<Issue> Issues, IReadOnlyList<InvoicePreview> Invoices, string Culture, FileCoverage? Coverage = null) {
    public bool Passed => Issues.All(i => i.Severity != IssueSeverity.Error);
}
