using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.ActivityTimelines.Reimplementation;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Reimplementation;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Client.Views.Commands;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Data.Options;
using Oblatix.CyveTor.Shared.Diagnostics;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Helpers.ComponentModel;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.WindowsTrayApp;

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
            TimelineType timelineType = null;

            timelineTypeRegistry.RegisterTimelineFactory(
                ExchangeCalendarPluginConstants.SourceTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    ExchangeCalendarPluginConstants.TimelineTypeName,
                    ExchangeCalendarPluginConstants.SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(
                timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarPluginConstants.SourceTypeName,
                        () => translator.GetTranslation(NameTranslationKey))
                    .WithAllowMultipleInstances(true));

            timelineTypeRegistry.RegisterTimelineEntityFactory(
                ExchangeCalendarPluginConstants.SourceTypeName,
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarPluginConstants.SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 7)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("/ClientPlugins.Timelines.ExchangeCalendar;component/Images32/exchange-calendar-logo-32x32.png")
                .WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.Description")));

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarPluginConstants.SourceTypeName, () => createAddExchangeCalendarSourceTimelineViewModel());
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarPluginConstants.SourceTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
