// Stand-in for the host program's timeline model and registries: a registry keeps what is
// registered, a timeline keeps its values in Properties. Not the real host.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public ConcurrentDictionary<string, object> Properties { get; } = new();

        /// <summary>The stored value as T; a value loaded from JSON is converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            return (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string displayName);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }

    /// <summary>Keeps the registered timeline types and factories and creates from them.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> _activityFactories = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => _timelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) => _activityFactories[typeName] = createActivity;

        public Timeline Create(string typeName, string displayName)
        {
            if (!_timelineFactories.TryGetValue(typeName, out var create))
                throw new InvalidOperationException($"No timeline type {typeName} is registered.");
            var timeline = create();
            timeline.DisplayName = displayName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class, new()
        {
            if (typeof(T) == typeof(Activity) && _activityFactories.TryGetValue(timeline.TypeName, out var createActivity))
                return (T)(object)createActivity();
            return new T();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a search query's words are matched; the example passes the default.</summary>
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string typeName, Func<string> getName, int orderNumber)
        {
            TypeName = typeName;
            GetName = getName;
            OrderNumber = orderNumber;
        }

        public string TypeName { get; }
        public Func<string> GetName { get; }
        public int OrderNumber { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel);
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
    }

    /// <summary>Keeps the registered source types, add-timeline view models, loaders and fetchers.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel) => AddTimelineViewModelFactories[typeName] = createViewModel;

        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;
    }
}
