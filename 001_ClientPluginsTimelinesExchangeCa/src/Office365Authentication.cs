/*
 * Gets Microsoft Graph tokens through MSAL and passes each result, together with the serialized
 * token cache, to the shared Office365Credentials. The interactive path signs the user in. The
 * silent path loads the stored cache into a new client, takes the first cached account and
 * acquires a token without UI, falling back to interactive sign-in when MSAL reports that UI is
 * required. The cacheBytes field is the state the steps share: it is seeded from the credentials,
 * loaded by the before-access callback and replaced by the after-access callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        /// <summary>
        /// Latest serialized cache, kept so it can be saved with the credentials after each
        /// acquisition.
        /// </summary>
        private byte[] cacheBytes;

        /// <summary>
        /// Label stored with the cache bytes; it matches CacheChanged, which serializes only in
        /// MSAL v3 form.
        /// </summary>
        const string IdentityFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        /// <summary>
        /// Authenticate with credentials
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var clientApplication = PublicClientApplicationBuilder
             .Create(AuthenticationConstants.ClientId)
             .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
             .WithRedirectUri(AuthenticationConstants.ReplyUri)
             .Build();

            // The callback is hooked before acquisition so that cacheBytes already holds the new
            // token's cache when it is handed to the credentials below. No before-access hook is
            // set here, so this client starts with an empty cache.
            clientApplication.UserTokenCache.SetAfterAccess(CacheChanged);

            var authenticationResult = await clientApplication
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            globalCredentials.SetGlobalCredentials(authenticationResult, cacheBytes, IdentityFormat);
        }

        /// <summary>
        /// Authenticate without credentials (silent)
        /// </summary>
        /// <param name="shouldAuthenticate"><code>true</code> if full authentication should be done if needed, <code>false</code> otherwise.</param>
        /// <param name="cancellationToken">cancellation token</param>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // The stored cache is read first so that the before-access callback can
                // deserialize it. If no cache change happens, the old bytes are saved again
                // unchanged.
                cacheBytes = globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var clientApplication = PublicClientApplicationBuilder
                       .Create(AuthenticationConstants.ClientId)
                       .WithRedirectUri(AuthenticationConstants.ReplyUri)
                       .Build();

                    clientApplication.UserTokenCache.SetBeforeAccess(TokenCacheBeforeAccess);
                    IEnumerable<IAccount> accounts = await clientApplication.GetAccountsAsync().ConfigureAwait(false);
                    // This is hooked only after the account lookup, so only the silent acquisition
                    // can replace cacheBytes.
                    clientApplication.UserTokenCache.SetAfterAccess(CacheChanged);
                    // With an empty cache the account is null. An MsalUiRequiredException raised
                    // by this call is caught below.
                    AuthenticationResult authenticationResult = await clientApplication
                        .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                        .ExecuteAsync(cancellationToken);

                    globalCredentials.SetGlobalCredentials(authenticationResult, cacheBytes, IdentityFormat);
                }
            }
            catch (MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Other failures are logged and swallowed, so the credentials stay unchanged and
                // the caller gets no exception.
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Load the cache from the stored credentials
        /// </summary>
        /// <param name="args">TokenCacheNotificationArgs</param>
        private void TokenCacheBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (cacheBytes != null)
            {
                try
                {
                    // Passing false merges the bytes into whatever the cache already holds instead
                    // of clearing it first.
                    args.TokenCache.DeserializeMsalV3(cacheBytes, shouldClearExistingCache: false);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    // might be in ADALV3 format:
                    try
                    {
                        // Second attempt, in the older format. If this also fails, both errors are
                        // logged and the cache stays empty.
                        args.TokenCache.DeserializeAdalV3(cacheBytes);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// The cache changed, keep its serialized state
        /// </summary>
        /// <param name="args">TokenCacheNotificationArgs</param>
        private void CacheChanged(TokenCacheNotificationArgs args)
        {
            // The serialized bytes are replaced only when the cache actually changed.
            if (args.HasStateChanged)
            {
                cacheBytes = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
