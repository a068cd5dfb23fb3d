// The console host's timeline registries and factories (see Program.cs).
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ConsoleHost;

/// <summary>What the parts register for their source types, and the factories that use it.</summary>
public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory, ITranslator
{
    private readonly ConcurrentDictionary<string, Func<Timeline>> timelineFactories = new();
    private readonly ConcurrentDictionary<string, Func<Activity>> activityFactories = new();

    public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
    public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
    public ConcurrentDictionary<string, Func<object>> WizardFactories { get; } = new();
    public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
    public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

    public void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline) => timelineFactories[sourceTypeName] = createTimeline;

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

    public void RegisterTimelineEntityFactory(string sourceTypeName, Func<Activity> createActivity) => activityFactories[sourceTypeName] = createActivity;

    public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

    public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel) => WizardFactories[sourceTypeName] = createViewModel;

    public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

    public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

    public Timeline Create(string timelineTypeName, string sourceTypeName) =>
        timelineFactories.TryGetValue(sourceTypeName, out var create) ? create() : throw new ArgumentException($"no timeline type is registered for {sourceTypeName}");

    public T Create<T>(Timeline timeline) where T : class =>
        typeof(T) == typeof(Activity) && activityFactories.TryGetValue(timeline.SourceTypeName, out var createActivity)
            ? (T)(object)createActivity()
            : Activator.CreateInstance<T>();

    /// <summary>The console host has no translations: a text is its key.</summary>
    public string GetTranslation(string key) => key;
}
