// Host SDK stand-in: the host's settings, their snapshots and the day-start shift.
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>The host's settings; a change hands a new snapshot to every subscriber.</summary>
    public class GlobalAppSettings
    {
        public const string DataDirKey = "data_dir";
        public const string DayStartShiftKey = "day_start_shift_minutes";

        private readonly object sync = new object();
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public GlobalAppSettings(string dataDir)
        {
            values[DataDirKey] = dataDir;
        }

        /// <summary>
        /// The profile and refresh arguments are ignored in this stub, so every call returns the
        /// one shared set of values.
        /// </summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(string profile = null, bool refresh = false)
        {
            lock (sync)
                return new Snapshot(values);
        }

        public void Set(string key, object value)
        {
            Action<IGlobalAppSettingsSnapshot>[] toNotify;
            IGlobalAppSettingsSnapshot snapshot;
            lock (sync)
            {
                values = new Dictionary<string, object>(values) { [key] = value };
                snapshot = new Snapshot(values);
                toNotify = subscribers.ToArray();
            }
            foreach (var subscriber in toNotify)
                subscriber(snapshot);
        }

        public IDisposable SafeSubscribe<T>(Action<T> onChanged) where T : IGlobalAppSettingsSnapshot
        {
            Action<IGlobalAppSettingsSnapshot> subscriber = s => onChanged((T)s);
            lock (sync)
                subscribers.Add(subscriber);
            return new Subscription(() => { lock (sync) subscribers.Remove(subscriber); });
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, object> values;

            public Snapshot(Dictionary<string, object> values) => this.values = values;

            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? HostValue.Convert<T>(value) : default;

            public string DataDir() => Get<string>(DataDirKey);
        }

        private sealed class Subscription : IDisposable
        {
            private Action dispose;

            public Subscription(Action dispose) => this.dispose = dispose;

            public void Dispose()
            {
                dispose?.Invoke();
                dispose = null;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How far after midnight a day starts.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift) => this.shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings)
        {
            return new DayStartShift(TimeSpan.FromMinutes(settings.Get<int>(GlobalAppSettings.DayStartShiftKey)));
        }

        /// <summary>The date of the day a moment belongs to, when days start at the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        /// <summary>A time as seen where days start at the shift, so a day's start becomes its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift);
    }

    /// <summary>Days are numbered from DateTime.MinValue; a day runs from its start plus the shift for 24 hours.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static int ToDayNumber(DateTime date) => (int)(date.Date - DateTime.MinValue).TotalDays;

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date).Add(dayStartShift);

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => date.AsStartDateTime(dayStartShift).AddDays(1);
    }
}
