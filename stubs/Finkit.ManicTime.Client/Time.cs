// Stand-in for the host program's SDK: local dates, the day-start shift and the clock.
using System;

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How far after midnight the user's day starts.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan offset;

        public DayStartShift(TimeSpan offset) => this.offset = offset;

        public static implicit operator TimeSpan(DayStartShift shift) => shift.offset;
    }

    /// <summary>A local date is a day number: whole days since 0001-01-01.</summary>
    public static class LocalDateConverter
    {
        public static int ToLocalDate(DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerDay);

        /// <summary>The ticks of the date's midnight.</summary>
        public static long ConvertToLocalDateTime(int localDate) => localDate * TimeSpan.TicksPerDay;

        /// <summary>The moment the day starts, shifted.</summary>
        public static DateTime AsStartDateTime(this int localDate, TimeSpan dayStartShift) =>
            new DateTime(ConvertToLocalDateTime(localDate)).Add(dayStartShift);

        /// <summary>The day's last moment, shifted.</summary>
        public static DateTime AsEndDateTime(this int localDate, TimeSpan dayStartShift) =>
            (localDate + 1).AsStartDateTime(dayStartShift).AddTicks(-1);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DateTimeHelper
    {
        /// <summary>The time with the day-start shift taken off, as midnight-based calendars count it.</summary>
        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift) => dateTime - dayStartShift;

        /// <summary>The date of the (shifted) day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) => (dateTime - dayStartShift).Date;

        /// <summary>The date of a time given without a day-start shift, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime dateTime) => dateTime.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockExtensions
    {
        /// <summary>The time in the clock's (this machine's) time zone; a time of unspecified kind counts as UTC.</summary>
        public static DateTime ToClockLocalTime(this DateTime dateTime) => dateTime.ToLocalTime();
    }
}
