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

namespace Finkit.ManicTime.Shared
{
    public class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }
        public TSecond Second { get; }
    }

    public class Quad<TFirst, TSecond, TThird, TFourth>
    {
        public Quad(TFirst first, TSecond second, TThird third, TFourth fourth)
        {
            First = first;
            Second = second;
            Third = third;
            Fourth = fourth;
        }

        public TFirst First { get; }
        public TSecond Second { get; }
        public TThird Third { get; }
        public TFourth Fourth { get; }
    }

    public static class TupleExtensions
    {
        /// <summary>True when every item is null.</summary>
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple) =>
            tuple.Item1 == null && tuple.Item2 == null && tuple.Item3 == null;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    /// <summary>The host's clock; System is the machine's own.</summary>
    public class Clock
    {
        public static Clock System { get; } = new Clock();

        public static DateTime Now() => DateTime.Now;

        public DateTime DateTimeToday() => DateTime.Today;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while the file is busy.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    System.Threading.Thread.Sleep(100 * attempt);
                }
            }
        }
    }
}
