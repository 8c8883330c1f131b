/*
 * Runs sign-in, sign-out and token refresh against an OpenID Connect authority, building a new
 * OidcClient for each call from the constructor's settings. Authenticate and RefreshToken log any
 * thrown exception and return it as Credentials whose Error holds the exception text, so callers
 * check Error instead of catching. Logout has no catch, so its exceptions reach the caller. A
 * refresh that reports an error also writes short forms of the current user's tokens and the
 * server's error to Crashlytics.
 */
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Plugin.Firebase.Crashlytics;
using System.Threading.Tasks;
using Selvaro.Model.SQL;

namespace Selvaro.Authentication;

public class OidcIdentityService
{
    private readonly string _authorityUrl;
    private readonly string _clientId;
    private readonly string _redirectUrl;
    private readonly string _postLogoutRedirectUrl;
    private readonly string _scope;

    public OidcIdentityService(string clientId, string redirectUrl, string postLogoutRedirectUrl, string scope, string authorityUrl)
    {
        _authorityUrl = authorityUrl;
        _clientId = clientId;
        _redirectUrl = redirectUrl;
        _postLogoutRedirectUrl = postLogoutRedirectUrl;
	    _scope = scope;
    }

    /// <summary>
    /// True when the given URL differs from the authority this instance was built with, by exact
    /// case-sensitive string comparison.
    /// </summary>
    public bool HasURLChanged(string url)
    {
        return _authorityUrl != url;
    }

    /// <summary>
    /// A non-empty userName is sent as login_hint to prefill the sign-in page, and a non-empty
    /// idTokenToLogout is sent as id_token_hint.
    /// </summary>
    public async Task<Credentials> Authenticate(string? userName = null, string? idTokenToLogout = null)
    {
        try
        {
            var client = CreateOidcClient();
            LoginRequest request = new LoginRequest();
            if (!string.IsNullOrEmpty(userName))
                request.FrontChannelExtraParameters.Add("login_hint", userName);
            request.FrontChannelExtraParameters.Add("display", "mobile");
            // prompt=login asks the authority to show its sign-in page even when a session already
            // exists.
            request.FrontChannelExtraParameters.Add("prompt", "login");
            if (!string.IsNullOrEmpty(idTokenToLogout))
                request.FrontChannelExtraParameters.Add("id_token_hint", idTokenToLogout);
            // LoginAsync opens the browser through WebAuthenticatorBrowser and returns a
            // LoginResult, which the extension method turns into Credentials.
            var result = await client.LoginAsync(request);
            return result.ToCredentials();
        }
        catch (Exception e)
        {
            App.Log(e);
            var credentials = new Credentials();
            credentials.Error = e.ToString();
            return credentials;
        }
    }

    public async Task<LogoutResult> Logout(string identityToken)
    {
        var client = CreateOidcClient();

        return await client.LogoutAsync(new LogoutRequest { IdTokenHint = identityToken });
    }

    public async Task<Credentials> RefreshToken(string refreshToken)
    {
        try
        {
            var client = CreateOidcClient();
            RefreshTokenResult result = await client.RefreshTokenAsync(refreshToken);
            // The user lookup and Crashlytics logging happen only when the result carries an
            // error, and are skipped if there is no current user.
            if (result.Error != null)
            {
                // log current user token details for debugging
                var userDetail = App.UserManager.GetCurrentUser();
                if (userDetail != null)
                {
                    CrossFirebaseCrashlytics.Current.Log("access token: " + userDetail.AccessTokenShort + ", refresh token: " + userDetail.RefreshTokenShort);
                    CrossFirebaseCrashlytics.Current.Log("Error: " + result.Error + ", Description: " + result.ErrorDescription);
                }
            }
            return result.ToCredentials();
        }
        catch (Exception e)
        {
            App.Log(e);
            var credentials = new Credentials();
            credentials.Error = e.ToString();
            return credentials;
        }
    }

    private OidcClient CreateOidcClient()
    {
        // The offline_access scope is what requests the refresh token that RefreshToken later
        // exchanges.
        var options = new OidcClientOptions
        {
            Authority = _authorityUrl,
            ClientId = _clientId,
            Scope = "openid profile thinclientapi offline_access",
            RedirectUri = _redirectUrl,
            PostLogoutRedirectUri = _postLogoutRedirectUrl,
            Browser = new WebAuthenticatorBrowser(),
        };

        return new OidcClient(options);
    }
}
