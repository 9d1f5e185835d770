// Host SDK stand-in: the host's helpers (colours, dates, logging, caching, threads, URIs, IO retry).
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Turns a stored setting or timeline property into the type it is read as.</summary>
    public static class HostValue
    {
        public static T Convert<T>(object value)
        {
            if (value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JToken token)
                return token.ToObject<T>();
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" or "#AARRGGBB" as an ARGB number; a missing alpha is opaque.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return (int)(hex.Length <= 6 ? value | 0xFF000000 : value);
        }

        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same text always gives the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor((byte)random.Next(64, 224), (byte)random.Next(64, 224), (byte)random.Next(64, 224));
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class UriParserHelper
    {
        /// <summary>An absolute URI or file path, or null when the text is neither.</summary>
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class IOHelper
    {
        /// <summary>Retries an action that fails with an IO error, as when another process holds the file.</summary>
        public static void PerformIOActionWithRetry(Action action, int tries = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < tries)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log: here, standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("log error: " + exception.GetBaseException().Message);

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("log info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) ? displayName : displayName + Environment.NewLine + details;

        public static string GetPluginTooltipDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) ? displayName : displayName + "<br />" + details;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>A calendar's own (unshifted) time, compared as it is.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time;

        /// <summary>A time from a service as local clock time.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    public enum SourceTypeStableIds
    {
        ExchangeTimelineSourceStableId = 1,
        GoogleCalendarTimelineSourceStableId = 2,
        OutlookCalendarTimelineSourceStableId = 3
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A cache that drops the least recently used entry past its size and any entry older than its
    /// lifespan.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? maxSize;
        private readonly TimeSpan? maxLifespan;
        private readonly Action<TKey, TValue> onRemoved;
        private readonly Func<DateTime> now;
        private readonly bool refreshOnRead;
        private readonly Dictionary<TKey, LinkedListNode<Entry>> entries;
        private readonly LinkedList<Entry> order = new LinkedList<Entry>();
        private readonly object sync = new object();

        public LruCache(int? maxSize, TimeSpan? maxLifespan, IEqualityComparer<TKey> comparer, Action<TKey, TValue> onRemoved, Func<DateTime> now, bool refreshOnRead)
        {
            this.maxSize = maxSize;
            this.maxLifespan = maxLifespan;
            this.onRemoved = onRemoved;
            this.now = now ?? (() => DateTime.UtcNow);
            this.refreshOnRead = refreshOnRead;
            entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (sync)
                {
                    if (entries.TryGetValue(key, out var old))
                        Remove(old);
                    entries[key] = order.AddFirst(new Entry(key, value, now()));
                    while (maxSize.HasValue && entries.Count > maxSize.Value)
                        Remove(order.Last);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (sync)
            {
                if (!entries.TryGetValue(key, out var node))
                    return default;
                if (maxLifespan.HasValue && now() - node.Value.Added > maxLifespan.Value)
                {
                    Remove(node);
                    return default;
                }
                order.Remove(node);
                order.AddFirst(node);
                if (refreshOnRead)
                    node.Value = node.Value with { Added = now() };
                return node.Value.Value;
            }
        }

        private void Remove(LinkedListNode<Entry> node)
        {
            order.Remove(node);
            entries.Remove(node.Value.Key);
            onRemoved?.Invoke(node.Value.Key, node.Value.Value);
        }

        private record Entry(TKey Key, TValue Value, DateTime Added);
    }
}
