// Stand-in for the host program's helper classes: each does the plain real thing. Not the real host.
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// A cache of at most <c>capacity</c> entries (no limit when null), dropping the least recently
    /// used one when full; an entry older than <c>expiry</c> is gone.
    /// </summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _expiry;
        private readonly Dictionary<TKey, (TValue Value, DateTime Added, long Used)> _entries;
        private long _useCounter;

        public LruCache(int? capacity, TimeSpan? expiry, IEqualityComparer<TKey>? comparer)
        {
            _capacity = capacity;
            _expiry = expiry;
            _entries = new Dictionary<TKey, (TValue, DateTime, long)>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    _entries[key] = (value, DateTime.UtcNow, ++_useCounter);
                    if (_capacity is { } capacity && _entries.Count > capacity)
                        _entries.Remove(_entries.MinBy(e => e.Value.Used).Key);
                }
            }
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;
                if (_expiry is { } expiry && DateTime.UtcNow - entry.Added > expiry)
                {
                    _entries.Remove(key);
                    return default;
                }
                _entries[key] = (entry.Value, entry.Added, ++_useCounter);
                return entry.Value;
            }
        }
    }

    public static class UriParserHelper
    {
        /// <summary>The absolute URI the text names, or null.</summary>
        public static Uri? TryParse(string? text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class IOHelper
    {
        /// <summary>Runs an IO action, trying again a few times after an IOException.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
