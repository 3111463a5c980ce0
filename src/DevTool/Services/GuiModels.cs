/*
 * Mutable key/value rows for editing in the GUI; the expense variant adds an Exact flag that
 * defaults to true.
 */
namespace DevTool.Services;

public class KeyValueEntry
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public class ExpenseDescriptionEntry
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Exact { get; set; } = true;
}
