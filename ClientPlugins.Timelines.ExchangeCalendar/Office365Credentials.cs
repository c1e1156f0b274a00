/*
 * Holds an Office 365 access token with its UTC expiry, account email and serialized token cache.
 * It is filled by the four-argument constructor, from an authentication result, or from strings
 * and arrays stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        /// <summary>
        /// Only the two Set methods assign this; the four-argument constructor leaves it null.
        /// </summary>
        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(
            DateTimeOffset validUntilUtc,
            string accessToken,
            string email,
            byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// All properties keep their defaults until a Set method runs.
        /// </summary>
        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(Microsoft.Identity.Client.AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so the stored value matches the property's UTC
            // meaning.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();

            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // A timeline string that cannot be parsed becomes the earliest possible expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte, one by one, into a new array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
