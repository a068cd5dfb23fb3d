/*
 * Turns Google Calendar events into ManicTime activities for a time range. GetEvents waits
 * synchronously for GoogleCalendarService, then builds one group per returned calendar and one
 * activity per kept event, and links each activity to its calendar's group. All-day events are
 * kept only if they overlap the range in day-start-shifted terms, and they then cover the whole
 * range as inactive entries. Timed events are clipped to the range. The caller's factories decide
 * which group and activity objects are produced.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Blocks on Result, so the service call completes on the calling thread, and a failed
            // service task surfaces as an AggregateException.
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendarEvents =>
            {
                var group = createGroup();

                group.DisplayName = calendarEvents.Title;
                group.Color = calendarEvents.Color;
                // DisplayKey copies the calendar title, so two calendars with the same title share
                // a display key.
                group.DisplayKey = group.DisplayName;
                group.SourceId = calendarEvents.Id;

                // Read from the current global settings once per calendar and used by the all-day
                // overlap test below.
                var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

                return calendarEvents.CalendarEvents.Where(calendarEvent =>
                {
                    if (calendarEvent.IsAllDay)
                    {
                        // An all-day event is kept when it ends strictly after the start date of
                        // from and starts on or before the start date of to. Because the first
                        // comparison is strict, an event whose converted end equals that start is
                        // dropped.
                        if ((calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift)) &&
                            (calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() <= to.AsStartDate(dayStartShift)))
                        {
                            return true;
                        }
                    
                        return false;
                    }

                    // Timed events always pass the filter; they are clipped to the range further
                    // down.
                    return true;
                })
                            .Select(calendarEvent =>
                            {
                                var activity = createActivity();

                                // The calendar id prefix keeps source ids apart when different
                                // calendars use the same event id; for example, calendar A with
                                // event 7 gives A___7.
                                activity.SourceId = group.SourceId + "___" + calendarEvent.Id;
                                activity.DisplayName = calendarEvent.Summary +
                                                       (!string.IsNullOrEmpty(calendarEvent.Location)
                                                           ? $" ({calendarEvent.Location})"
                                                           : ""
                                                       );

                                activity.Group = group;

                                if (calendarEvent.IsAllDay)
                                {
                                    // An all-day event is stretched over the whole requested range
                                    // instead of its own dates and marked inactive.
                                    activity.StartTime = from;
                                    activity.EndTime = to;
                                    activity.IsActive = false;
                                }

                                else
                                {
                                    // Clips to the range: with a range of 08:00–18:00, an event
                                    // from 07:00 to 09:00 becomes 08:00–09:00, and one from 17:00
                                    // to 19:00 becomes 17:00–18:00.
                                    activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;

                                    activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                                }

                                var description = calendarEvent.Description;

                                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                                return activity;

                            });
            }).ToArray();


        }

    }
}
