using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Office365Calendar
{
    /// <summary>The timeline properties of a legacy Exchange timeline, which signs in with e-mail and password.</summary>
    public static class ExchangeCalendarPropertyKeys
    {
        public const string EmailPropertyKey = "Email";
        public const string PasswordPropertyKey = "Password";
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The colour of a calendar that has none of its own.</summary>
        public static int Get() => ColorHelper.RgbValuesToColor(0, 120, 212);
    }
}
