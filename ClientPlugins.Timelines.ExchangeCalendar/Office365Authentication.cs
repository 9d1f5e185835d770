/*
 * Gets Microsoft Graph tokens through MSAL and keeps the serialized token cache in memory between
 * calls. RefreshTokenSilentlyAsync first loads the cache saved in Office365Credentials, then
 * either forces interactive sign-in or tries a silent refresh, switching to interactive sign-in
 * when MSAL requires user interaction. Either way the result and the updated cache, tagged MsalV3,
 * go back to Office365Credentials.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    const string _modernCacheFormat = "MsalV3";

    readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Serialized cache shared by both handlers; null until loaded from the credentials or written
    /// after a change.
    /// </summary>
    byte[]? _tokenCache;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    void BeforeCacheAccess(TokenCacheNotificationArgs args)
    {
        if (_tokenCache != null)
        {
            try
            {
                // Tries the MsalV3 layout first and, if that throws, retries the bytes as ADAL v3;
                // a second failure is only logged.
                args.TokenCache.DeserializeMsalV3(_tokenCache, false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                try
                {
                    args.TokenCache.DeserializeAdalV3(_tokenCache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    void AfterCacheAccess(TokenCacheNotificationArgs args)
    {
        // Copies the cache only when MSAL changed it, so read-only accesses keep the current
        // bytes.
        if (args.HasStateChanged)
        {
            _tokenCache = args.TokenCache.SerializeMsalV3();
        }
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        IPublicClientApplication app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // Only an after-access handler is set, so interactive sign-in starts without the saved
        // cache and just captures what it writes.
        app.UserTokenCache.SetAfterAccess(AfterCacheAccess);

        AuthenticationResult authenticationResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(authenticationResult, _tokenCache, _modernCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            _tokenCache = _globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Must be set before GetAccountsAsync, which reads the cache to find the account, and
            // before the token is acquired, so the refreshed cache reaches _tokenCache.
            app.UserTokenCache.SetBeforeAccess(BeforeCacheAccess);
            app.UserTokenCache.SetAfterAccess(AfterCacheAccess);

            // With no cached account FirstOrDefault gives null and MSAL throws
            // MsalUiRequiredException, which the catch turns into interactive sign-in.
            var authenticationResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault()).ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authenticationResult, _tokenCache, _modernCacheFormat);
        }
        catch (Exception ex)
        {
            // Other errors, including those from the forced sign-in above, are logged and
            // swallowed; an error from the sign-in started here reaches the caller.
            if (ex is MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
