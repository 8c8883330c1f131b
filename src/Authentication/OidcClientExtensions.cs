using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using System.Linq;

namespace Selvaro.Authentication;

public static class OidcClientExtensions
{
    public static Credentials ToCredentials(this LoginResult? loginResult)
    {
        return new Credentials
        {
            AccessToken = loginResult?.AccessToken ?? string.Empty,
            IdentityToken = loginResult?.IdentityToken ?? string.Empty,
            RefreshToken = loginResult?.RefreshToken ?? string.Empty,
            AccessTokenExpiration = loginResult?.AccessTokenExpiration ?? DateTimeOffset.UtcNow,
            UserName = loginResult?.User.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty
        };
    }

    public static Credentials ToCredentials(this RefreshTokenResult refreshTokenResult)
    {
        return new Credentials
        {
            AccessToken = refreshTokenResult.AccessToken,
            IdentityToken = refreshTokenResult.IdentityToken,
            RefreshToken = refreshTokenResult.RefreshToken,
            AccessTokenExpiration = refreshTokenResult.AccessTokenExpiration,
        };
    }
}
