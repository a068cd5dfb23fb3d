/*
 * Registers the Google Calendar source with the host, all under the same type name: timeline
 * factory, timeline type, entity factory, source type, add-timeline view model, day view loader
 * and activity fetcher. All of this happens in the constructor, so the plugin has no other
 * members.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// SourceTypeName and TimelineTypeName hold the same string. The registrations below key on
        /// SourceTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string TranslationKeyName = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Declared ahead of the factory lambda so that the lambda captures the variable. The
            // variable is only assigned at the RegisterTimeline call, so a timeline created by the
            // factory before that point would receive a null type.
            TimelineType timelineType = null;

            timelineTypeRegistry.RegisterTimelineFactory(
                SourceTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(
                timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(TranslationKeyName))
                    .WithAllowMultipleInstances(true));

            // Entities created for timelines of this source are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(TranslationKeyName), 8)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            // The injected factory is called on every request rather than once here.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, () => createAddGoogleCalendarTimelineViewModel());
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        }
    }
}
