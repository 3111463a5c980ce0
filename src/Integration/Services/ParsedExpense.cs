namespace Integration.Services;

/// <summary>
/// One expense charge: its amount, the expense name it is imported under, and, for an expense
/// column, the column it was read from.
/// </summary>
public record ParsedExpense(decimal Amount, string Key, int? Column = null);
