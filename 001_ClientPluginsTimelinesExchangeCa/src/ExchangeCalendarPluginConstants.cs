namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginConstants
    {
        /// <summary>Days fetched beyond each side of the range, so that time-zone shifts lose no item.</summary>
        public const int DaysToAdd = 1;

        public const string SourceTypeName = "CyveTor/ExchangeCalendar";
        public const string TimelineTypeName = "CyveTor/ExchangeCalendar";
    }
}
