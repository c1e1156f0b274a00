namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        // The Client ID is used by the application to uniquely identify itself to the v2.0 authentication endpoint.
        public const string ClientId = "<your-client-id>";

        #region Scopes (common)
        /// <summary>
        /// Delegated Graph scopes; openid and profile make the result carry the signed-in account.
        /// </summary>
        public static string[] GraphScopes = { "User.Read", "Calendars.Read", "openid", "profile" };
        #endregion

        /// <summary>
        /// Loopback redirect used by the desktop interactive flow.
        /// </summary>
        public const string ReplyUri = "http://localhost";
    }
}
