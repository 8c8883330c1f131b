/*
 * Lets the OIDC client run sign-in through MAUI's WebAuthenticator. It opens the start URL, waits
 * for the callback, then rebuilds the returned key-value pairs as a URL fragment for the OIDC
 * client to parse as its response.
 */
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Maui.Authentication;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selvaro.Authentication;

internal class WebAuthenticatorBrowser : Duende.IdentityModel.OidcClient.Browser.IBrowser
{
    readonly string _callbackUrl = "";

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        try
        {
            // When _callbackUrl is empty, the OIDC client's EndUrl serves as the callback.
            var callbackUrl = string.IsNullOrEmpty(_callbackUrl) ? options.EndUrl : _callbackUrl;
            var result = await WebAuthenticator.AuthenticateAsync(new Uri(options.StartUrl), new Uri(callbackUrl));
            var responseData = ToRawIdentityUrl(options.EndUrl, result);
            return new BrowserResult
            {
                Response = responseData
            };
        }
        catch (Exception e)
        {
            App.Log(e);
            // Any exception from the authenticator is reported as UnknownError carrying the
            // exception text.
            var result = new BrowserResult();
            result.ResultType = BrowserResultType.UnknownError;
            result.Error = e.ToString();
            return result;
        }
    }

    public string ToRawIdentityUrl(string redirectUrl, WebAuthenticatorResult result)
    {
        // Values are percent-escaped but keys are not. For example, code "a b" and state "x" give
        // redirectUrl#code=a%20b&state=x.
        var parameters = result.Properties.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value));
        var values = string.Join("&", parameters);
        return redirectUrl + "#" + values;
    }
}
