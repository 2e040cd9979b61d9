/*
 * Keeps an ordered list of full paths with no duplicates, matched without regard to case. Every
 * path passed in goes through Normalize before it is compared or stored. A relative path or one
 * with a trailing separator therefore hits the same entry as its absolute form. Items exposes the
 * live list without allowing changes to it.
 */
namespace FlowDesk.Core.Navigation;

public sealed class OrderedPathCollection
{
    private readonly List<string> _items = [];
    public OrderedPathCollection(IEnumerable<string> paths) { foreach (var path in paths) Add(path); }
    public IReadOnlyList<string> Items => _items;
    public bool Contains(string path) { var normalized = Normalize(path); return _items.Contains(normalized, StringComparer.OrdinalIgnoreCase); }
    public bool Add(string path) { var normalized = Normalize(path); if (_items.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return false; _items.Add(normalized); return true; }
    public bool Remove(string path) { var normalized = Normalize(path); var index = _items.FindIndex(item => item.Equals(normalized, StringComparison.OrdinalIgnoreCase)); if (index < 0) return false; _items.RemoveAt(index); return true; }
    /// <summary>
    /// The target is clamped to the list bounds. With three items, moving the last one by +5 stays
    /// at index 2, so the method returns false and nothing changes.
    /// </summary>
    public bool Move(string path, int offset) { var normalized = Normalize(path); var index = _items.FindIndex(item => item.Equals(normalized, StringComparison.OrdinalIgnoreCase)); if (index < 0) return false; var target = Math.Clamp(index + offset, 0, _items.Count - 1); if (target == index) return false; _items.RemoveAt(index); _items.Insert(target, normalized); return true; }
    public bool SetOrder(IEnumerable<string> orderedPaths)
    {
        var ordered = orderedPaths.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Duplicates are collapsed first. An order that repeats one path and leaves out another
        // fails the length check and throws.
        if (ordered.Length != _items.Count || ordered.Any(path => !_items.Contains(path, StringComparer.OrdinalIgnoreCase))) throw new ArgumentException("The new order must contain every existing path exactly once.", nameof(orderedPaths));
        // Returns false without touching the list when the order is already the same.
        if (_items.SequenceEqual(ordered, StringComparer.OrdinalIgnoreCase)) return false; _items.Clear(); _items.AddRange(ordered); return true;
    }
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
