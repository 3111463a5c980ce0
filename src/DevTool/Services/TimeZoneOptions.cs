using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

namespace DevTool.Services;

/// <summary>The time zones offered for an office address.</summary>
/// <remarks>
/// Built from .NET's own zone list. The value is the system zone's identifier; off Windows,
/// an IANA name such as "America/New_York" is replaced by its Windows name where the system
/// also knows the zone by that name.
/// </remarks>
public static class TimeZoneOptions
{
    /// <summary>The zones available on this computer, labelled with their current offset.
    /// Cached for the session.</summary>
    public static IReadOnlyList<TimeZoneOption> All => Cached.Value;

    /// <summary>
    /// Built once on first access; offsets reflect that instant and are not refreshed if daylight
    /// saving changes during the session.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TimeZoneOption>> Cached =
        new(() => Build(DateTimeOffset.UtcNow));

    /// <summary>Builds the list for a given instant. An instant is taken so the offsets shown
    /// reflect daylight saving time as it is now.</summary>
    public static IReadOnlyList<TimeZoneOption> Build(DateTimeOffset now)
    {
        // Several IANA zones can map to the same Windows id; keying on the value keeps one entry
        // per id, compared case-insensitively.
        var byValue = new Dictionary<string, TimeZoneOption>(StringComparer.OrdinalIgnoreCase);

        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
        {
            var value = zone.Id;
            // Off Windows, swap an IANA id for its Windows equivalent when the system can
            // resolve that one too.
            var zoneInfo = zone;
            // Without the null check the Windows id could not be looked up.
            if (!OperatingSystem.IsWindows() && zone.HasIanaId &&
                TimeZoneInfo.TryConvertIanaIdToWindowsId(zone.Id, out var windowsId) &&
                windowsId is not null)
            {
                try
                {
                    zoneInfo = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                    value = windowsId;
                }
                catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
                {
                    // Falling back keeps the IANA id as the value.
                    zoneInfo = zone; // the system has the IANA data but not the Windows one
                }
            }

            // Dictionary keeps the first zone that claims a given value; build order does not matter.
            if (byValue.ContainsKey(value))
                continue;

            // Taken from the Windows zone when the swap succeeded, so offset and label match the
            // stored value.
            var offset = zoneInfo.GetUtcOffset(now);
            byValue[value] = new TimeZoneOption(value, Label(zoneInfo, offset), offset);
        }

        // Equal offsets are ordered alphabetically by label, ignoring case.
        return byValue.Values
            .OrderBy(o => o.Offset)
            .ThenBy(o => o.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>"Name" for zones whose name already starts with "(UTC" or "(GMT", otherwise
    /// "(UTC±hh:mm) Name", where the offset is the zone's current one (daylight saving included).</summary>
    private static string Label(TimeZoneInfo zone, TimeSpan offset)
    {
        // A blank display name falls back to the standard name.
        var name = string.IsNullOrWhiteSpace(zone.DisplayName) ? zone.StandardName : zone.DisplayName;

        // Such names already state their offset.
        if (name.StartsWith("(UTC", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("(GMT", StringComparison.OrdinalIgnoreCase))
        {
            return name;
        }

        // Zero gets "+"; Duration() strips the sign, so an offset of -3:30 gives "(UTC-03:30)
        // Name".
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var magnitude = offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);

        return $"(UTC{sign}{magnitude}) {name}";
    }
}
