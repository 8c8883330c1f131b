/*
 * Holds what a sign-in or token refresh returns: the tokens, when the access token expires, the
 * user name and any error text, plus a shortened token for logging.
 */
namespace Selvaro.Authentication;

public class Credentials
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset AccessTokenExpiration { get; set; }
    public string AccessTokenShort
    {
        get
        {
            // Tokens of five characters or fewer come back whole, and longer ones keep their first
            // five, so "abcdefgh" gives "abcde...".
            if (string.IsNullOrEmpty(AccessToken) || AccessToken.Length <= 5)
            {
                return AccessToken;
            }
            return AccessToken[..5] + "...";
        }
    }
    public string IdentityToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Error { get; set; } = "";
    public bool IsError => !String.IsNullOrEmpty(Error);
    public string UserName { get; set; } = "";
}
