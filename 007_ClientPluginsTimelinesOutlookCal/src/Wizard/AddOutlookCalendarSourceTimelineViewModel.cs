/*
 * A wizard page view model lets the user pick Outlook calendar folders, a title, an update
 * interval in seconds and whether to use categories, then creates or updates an Outlook calendar
 * timeline. When the view loads, it reads every calendar folder and, if a timeline is being
 * edited, checks its stored calendars and copies its settings into the fields. On Next,
 * CanMoveToNextPage runs OnNextClicked on the UI dispatcher. That method cleans up the interval
 * and calls TryAddTimeline, which builds the timeline, runs an event import as a check, and adds
 * or updates the timeline in the shared wizard State. Any failure keeps the wizard on this page
 * and shows the connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory m_timelineFactory;
        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly GlobalAppSettings m_globalAppSettings;
        /// <summary>
        /// Held as text for input and read as whole seconds; empty or non-integer text is reset to
        /// "60" in OnNextClicked.
        /// </summary>
        private string m_updateInterval;
        private string m_title;
        private List<OutlookCalendarModelItem> m_outlookCalendars;
        private bool m_connectionStatusVisible;
        /// <summary>
        /// Set by TryAddTimeline when any step throws.
        /// </summary>
        private Exception m_error;
        private bool m_useCategories;

        public string UpdateInterval
        {
            get => m_updateInterval;
            set
            {
                if (m_updateInterval == value)
                {
                    return;
                }

                m_updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => m_title;
            set
            {
                if (m_title == value)
                {
                    return;
                }

                m_title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => m_outlookCalendars;
            set
            {
                if (m_outlookCalendars == value)
                {
                    return;
                }

                m_outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => m_connectionStatusVisible;
            set
            {
                if (m_connectionStatusVisible == value)
                {
                    return;
                }

                m_connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => m_error;
            set
            {
                if (m_error == value)
                {
                    return;
                }

                m_error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Has no backing field, and the OutlookCalendars setter does not raise a change for it, so
        /// OnViewLoaded raises it by name after loading. It is false while the list is null or
        /// holds zero or one folders.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null ? OutlookCalendars.Count > 1 : false;

        public bool UseCategories
        {
            get => m_useCategories;
            set
            {
                if (m_useCategories == value)
                {
                    return;
                }

                m_useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            m_timelineFactory = timelineFactory;
            m_timelineEntityFactory = timelineEntityFactory;
            m_globalAppSettings = globalAppSettings;

            // Defaults for a new timeline; OnViewLoaded overwrites them when State holds an edited
            // timeline.
            Name = Translation.Current["OutlookCalendar"];
            Title = Translation.Current["OutlookCalendar"];
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If reading the folders fails, the error is shown and the page closes with
                // Cancel. The early return skips the code below, which needs the list to be
                // loaded.
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(d => new OutlookCalendarModelItem()
                {
                    OutlookCalendarFolder = d
                }).ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // A lone folder is checked in advance so the user can go on without ticking it.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // Folders whose Id matches a stored calendar id are checked. Stored calendars with no
            // matching folder get no item, so saving drops them.
            if (State.EditedTimeline != null)
            {
                foreach (var outlookCalendar in OutlookCalendars)
                {
                    if (((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(d => d.OutlookCalendarId == outlookCalendar.OutlookCalendarFolder.Id))
                    {
                        outlookCalendar.IsChecked = true;
                    }
                }

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["OutlookCalendar"] : State.EditedTimeline.DisplayName;
                // The stored interval is shown in seconds, so a two-minute interval appears as
                // "120".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // OnNextClicked reads bound properties and sets them, so Dispatcher.Invoke runs it on
            // the UI thread. The pool thread waits for it and returns its result.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(OnNextClicked));
        }

        private int GetOutlookCalendarColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                // When editing, a calendar keeps its stored color; other calendars get the fixed
                // default RGB(134, 161, 182). If two stored entries share an id, SingleOrDefault
                // throws, and TryAddTimeline's catch stores that as Error.
                var existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == id);

                if (existingOutlookCalendar != null)
                {
                    return existingOutlookCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(134, 161, 182);
        }

        private bool TryAddTimeline()
        {
            try
            {
                // With nothing checked this returns false without setting Error, and OnNextClicked
                // still shows the connection status.
                if (!OutlookCalendars.Where(d => d.IsChecked).ToList().Select(d => new OutlookCalendar()
                {
                    Name = d.OutlookCalendarFolder.Name,
                    OutlookCalendarId = d.OutlookCalendarFolder.Id,
                    Color = GetOutlookCalendarColor(d.OutlookCalendarFolder.Id)
                }).Any())
                {
                    return false;
                }

                OutlookCalendarTimeline outlookCalendarTimeline;

                if (State.EditedTimeline == null)
                {
                    // A new timeline comes from the factory and is cast to the Outlook type; its
                    // source type name is also set directly.
                    outlookCalendarTimeline = (OutlookCalendarTimeline)m_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                    outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                // An empty title falls back to the "OutlookCalendarTitle" translation, not the
                // "OutlookCalendar" one used as the default.
                outlookCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendarTitle"] : Title;
                // "300" becomes five minutes, and empty text becomes 60 seconds. By this point
                // OnNextClicked has already replaced text that int.Parse would reject.
                outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                outlookCalendarTimeline.SourceAddress = "";
                outlookCalendarTimeline.UseCategories = UseCategories;

                // This replaces the timeline's calendar list with the checked folders only,
                // keeping existing colors through GetOutlookCalendarColor.
                outlookCalendarTimeline.OutlookCalendars = OutlookCalendars.Where(d => d.IsChecked).ToList().Select(d => new OutlookCalendar()
                {
                    Name = d.OutlookCalendarFolder.Name,
                    OutlookCalendarId = d.OutlookCalendarFolder.Id,
                    Color = GetOutlookCalendarColor(d.OutlookCalendarFolder.Id)
                }).ToList();

                // Imports events from today's date to tomorrow's for the selected calendars, using
                // entity factories bound to this timeline and the day-start shift from the
                // settings snapshot. An exception here jumps to the catch, so the timeline is
                // neither added nor updated.
                OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    UseCategories,
                    () => m_timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => m_timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    m_globalAppSettings.GetSnapshot().GetDayStartShift());

                // A new timeline is added to State, and an edited one is written back.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(outlookCalendarTimeline);
                }
                else
                {
                    State.UpdateTimeline(outlookCalendarTimeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is kept for the view, and false keeps the wizard on this page.
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// This is the only page of the wizard, so there is no next page and IsLastPage is true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        private bool OnNextClicked()
        {
            // Blank or non-integer text is reset to "60" before TryAddTimeline runs, so its
            // int.Parse gets a valid number. The parsed value is not used here.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int updateInterval))
            {
                UpdateInterval = "60";
            }

            if (TryAddTimeline())
            {
                return true;
            }
            else
            {
                // Any false result, including when no calendar is checked, shows the connection
                // status and blocks moving on.
                ConnectionStatusVisible = true;
                return false;
            }
        }
    }
}
