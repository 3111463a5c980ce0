namespace Integration;

/// <summary>A dictionary whose keys match ignoring case; of two keys that differ only in case, the later one's value is kept.</summary>
public class UncasedDictionary<T> : Dictionary<string, T>
{
    public UncasedDictionary(IEnumerable<KeyValuePair<string, T>> entries) : base(StringComparer.OrdinalIgnoreCase)
    {
        foreach (var (key, value) in entries)
        {
            this[key] = value;
        }
    }
}

public static class UncasedDictionaryExtensions
{
    public static UncasedDictionary<T> ToUncasedDictionary<T>(this IEnumerable<KeyValuePair<string, T>> entries) => new(entries);
}
