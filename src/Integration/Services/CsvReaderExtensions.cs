using System.Globalization;
using CsvHelper;

namespace Integration.Services;

/// <summary>
/// The importer's lenient cell readers. A null column index, or a missing or blank cell, reads as
/// null; the OrDefault forms give false and 0 instead.
/// </summary>
public static class CsvReaderExtensions
{
    public static string? GetStringOrDefault(this CsvReader csv, int? index) =>
        index is { } column && csv.TryGetField(column, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>true, false, Y, N, Yes, No, 1 and 0, ignoring case; anything else is null.</summary>
    public static bool? GetBoolOrNull(this CsvReader csv, int? index) => csv.GetStringOrDefault(index)?.Trim().ToLowerInvariant() switch
    {
        "true" or "y" or "yes" or "1" => true,
        "false" or "n" or "no" or "0" => false,
        _ => null,
    };

    public static bool GetBoolOrDefault(this CsvReader csv, int? index) => csv.GetBoolOrNull(index) ?? false;

    /// <summary>Read with the invariant culture, where a comma is a thousands separator: "12,50" is 1250.</summary>
    public static decimal? GetDecimalOrNull(this CsvReader csv, int? index) =>
        decimal.TryParse(csv.GetStringOrDefault(index), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    public static decimal GetDecimalOrDefault(this CsvReader csv, int? index) => csv.GetDecimalOrNull(index) ?? 0;
}
