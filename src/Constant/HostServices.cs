/*
 * Builds the addresses and SOAP request text used to talk to the servers. The fixed web-service
 * endpoints are constants built on BaseUrl. The NLP endpoints are properties recomputed from the
 * current brand's NLPUrl on every read. HeaderApi produces the SOAP header, which carries the
 * current user's name and access token, and the activity GUID list body. ErrorCodes maps NLP error
 * codes to the localized messages that NLPException uses.
 */
using System.Net.Http.Headers;
using System.Xml.Serialization;
using Selvaro.Model.API;
using Selvaro.Model.SQL;
using Selvaro.Resx;

namespace Selvaro.Constant;

public class HostServices
{
    /// <summary>
    /// {{0}} escapes to a literal {0} in the interpolated constant, so the result is a
    /// string.Format template that takes the site root as argument 0.
    /// </summary>
    public const string ForgotPassword = $"{{0}}/Pages/RequestPasswordResetPage.aspx";
    public const string DATEFORMAT_DD_MMM_YYYY = "dd-MMM-yyyy";
    /// <summary>
    /// MMMM gives the full month name and MMM the abbreviated one.
    /// </summary>
    public const string DATEFORMAT_MMMM_DD_YYYY = "MMMM dd, yyyy";

    public const string BaseUrl = "http://briletia.com/selvaro/ws/1.0";
    /// <summary>
    /// Constant interpolation is allowed here because BaseUrl is itself a const string.
    /// </summary>
    public const string FetchForms = $"{BaseUrl}/FetchForms";
    public const string FetchActivitySummaries = $"{BaseUrl}/FetchActivitySummaries";
    public const string FetchActivity = $"{BaseUrl}/FetchActivity";
    public const string FetchActivities = $"{BaseUrl}/FetchActivities";
    public const string FetchLists = $"{BaseUrl}/FetchLists";
    public const string SaveActivity = $"{BaseUrl}/SaveActivity";
    public const string DeleteActivity = $"{BaseUrl}/DeleteActivity";
    public const string RegisterDevice = $"{BaseUrl}/RegisterDevice";

    /// <summary>
    /// Recomputed on each access, so a change of brand or NLPUrl affects the next call without any
    /// rebuild.
    /// </summary>
    public static string AuthenticateWithNLPServer => $"{App.Brand.NLPUrl}/authenticate";

    public static string GetUsersProgramMetaData => $"{App.Brand.NLPUrl}/get-users-program-metadata";

    public static string NoteDictationService => $"{App.Brand.NLPUrl}/note-dictation-service";

    public static string ExtractFieldsFromPlainText => $"{App.Brand.NLPUrl}/extract-fields-from-plaintext";

    public static string ExtractFieldsFromImage => $"{App.Brand.NLPUrl}/extract-fields-from-image";

    public static string ExtractListFromPlainText => $"{App.Brand.NLPUrl}/extract-list-service";

    public static string SendCorrectedExtraction => $"{App.Brand.NLPUrl}/correct-field-extraction";

    public static string ResetTrainingData => $"{App.Brand.NLPUrl}/reset-training-data";

    public static string UpdateSpeechToTextPrompt => $"{App.Brand.NLPUrl}/update-speech-to-text-prompt";

    public static string AcceptUserAgreement => $"{App.Brand.NLPUrl}/accept-user-agreement";

    public static string OptOutFFA => $"{App.Brand.NLPUrl}/opt-out-ffa";

    public static string ViewUserAgreement => $"{App.Brand.NLPUrl}/view-user-agreement";

    public static string CheckTaskResult => $"{App.Brand.NLPUrl}/task-result";
}

public class HeaderApi
{
    public static string ReturnHeaderRequest(string url)
    {
        var user = App.UserManager.GetCurrentUser();
        // With no signed-in user, or a user missing either a name or an access token, an empty
        // string is returned instead of a header.
        if (user == null || string.IsNullOrEmpty(user.UserName) || string.IsNullOrEmpty(user.AccessToken))
        {
            return string.Empty;
        }
        // The access token goes in as the WS-Security UsernameToken password with the PasswordText
        // type. The action is the given url and the destination is the brand's ServerURL. The
        // string ends after the header with v:Envelope still open, so a body and the closing tags
        // must be appended to it.
        return $@"<?xml version='1.0' encoding='utf-8'?>
            <v:Envelope xmlns:v='http://www.w3.org/2003/05/soap-envelope' 
                        xmlns:d='http://www.w3.org/2001/XMLSchema' 
                        xmlns:i='http://www.w3.org/2001/XMLSchema-instance' 
                        xmlns:c='http://www.w3.org/2003/05/soap-encoding'>
                <v:Header xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' 
                          xmlns:addr='http://www.w3.org/2005/08/addressing'>
                    <wsse:Security>
                        <wsse:UsernameToken>
                            <wsse:Username>{user.UserName}</wsse:Username>
                            <wsse:Password Type='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText'>{user.AccessToken}</wsse:Password>
                        </wsse:UsernameToken>
                    </wsse:Security>
                    <addr:Action>{url}</addr:Action>
                    <addr:To>{App.Brand.ServerURL}</addr:To>
                </v:Header>
            ";
    }

    /// <summary>
    /// Wraps each GUID in its own activityGuid element inside one activityGuids element, so
    /// ["a","b"] gives
    /// &lt;activityGuids&gt;&lt;activityGuid&gt;a&lt;/activityGuid&gt;&lt;activityGuid&gt;b&lt;/activityGuid&gt;&lt;/activityGuids&gt;.
    /// An empty list gives just the outer pair.
    /// </summary>
    public static string FetchActivitiesRequest(List<string> list)
    {
        string body = "<activityGuids>";

        foreach (string guid in list)
        {
            body += "<activityGuid>" + guid + "</activityGuid>";
        }
        body += "</activityGuids>";
        return body;
    }
}

public static class ErrorCodes
{
    public const string ENGINE_NOT_READY_ERROR = "engine-not-ready";
    public const string FORM_NOT_FOUND_ERROR = "form-not-found";
    public const string EMPTY_NOTE_ERROR = "empty-note";
    public const string NO_ACTIVITY_EXAMPLES_ERROR = "no-activity-examples";
    public const string UPDATE_APP_ERROR = "update-app";
    public const string NEW_AGREEMENT_ERROR = "new-agreement";
    public const string INVALID_IMAGE_ERROR = "invalid-image";
    public const string NLP_DOWN_ERROR = "nlp-down";
    public const string USER_AGREEMENT_DECLINED_ERROR = "user-agreement-declined";
    public const string UNKNOWN_ERROR = "unknown-error";

    /// <summary>
    /// The resource texts are read once, when ErrorCodes is first initialized, so a later change of
    /// culture does not change these messages. Codes that are not listed resolve to the
    /// UNKNOWN_ERROR entry through NLPException.
    /// </summary>
    public static Dictionary<string, string> ERROR_CODES = new Dictionary<string, string>
    {
        { ENGINE_NOT_READY_ERROR, AppResources.EngineNotReadyError },
        { FORM_NOT_FOUND_ERROR, AppResources.FormNotFoundError },
        { EMPTY_NOTE_ERROR, AppResources.EmptyNoteError },
        { NO_ACTIVITY_EXAMPLES_ERROR, AppResources.NoActivityExamplesError },
        { UPDATE_APP_ERROR, AppResources.UpdateAppError },
        { NEW_AGREEMENT_ERROR, AppResources.NewAgreementAvailable },
        { NLP_DOWN_ERROR, AppResources.NLPDownError },
        { USER_AGREEMENT_DECLINED_ERROR, AppResources.UserAgreementDeclined },
        { INVALID_IMAGE_ERROR, AppResources.InvalidImageError },
        { UNKNOWN_ERROR, AppResources.UnknownError }
    };
}
