/*
 * Turns a timeline's calendar entries into activity records for a requested period, using either a
 * legacy Exchange web service account or an Office 365 connection. The public entry point picks
 * the source from the timeline's stored properties and fetches items over a window widened on both
 * sides. It then hands the items to one of two converters. Each converter filters items against
 * the period, builds a display name from subject, location and categories, attaches a group and
 * sets start and end times. All-day items are kept only when they start at the shifted period
 * start, and they then cover the whole period as inactive activities.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// The legacy path needs both the email and the password properties. If either is missing,
        /// the code falls through to the access token check, and with no token it throws, so such a
        /// timeline never yields an empty array.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            // legacy
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue(ExchangeCalendarPropertyKeys.PasswordPropertyKey, out var passwordObject))
            {
                if (timeline.Properties.TryGetValue(ExchangeCalendarPropertyKeys.EmailPropertyKey, out var emailObject))
                {
                    var password = (string)passwordObject;
                    var email = (string)emailObject;

                    // The fetch window is widened by DaysToAdd days before from and after to, and
                    // the converter narrows the items back to the period. The stored password
                    // passes through decryptPassword before use.
                    IEnumerable<CalendarItemType> items = ExchangeCalendarService.GetCalendarItems(email, decryptPassword(password), from.AddDays(-ExchangeCalendarPluginConstants.DaysToAdd), to.AddDays(ExchangeCalendarPluginConstants.DaysToAdd));

                    return GetExchangeCalendarItems(getNewActivity,
                        getNewGroup,
                        items.ToArray(),
                        from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Both asynchronous calls are waited on with Result, so this method blocks its
                // caller until the Office 365 requests finish, and their failures surface as
                // exceptions here.
                var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-ExchangeCalendarPluginConstants.DaysToAdd), to.AddDays(ExchangeCalendarPluginConstants.DaysToAdd), timeline).ToArrayAsync().Result;
                var timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;

                // When the timeline has no selected calendars, the last argument is true and items
                // go into default "Calendar" groups instead of per-calendar groups.
                return GetOffice365EventItems(getNewActivity,
                    getNewGroup,
                    calendarsWithItems,
                    from, to, dayStartShift,
                    timezone,
                    timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("Access token is null. Please try to log in again.");
        }

        private static Activity[] GetOffice365EventItems(Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarWithItems[] calendarsWithItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift,
            Office365TimeZone timeZone,
            bool removeCalendarGroup)
        {
            var activities = new List<Activity>();

            // The timezone id from the mailbox settings must be an id the system recognises. It
            // becomes the TimeZoneInfo that GetTimes receives.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

            foreach (var calendar in calendarsWithItems)
            {
                // A new group is requested for every calendar, even in the default case, where
                // each one gets the same "Calendar" source id and name.
                var group = removeCalendarGroup ? getNewGroup().SetupAsDefaultRootGroup() : getNewGroup().AsColor32Group(calendar.CalendarData.Name, calendar.CalendarData.Color);

                foreach (var item in calendar.Items)
                {
                    if (item.IsAllDay)
                    {
                        // An all-day item is kept only if its start equals the shifted period
                        // start. All-day events on neighbouring days, which the widened fetch
                        // window pulls in, are dropped.
                        if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        {
                            continue;
                        }
                    }

                    var times = CalendarItemService.GetTimes(item, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    // A null result from GetTimes skips a timed item. All-day items go on
                    // regardless, because their times come from the period.
                    if (item.IsAllDay == false && times == null)
                    {
                        continue;
                    }

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    // The display name is the subject, then the location and the categories in
                    // parentheses when present. For example, "Standup", "Room 1" and categories
                    // "Blue" and "Work" give "Standup (Room 1) (Blue, Work)".
                    activity.DisplayName = item.Subject +
                                    ((item.Location?.DisplayName is { } locationDisplayName && string.IsNullOrEmpty(locationDisplayName) == false)
                                        ? $" ({item.Location.DisplayName})"
                                        : string.Empty) +
                                    ((item.Categories is { } categories && item.Categories.Count > 0)
                                        ? $" ({string.Join(", ", item.Categories)})"
                                        : string.Empty);

                    var exchangeCalendarItemSubject = item.Subject;
                    activity.Group = group;
                    activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, exchangeCalendarItemSubject);
                    activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, exchangeCalendarItemSubject);

                    if (item.IsAllDay)
                    {
                        // An all-day item spans the whole from..to period and is marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }

                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Sets up the group used when no calendars are selected: source id and name "Calendar" in
        /// light grey 230,230,230.
        /// </summary>
        private static Group SetupAsDefaultRootGroup(this Group group)
        {
            group.SourceId = "Calendar";
            group.DisplayName = "Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(230, 230, 230);
            return group;
        }

        private static Group AsColor32Group(this Group group, string sourceIdAndDisplayName, string color32)
        {
            group.SourceId = sourceIdAndDisplayName;

            group.DisplayName = sourceIdAndDisplayName;
            group.DisplayKey = group.DisplayName;

            // Without a calendar color, the same light grey as the default group is used. Because
            // the calendar name doubles as the source id, two calendars with the same name share a
            // source id.
            group.Color = color32 != null ? color32.ToRgb() : ColorHelper.RgbValuesToColor(230, 230, 230);

            return group;
        }

        /// <summary>
        /// Unlike the Office 365 path, every legacy item shares the single "Calendar" group that is
        /// created once below.
        /// </summary>
        private static Activity[] GetExchangeCalendarItems(Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] newCalendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var calendarGroup = getNewGroup();
            calendarGroup.Color = ColorHelper.RgbValuesToColor(230, 230, 230);
            calendarGroup.SourceId = "Calendar";
            calendarGroup.DisplayName = "Calendar";
            calendarGroup.DisplayKey = calendarGroup.DisplayName;

            var returnActivities = new List<Activity>();

            foreach (var calendarItem in newCalendarItems)
            {
                if (calendarItem.IsAllDayEvent)
                {
                    // Same all-day rule as the Office 365 path, but here the item start is
                    // compared after conversion to clock local time.
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
                    {
                        continue;
                    }
                }
                else if (calendarItem.End.ToClockLocalTime() <= from || calendarItem.Start.ToClockLocalTime() >= to)
                {
                    // Reached for timed items that end at or before from or start at or after to.
                    // Touching a period boundary exactly does not count as overlap.
                    continue;
                }

                var sourceData = getNewActivity();
                sourceData.SourceId = calendarItem.ItemId.Id;

                sourceData.DisplayName = calendarItem.Subject +
                                         (string.IsNullOrEmpty(calendarItem.Location) ? string.Empty : $" ({calendarItem.Location})") +
                                         ((calendarItem.Categories != null && calendarItem.Categories.Length > 0) ? $" ({string.Join(", ", calendarItem.Categories)})" : string.Empty);

                var exchangeCalendarItemSubject = calendarItem.Subject;
                sourceData.Group = calendarGroup;
                sourceData.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(sourceData.DisplayName, exchangeCalendarItemSubject);
                sourceData.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(sourceData.DisplayName, exchangeCalendarItemSubject);

                if (calendarItem.IsAllDayEvent)
                {
                    sourceData.StartTime = from;
                    sourceData.EndTime = to;
                    sourceData.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the period. For example, with from 08:00, to
                    // 12:00 and an item from 07:30 to 09:00, the activity runs from 08:00 to
                    // 09:00.
                    sourceData.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
                    sourceData.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
                }

                returnActivities.Add(sourceData);
            }

            return returnActivities.ToArray();
        }
    }
}
