/*
 * Converts the OIDC client's sign-in and token-refresh results into the app's Credentials object.
 * Missing tokens become empty strings, and the error code and description are folded into one
 * Error string.
 */
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using System.Linq;

namespace Selvaro.Authentication;

public static class OidcClientExtensions
{
    public static Credentials ToCredentials(this LoginResult? loginResult)
    {
        // A failed or cancelled sign-in has no user and no tokens: only its error is carried.
        if (loginResult == null || loginResult.IsError)
        {
            // A null result gets a fixed message. Otherwise the error and description are joined
            // by a space and trimmed, so a null description leaves just the error code.
            return new Credentials { Error = loginResult == null ? "No sign-in result" : $"{loginResult.Error} {loginResult.ErrorDescription}".Trim() };
        }

        // UserName is the first preferred_username claim, or empty when there is no user or no
        // such claim. Error keeps its default here.
        return new Credentials
        {
            AccessToken = loginResult.AccessToken ?? string.Empty,
            IdentityToken = loginResult.IdentityToken ?? string.Empty,
            RefreshToken = loginResult.RefreshToken ?? string.Empty,
            AccessTokenExpiration = loginResult.AccessTokenExpiration,
            UserName = loginResult.User?.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty
        };
    }

    public static Credentials ToCredentials(this RefreshTokenResult refreshTokenResult)
    {
        // Unlike the login overload, this one does not check for null, and it copies tokens even
        // from a failed result. Error is empty on success.
        return new Credentials
        {
            AccessToken = refreshTokenResult.AccessToken ?? string.Empty,
            IdentityToken = refreshTokenResult.IdentityToken ?? string.Empty,
            RefreshToken = refreshTokenResult.RefreshToken ?? string.Empty,
            AccessTokenExpiration = refreshTokenResult.AccessTokenExpiration,
            Error = refreshTokenResult.IsError ? $"{refreshTokenResult.Error} {refreshTokenResult.ErrorDescription}".Trim() : string.Empty,
        };
    }
}
