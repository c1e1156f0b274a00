// Stand-in for the host program's settings, day-start shifting and timeline storage. Not the real host.
using System.IO;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>Reads DATA/settings.json (keys to values); subscribers hear of each change to it.</summary>
    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
        private readonly FileSystemWatcher _watcher;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(_dataDir);
            _watcher = new FileSystemWatcher(_dataDir, "settings.json") { EnableRaisingEvents = true };
            _watcher.Changed += (_, _) => Notify();
            _watcher.Created += (_, _) => Notify();
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            var path = Path.Combine(_dataDir, "settings.json");
            return new Snapshot(_dataDir, File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject());
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (_subscribers)
                _subscribers.Add(onChanged);
            return new Subscription(() => { lock (_subscribers) _subscribers.Remove(onChanged); });
        }

        private void Notify()
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_subscribers)
                subscribers = _subscribers.ToArray();
            try
            {
                var snapshot = GetSnapshot();
                foreach (var subscriber in subscribers)
                    subscriber(snapshot);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                Logging.ApplicationLog.WriteError(ex);
            }
        }

        private sealed class Snapshot(string dataDir, JObject values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.ToObject<T>() : default;

            public string DataDir() => dataDir;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.AppSettings;

    /// <summary>Days are counted as day numbers since 0001-01-01; a day starts at the day-start shift.</summary>
    public static class DayStartShiftExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            settings.Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);

        /// <summary>The date of the day that the time belongs to.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The time moved back by the shift, onto the unshifted clock.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Stores timelines as JSON files in DATA/timelines/&lt;TimelineKey&gt;.json.</summary>
    public class TimelinesMessageClient
    {
        private readonly string _timelinesDir;

        public TimelinesMessageClient(string dataDir)
        {
            _timelinesDir = Path.Combine(dataDir, "timelines");
        }

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(_timelinesDir);
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            var json = new JObject
            {
                ["TypeName"] = timeline.TypeName,
                ["TimelineKey"] = timeline.TimelineKey,
                ["DisplayName"] = timeline.DisplayName,
                ["SourceTypeName"] = timeline.SourceTypeName,
                ["Properties"] = JObject.FromObject(timeline.Properties)
            };
            File.WriteAllText(Path.Combine(_timelinesDir, timeline.TimelineKey + ".json"), json.ToString());
            return Task.FromResult(timeline);
        }

        /// <summary>Reads a saved timeline through the factory registered for its type.</summary>
        public Timeline LoadTimeline(string timelineKey, ITimelineFactory timelineFactory)
        {
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(Path.Combine(_timelinesDir, timelineKey + ".json")))) { DateParseHandling = DateParseHandling.None };
            var json = JObject.Load(reader);
            var timeline = timelineFactory.Create((string)json["TypeName"], (string)json["DisplayName"]);
            timeline.TimelineKey = (string)json["TimelineKey"] ?? timelineKey;
            timeline.SourceTypeName = (string)json["SourceTypeName"];
            foreach (var property in (json["Properties"] as JObject)?.Properties() ?? [])
                timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            return timeline;
        }
    }
}
