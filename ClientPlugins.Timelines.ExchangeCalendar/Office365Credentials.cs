/*
 * Holds an Office 365 access token, its expiry, the account email and a serialized token cache. It
 * is filled by a constructor, from a Microsoft Identity AuthenticationResult, or from an
 * ExchangeCalendarTimeline; private setters keep changes to these members.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        /// <summary>
        /// SerializedTokenCacheFormat stays null here, and validUntilUtc is stored as given,
        /// without UTC conversion.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            this.ExpiresOn = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        internal DateTimeOffset ExpiresOn { get; private set; }

        internal string? AccessToken { get; private set; }

        internal string? Email { get; private set; }

        internal byte[]? SerializedTokenCache { get; private set; }

        internal string? SerializedTokenCacheFormat { get; private set; }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
            string serializedTokenCacheFormat)
        {
            // The offset is normalized to zero; the instant itself is unchanged.
            this.ExpiresOn = authResult.ExpiresOn.ToUniversalTime();
            this.AccessToken = authResult.AccessToken;
            this.Email = authResult.Account.Username;
            this.SerializedTokenCache = serializedTokenCache;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Email is not set here, so it keeps any earlier value.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // A malformed string falls back to DateTimeOffset.MinValue instead of throwing.
                this.ExpiresOn = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                this.ExpiresOn = DateTimeOffset.MinValue;
            }

            this.AccessToken = timeline.AccessToken;

            // Each stored element is cast to byte to rebuild the cache array.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(num => (byte)num).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
