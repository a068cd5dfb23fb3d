/*
 * Holds the shapes that the Graph JSON is read into: calendars, calendar items with zoned start
 * and end times, a location, the mailbox time zone, and a calendar paired with its items.
 * Properties without an attribute are matched by name under the reader's web defaults, so, for
 * example, Id takes the JSON id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>"#RRGGBB", or empty where the calendar has no colour of its own.</summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class Office365CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public bool IsAllDay { get; set; }

        public Office365DateTimeTimeZone Start { get; set; }

        public Office365DateTimeTimeZone End { get; set; }

        public Office365Location Location { get; set; }

        public List<string> Categories { get; set; }
    }

    /// <summary>A time as the clock shows it in the named time zone.</summary>
    public class Office365DateTimeTimeZone
    {
        /// <summary>
        /// The JSON value has no offset, so the deserialized kind is Unspecified, and
        /// CalendarItemService pairs it with TimeZone to place it in time.
        /// </summary>
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class CalendarWithItems
    {
        /// <summary>
        /// Keeps the given array itself, without copying it, so later changes to that array show
        /// through Items.
        /// </summary>
        public CalendarWithItems(Office365CalendarData calendarData, Office365CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public Office365CalendarItem[] Items { get; }
    }
}
