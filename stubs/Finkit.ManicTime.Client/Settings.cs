// Stand-in for the host program's SDK: global settings, read through immutable snapshots.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared
{
    public static class UpgradeManager
    {
        /// <summary>Where older versions kept the user's local title rules, in the data folder.</summary>
        public const string UserLocalRulesFileName = "CustomTitleRules.txt";
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class SettingNames
    {
        public const string IsCustomTitlePluginEnabled = "IsCustomTitlePluginEnabled";

        /// <summary>How far after midnight the day starts, e.g. 06:00:00.</summary>
        public const string DayStartOffset = "DayStartOffset";
    }

    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting converted to T, or T's default where it is not set.</summary>
        T Get<T>(string name);

        string DataDir();

        DayStartShift GetDayStartShift();
    }

    /// <summary>The host's settings: named values kept as text, and the data folder.</summary>
    public class GlobalAppSettings
    {
        private readonly string dataDir;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();
        private ImmutableDictionary<string, string> values = ImmutableDictionary<string, string>.Empty;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(values, dataDir);

        /// <summary>The stand-in holds one set of settings, so the arguments change nothing.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(string userName, bool cached) => GetSnapshot();

        public TimeSpan DayStartOffset => GetSnapshot().GetDayStartShift();

        public void Set(string name, string value)
        {
            Action<IGlobalAppSettingsSnapshot>[] notify;
            lock (subscribers)
            {
                values = values.SetItem(name, value);
                notify = subscribers.ToArray();
            }
            foreach (var subscriber in notify)
                subscriber(GetSnapshot());
        }

        /// <summary>Calls onChange with a new snapshot after every change, until disposed.</summary>
        public IDisposable SafeSubscribe<TSnapshot>(Action<TSnapshot> onChange) where TSnapshot : IGlobalAppSettingsSnapshot
        {
            Action<IGlobalAppSettingsSnapshot> subscriber = snapshot => onChange((TSnapshot)snapshot);
            lock (subscribers)
                subscribers.Add(subscriber);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(subscriber); });
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(ImmutableDictionary<string, string> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string name) =>
                values.TryGetValue(name, out var text)
                    ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text)
                    : default;

            public string DataDir() => dataDir;

            public DayStartShift GetDayStartShift() => new(Get<TimeSpan?>(SettingNames.DayStartOffset) ?? TimeSpan.Zero);
        }
    }
}
