// Stand-in for the host program's SDK: shared helpers.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A cache that keeps at most maxItems entries, dropping the least recently used, and forgets an entry
    /// maxItemLifetime after its last access (checkAccessTimeOnExpire) or after it was set. The removal
    /// notification, clean-up callback and interval are taken and not used: entries expire as they are read.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? maxItems;
        private readonly TimeSpan? maxItemLifetime;
        private readonly bool checkAccessTimeOnExpire;
        private readonly Dictionary<TKey, LinkedListNode<Entry>> entries = new();
        private readonly LinkedList<Entry> recentFirst = new();

        public LruCache(int? maxItems, TimeSpan? maxItemLifetime, int? removalNotification,
            Func<TValue, int> cleanUpActionCallback, TimeSpan? cleanUpInterval, bool checkAccessTimeOnExpire)
        {
            this.maxItems = maxItems;
            this.maxItemLifetime = maxItemLifetime;
            this.checkAccessTimeOnExpire = checkAccessTimeOnExpire;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (entries)
                {
                    Remove(key);
                    var now = DateTime.UtcNow;
                    entries[key] = recentFirst.AddFirst(new Entry { Key = key, Value = value, SetAt = now, AccessedAt = now });
                    while (maxItems.HasValue && entries.Count > maxItems.Value)
                        Remove(recentFirst.Last.Value.Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (entries)
            {
                if (!entries.TryGetValue(key, out var node))
                    return default;
                var now = DateTime.UtcNow;
                var entry = node.Value;
                if (now - (checkAccessTimeOnExpire ? entry.AccessedAt : entry.SetAt) > maxItemLifetime)
                {
                    Remove(key);
                    return default;
                }
                entry.AccessedAt = now;
                recentFirst.Remove(node);
                recentFirst.AddFirst(node);
                return entry.Value;
            }
        }

        private void Remove(TKey key)
        {
            if (entries.Remove(key, out var node))
                recentFirst.Remove(node);
        }

        private class Entry
        {
            public TKey Key;
            public TValue Value;
            public DateTime SetAt;
            public DateTime AccessedAt;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        /// <summary>The absolute address as a Uri, or null where it does not parse.</summary>
        public static Uri TryParse(string address) =>
            Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log: written to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) =>
            Console.Error.WriteLine($"[error] {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object[] args) =>
            Console.Error.WriteLine("[info] " + string.Format(format, args));
    }
}
