/*
 * Registers the calendar timeline kind with the host while the host constructs this plugin. It
 * wires a timeline factory, the timeline type, an entity factory, the source type, the
 * add-timeline wizard, the day view loader and the activity fetcher, all under one shared key. All
 * of this happens in the constructor. Injected services are either captured in registry lambdas or
 * handed over directly.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
	/// <summary>
	/// The source and timeline keys hold the same string, and every registration below is keyed by
	/// SourceTypeName.
	/// </summary>
	public const string SourceTypeName = "ManicTime/OutlookCalendar";
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";
	private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

	public OutlookCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		OutlookCalendarDayViewLoader loader,
		Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
		OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
	{
		// Declared before the factory so the factory's lambda captures the variable rather than
		// its current value. A timeline built before the assignment in the RegisterTimeline call
		// would receive null.
		TimelineType timelineType = null;

		timelineTypeRegistry.RegisterTimelineFactory(
			SourceTypeName,
			() => new OutlookCalendarTimeline(
				timelineType,
				TimelineTypeName,
				SourceTypeName,
				timeline => timeline.TimelineType.GetDefaultDisplayName()));

		timelineTypeRegistry.RegisterTimeline(
			timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(NameTranslationKey))
				.WithAllowMultipleInstances(true));

		// Every entity this timeline produces is a SingleGroupActivity.
		timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

		sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 9)
			.WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

		// Wrapped in a lambda so that each request from the registry goes through the injected
		// delegate, rather than reusing one view model.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, () => createAddOutlookCalendarSourceTimelineViewModel());
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
	}
}
