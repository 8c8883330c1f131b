/*
 * Signs users in and refreshes their tokens through one cached OIDC identity service, then stores
 * the resulting credentials through App.UserManager. It also holds XML serialization helpers and
 * the evaluation status lists. GetTokenAsync and Login both reach the service through
 * GetOidcIdentityService, which builds it on first use and rebuilds it when the brand's discovery
 * URL changes. Login reports a failed or repeated sign-in with an alert and returns false.
 * GetTokenAsync only logs.
 */
using System.Xml.Serialization;
using Selvaro.Authentication;
using Selvaro.Model.API;
using Selvaro.Resx;

namespace Selvaro.Constant;

public class CommonClass
{
    /// <summary>
    /// Shared by every caller. It is replaced only when it is null or when HasURLChanged reports a
    /// change for the brand's current discovery URL.
    /// </summary>
    private static OidcIdentityService? _oidcIdentityService;
    /// <summary>
    /// offline_access is the standard OIDC scope that asks the provider for a refresh token, which
    /// GetTokenAsync then sends back.
    /// </summary>
    public static string Scope = "openid profile thinclientapi offline_access";

    private static OidcIdentityService GetOidcIdentityService()
    {
        if (_oidcIdentityService == null || _oidcIdentityService.HasURLChanged(App.Brand.DiscoveryURL))
        {
            _oidcIdentityService = new OidcIdentityService("iOS-app", App.CallbackScheme, App.SignoutCallbackScheme, Scope, App.Brand.DiscoveryURL);
        }
        return _oidcIdentityService;
    }

    public static async Task GetTokenAsync()
    {
        try
        {
            App.Log("DEBUG: Refreshing token with RefreshToken");
            // With no current user, an empty refresh token is passed instead of failing on a null
            // user.
            var credentials = await GetOidcIdentityService().RefreshToken(App.UserManager.GetCurrentUser()?.RefreshToken ?? string.Empty);
            // The result is stored before the access token is checked, so an empty result also
            // reaches UpdateCredentialsAsync.
            await App.UserManager.UpdateCredentialsAsync(credentials, false);
            if (!string.IsNullOrEmpty(credentials.AccessToken))
            {
                App.Log($"DEBUG: Refreshed token: {credentials.AccessTokenShort} Expires: {credentials.AccessTokenExpiration.UtcDateTime}");
            }
            else
            {
                App.Log("DEBUG: No new access token provided - this can happen when the token is refreshed twice in a row due to a race.");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the caller's task completes normally either
            // way.
            App.Log(ex);
        }
    }

    public static async Task<bool> Login(string userName, string? idTokenToLogout = null)
    {
        try
        {
            var credentials = await GetOidcIdentityService().Authenticate(userName, idTokenToLogout);
            // A failed, refused or cancelled sign-in stores nothing and leaves the login page as it is.
            if (credentials.IsError || string.IsNullOrEmpty(credentials.AccessToken) || string.IsNullOrEmpty(credentials.UserName))
            {
                App.Log(" -> LOGIN: sign-in failed: " + credentials.Error);
                // A cancellation shows up only as text in Error, so any Error that contains the
                // TaskCanceledException name skips the alert.
                if (!credentials.Error.Contains(nameof(TaskCanceledException)))
                {
                    // The alert is not awaited, so Login returns false without waiting for the
                    // user to dismiss it.
                    _ = Shell.Current.DisplayAlert(AppResources.Error, string.Format(AppResources.AuthenticationError, App.Brand.BrandName), AppResources.Ok);
                }
                return false;
            }
            var currentUser = App.UserManager.GetCurrentUser();
            // Signing in again as the account that is already current on the same discovery URL is
            // refused with a notice, and nothing is stored.
            if (credentials.UserName == currentUser?.UserName && currentUser.DiscoveryURL == App.Brand.DiscoveryURL)
            {
                if (!string.IsNullOrEmpty(credentials.UserName))
                {
                    _ = Shell.Current.DisplayAlert(string.Empty, string.Format(AppResources.LoginSameAccount, credentials.UserName), AppResources.Ok);
                }
                return false;
            }

            await App.UserManager.UpdateCredentialsAsync(credentials, true);
            return !string.IsNullOrEmpty(credentials.AccessToken);
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
        return false;
    }

    /// <summary>
    /// Writes XML for the object's runtime type, not its declared type, and returns an empty string
    /// for null.
    /// </summary>
    public static string Serialize(object dataToSerialize)
    {
        if (dataToSerialize == null)
        {
            return string.Empty;
        }
        using StringWriter stringwriter = new();
        XmlSerializer serializer = new(dataToSerialize.GetType());
        serializer.Serialize(stringwriter, dataToSerialize);
        return stringwriter.ToString();
    }

    /// <summary>
    /// Reads xmlText as XML of type T. Malformed XML or a mismatched root element makes
    /// XmlSerializer throw InvalidOperationException.
    /// </summary>
    public static T Deserialize<T>(string xmlText)
    {
        StringReader stringReader = new(xmlText);
        XmlSerializer serializer = new(typeof(T));
        return (T)serializer.Deserialize(stringReader)!;
    }

    /// <summary>
    /// General is the fallback that analytics reports when no user is signed in.
    /// </summary>
    public enum UserType
    {
        General,
        Student,
        Teacher
    }

    /// <summary>
    /// Builds a new list on every call, so the names follow the current resource culture. Entries
    /// pair each display name with its status value.
    /// </summary>
    public static List<EvalClass> EvalStatusList() => new()
    {
        new EvalClass {Name = AppResources.EvaluationStatusAll, NameId = EvaluationStatusValue.all},
        new EvalClass {Name = AppResources.EvaluationStatusPending, NameId = EvaluationStatusValue.pending},
        new EvalClass {Name = AppResources.EvaluationStatusComplete, NameId = EvaluationStatusValue.complete},
        new EvalClass {Name = AppResources.EvaluationStatusIncomplete, NameId = EvaluationStatusValue.incomplete},
        new EvalClass {Name = AppResources.EvaluationStatusChanged, NameId = EvaluationStatusValue.changed},
        new EvalClass {Name = AppResources.EvaluationStatusExpired, NameId = EvaluationStatusValue.expired},
        new EvalClass {Name = AppResources.EvaluationStatusDeleted, NameId = EvaluationStatusValue.activityDeleted}
    };

    /// <summary>
    /// Holds the same names in the same order as EvalStatusList, so an index into one list matches
    /// the same entry in the other.
    /// </summary>
    public static List<string> EvalNameList() => new()
    {
        AppResources.EvaluationStatusAll,
        AppResources.EvaluationStatusPending,
        AppResources.EvaluationStatusComplete,
        AppResources.EvaluationStatusIncomplete,
        AppResources.EvaluationStatusChanged,
        AppResources.EvaluationStatusExpired,
        AppResources.EvaluationStatusDeleted
    };
}
