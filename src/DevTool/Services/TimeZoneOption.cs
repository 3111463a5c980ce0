namespace DevTool.Services;

/// <summary>One selectable time zone.</summary>
/// <param name="Value">The value written into the generated config.</param>
/// <param name="Label">The line shown in the picker.</param>
/// <param name="Offset">The zone's current offset, by which the picker is sorted.</param>
public record TimeZoneOption(string Value, string Label, TimeSpan Offset);
