using System;
using Finkit.ManicTime.Shared.Time;

namespace ManicTime.Office365Calendar
{
    /// <summary>The local time range that one synchronisation covers.</summary>
    public class SyncSession
    {
        public DateTime From { get; private set; }

        public DateTime To { get; private set; }

        public void UpdateFrom(DateTime from) => From = from;

        /// <summary>From the start of the user's day on that date.</summary>
        public void UpdateFrom(DateTime date, DayStartShift dayStartShift) => From = date.Add(dayStartShift);

        public void UpdateTo(DateTime to) => To = to;

        /// <summary>To the start of the user's day on that date.</summary>
        public void UpdateTo(DateTime date, DayStartShift dayStartShift) => To = date.Add(dayStartShift);
    }
}
