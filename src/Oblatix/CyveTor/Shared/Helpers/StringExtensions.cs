namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Ordinal and culture-free; a null other gives false.
    /// </summary>
    public static bool EqualsIgnoringCase(this string value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}

public static class ListExtensions
{
    /// <summary>
    /// Removes one occurrence per item, so an item listed twice removes two.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (T item in items)
            list.Remove(item);
    }
}
