// Host SDK stand-in: timelines, their types, source types, registries, factories and the entities plug-ins fill.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        public TimelineType(PluginSpec spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public Func<string> GetDefaultDisplayName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }
    }

    /// <summary>A timeline keeps its settings in Properties, as the host stores them.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public ConcurrentDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromMinutes(30);
        public object Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName?.Invoke(this);
            set => displayName = value;
        }

        protected T GetPropertyValueOrDefault<T>(string name)
        {
            return Properties.TryGetValue(name, out var value) ? HostValue.Convert<T>(value) : default;
        }
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int stableId)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            StableId = stableId;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int StableId { get; }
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

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> factory);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
    }

    /// <summary>Keeps what the plug-ins register and hands it out to the host.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new Dictionary<string, Func<Activity>>();
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
        public Dictionary<string, IActivityFetcher> Fetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();
        public Dictionary<string, IDayViewLoader> Loaders { get; } = new Dictionary<string, IDayViewLoader>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => TimelineFactories[timelineTypeName] = factory;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> factory) => EntityFactories[timelineTypeName] = factory;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => Fetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) => WizardFactories[sourceTypeName] = factory;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => Loaders[sourceTypeName] = loader;

        public Timeline Create(string sourceTypeName, string timelineTypeName)
        {
            if (!TimelineFactories.TryGetValue(timelineTypeName, out var factory))
                throw new ArgumentException($"No timeline type {timelineTypeName} is registered.");
            var timeline = factory();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            // Only a request for Activity uses a registered entity factory. Any other T, or a
            // timeline type with no factory registered, gets a new instance from its parameterless
            // constructor, which throws when T has none.
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TypeName, out var factory))
                return (T)(object)factory();
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>What an add-timeline wizard works on: the timeline it edits and those it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => EditedTimeline = timeline;
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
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
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }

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

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public IEnumerable<Activity> Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}
