/*
 * Obtains Microsoft Graph tokens through MSAL and passes each result, with the serialized token
 * cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync copies the stored cache
 * bytes into _serializedCache, a before-access callback loads them into a new client so a cached
 * account can be found, and an after-access callback writes the cache back into that field
 * whenever MSAL changes it. When silent acquisition needs the user, or the caller asks for it,
 * AuthenticateAsync runs interactive sign-in instead.
 */
using System;

using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Microsoft.Identity.Client;

using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Shared by the callbacks and the credentials hand-off; because the class is registered as
        /// a singleton, the value also persists from one call to the next.
        /// </summary>
        private byte[] _serializedCache;

        private const string MsalCacheSerializationFormat = "MsalV3";

        /// <summary>
        /// Constructor
        /// </summary>
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously

        /// <summary>
        /// Authenticates interactively and stores the result in global credentials
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            IPublicClientApplication pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Only an after-access callback is set, so this client starts with an empty cache; the
            // callback captures the new tokens before SetGlobalCredentials reads the field.
            pca.UserTokenCache.SetAfterAccess(TokenCacheNotification);

            AuthenticationResult result = await pca
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(result, _serializedCache, MsalCacheSerializationFormat);
        }

        /// <summary>
        /// Refreshes the token silently, or interactively when requested or required
        /// </summary>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            // Has to come before any cache access, because CacheBeforeAccessNotification reads
            // this field.
            _serializedCache = _globalCredentials.SerializedTokenCache;
            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    IPublicClientApplication pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                        .WithRedirectUri(AuthenticationConstants.ReplyUri)
                        .Build();

                    pca.UserTokenCache.SetBeforeAccess(CacheBeforeAccessNotification);
                    var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);

                    pca.UserTokenCache.SetAfterAccess(TokenCacheNotification);


                    // With an empty cache FirstOrDefault yields null, and MSAL answers a null
                    // account with MsalUiRequiredException, which the catch below turns into
                    // interactive sign-in.
                    var result = await pca
                        .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                        .ExecuteAsync(cancellationToken);

                    _globalCredentials.SetGlobalCredentials(result, _serializedCache, MsalCacheSerializationFormat);

                    pca = null;
                }
            }
            catch (Exception exception)
            {
                // Any other failure, cancellation included, is only logged, so the method
                // completes without new credentials; an exception thrown by AuthenticateAsync here
                // is not caught.
                if (exception is MsalUiRequiredException)
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    ApplicationLog.WriteError(exception);
            }
        }
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously			

        /// <summary>
        /// Deserializes the stored cache before access
        /// </summary>
        private void CacheBeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_serializedCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(_serializedCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        // If the bytes fit neither format, both errors are logged and the cache
                        // stays empty, so the silent path ends in interactive sign-in.
                        args.TokenCache.DeserializeAdalV3(_serializedCache);
                    }
                    catch (Exception adalEx)
                    {
                        ApplicationLog.WriteError(adalEx);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the serialized cache up to date
        /// </summary>
        private void TokenCacheNotification(TokenCacheNotificationArgs args)
        {
            // Accesses that change nothing leave the previous bytes in place.
            if (args.HasStateChanged)
                _serializedCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
