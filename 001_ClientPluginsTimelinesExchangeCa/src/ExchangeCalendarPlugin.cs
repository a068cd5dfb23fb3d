/*
 * Registers the Exchange calendar timeline with the client when the plugin is constructed. The
 * registrations are a timeline factory, the timeline type, an entity factory, and the source type
 * with its help topic, icon and description. They also include the add-timeline view model
 * factory, the day view loader and the activity fetcher, all keyed by the same source type name.
 * Their order matters, because the timeline factory closes over a variable that is only assigned
 * during the timeline type registration.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string NameTranslationKey = "CyveTor.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The factory lambda below captures this variable itself, not its current value. It is
            // still null at that point and receives the TimelineType in the RegisterTimeline call,
            // so timelines the factory creates later see the assigned type.
            TimelineType timelineType = null;

            timelineTypeRegistry.RegisterTimelineFactory(
                ExchangeCalendarPluginConstants.SourceTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    ExchangeCalendarPluginConstants.TimelineTypeName,
                    ExchangeCalendarPluginConstants.SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // The assignment inside this call fills the variable captured by the factory above.
            // Allowing multiple instances lets more than one such timeline be added.
            timelineTypeRegistry.RegisterTimeline(
                timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarPluginConstants.SourceTypeName,
                        () => translator.GetTranslation(NameTranslationKey))
                    .WithAllowMultipleInstances(true));

            // Entities for this timeline type are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(
                ExchangeCalendarPluginConstants.SourceTypeName,
                () => new SingleGroupActivity());

            // The name and description are passed as delegates, so the translator is consulted
            // whenever they are read, not once here.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarPluginConstants.SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 7)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("/ClientPlugins.Timelines.ExchangeCalendar;component/Images32/exchange-calendar-logo-32x32.png")
                .WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.Description")));

            // The wrapping lambda calls the injected factory on every request, giving a fresh view
            // model each time a timeline is added.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarPluginConstants.SourceTypeName, () => createAddExchangeCalendarSourceTimelineViewModel());
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarPluginConstants.SourceTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
