namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// Permission scopes required by the Graph SDK
        /// </summary>
        public static string[] GraphScopes = new string[] {"Calendars.Read.Shared", "User.Read", "openId", "offline_access" };
    }
}
