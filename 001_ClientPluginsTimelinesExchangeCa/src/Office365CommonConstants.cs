/*
 * Holds the default interval between updates in seconds, here 300, or five minutes.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class Office365CommonConstants
    {
        public const int DefaultUpdateIntervalInSeconds = 300;
    }
}
