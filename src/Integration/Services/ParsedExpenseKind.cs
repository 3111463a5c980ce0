/*
 * Five kinds, with None as value 0, so an unset field reads as None.
 */
namespace Integration.Services;

public enum ParsedExpenseKind { None, Flag, ExactKeyword, ItemIdentifier, ContainsKeyword }
