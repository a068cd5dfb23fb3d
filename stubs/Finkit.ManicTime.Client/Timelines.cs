// Stand-in for the host program's SDK: timelines, their entities, registries and loading contracts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getName)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            this.getName = getName;
        }

        public string PluginSpec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    /// <summary>A timeline: its identity and settings, with a plug-in's own values in Properties.</summary>
    public abstract class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        protected Timeline(TimelineType timelineType, string typeName, string sourceTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            SourceTypeName = sourceTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        public TimeSpan UpdateInterval { get; set; }

        public object Timestamp { get; set; }

        /// <summary>What the host last loaded for the timeline.</summary>
        public object Data { get; set; }

        public ConcurrentDictionary<string, object> Properties { get; } = new();

        /// <summary>The property as T, converted through JSON where it was stored in another form.</summary>
        protected T GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out var value) || value == null ? default
            : value is T typed ? typed
            : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }

    public interface ITimelineFactory
    {
        /// <summary>A new timeline from the factory registered for the source type.</summary>
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline);

        void RegisterTimeline(TimelineType timelineType);

        /// <summary>Registers what the activities of the source type's timelines are made as.</summary>
        void RegisterTimelineEntityFactory(string sourceTypeName, Func<Activity> createActivity);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        /// <summary>A new group or activity for the timeline, of the kind its source type registered.</summary>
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
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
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
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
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

    /// <summary>Loads the timelines' activities between two local times; reports results and errors through onLoadComplete.</summary>
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>The activities of a timeline from one local date to another (days as LocalDateConverter counts them).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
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

        /// <summary>Registers what makes the source type's add-timeline wizard.</summary>
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines as JSON files, one per timeline key, in the host's timelines folder.</summary>
    public class TimelinesMessageClient
    {
        private readonly string folder;

        public TimelinesMessageClient(string folder)
        {
            this.folder = folder;
        }

        public async Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            var saved = new { timeline.TimelineKey, timeline.DisplayName, timeline.SourceTypeName, timeline.Properties };
            await File.WriteAllTextAsync(Path.Combine(folder, timeline.TimelineKey + ".json"), JsonSerializer.Serialize(saved), cancellationToken);
            timeline.Timestamp = DateTime.UtcNow;
            return timeline;
        }
    }
}
