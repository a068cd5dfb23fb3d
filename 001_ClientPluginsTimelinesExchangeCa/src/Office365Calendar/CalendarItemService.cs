/*
 * Converts an Office 365 calendar item's start and end from each time's own zone into a target
 * zone, then clips them to the from–to range, giving null for an item wholly outside that range.
 */
using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarItemTimes
    {
        public CalendarItemTimes(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }

    public static class CalendarItemService
    {
        /// <summary>The item's start and end in the time zone, clipped to from–to; null where it lies outside.</summary>
        public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = InTimeZone(item.Start, timeZone);
            var end = InTimeZone(item.End, timeZone);
            // Touching items count as outside, so an item that ends exactly at from, or starts
            // exactly at to, gives null.
            if (end <= from || start >= to)
            {
                return null;
            }

            // For example, an item from 09:00 to 11:00, with from at 10:00 and to at 12:00,
            // becomes 10:00–11:00.
            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        private static DateTime InTimeZone(Office365DateTimeTimeZone time, TimeZoneInfo timeZone)
        {
            // A missing or empty zone name is read as UTC, and an id that the system does not know
            // makes FindSystemTimeZoneById throw.
            var sourceTimeZone = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(time.TimeZone) ? "UTC" : time.TimeZone);
            // The kind is set to Unspecified because ConvertTime throws when a Local or Utc kind
            // disagrees with the source zone.
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), sourceTimeZone, timeZone);
        }
    }
}
