/*
 * Names the analytics event and parameter keys and builds the common parameters that go with an
 * event. GetFireBasePreData reads the current user for the user type and falls back to General
 * when no user is signed in. It then adds the program name, the app version, a YES or NO success
 * flag and the exception's full type name, or "None" when there is no exception.
 */
using Plugin.Firebase.Crashlytics;
using Selvaro.Authentication;

namespace Selvaro.Constant;

public class FirebaseAnalytics
{
    /// <summary>
    /// These are static fields, not constants, so any assignment to them elsewhere changes the
    /// names that every later call uses.
    /// </summary>
    public static string User_Type = "User_Type";
    public static string Program = "Program";
    public static string Success = "Success";
    public static string Version = "Version";
    public static string AppType = "App_Type";
    public static string Exception = "Exception";
    /// <summary>
    /// This is a value, not a key: it starts as "Unknown" and is the entry placed under the Program
    /// key.
    /// </summary>
    public static string ProgramName = "Unknown";
    public static string EVENT_NOTIFICATION = "Notification";
    public static string EVENT_MOBILE_ACCOUNT_ADDED = "Mobile_Account_Added";
    public static string EVENT_MOBILE_ACCOUNT_REMOVED = "Mobile_Account_Removed";
    public static string EVENT_MOBILE_ACCOUNT_SELECTED = "Mobile_Account_Selected";
    public static string EVENT_CREATE_ACTIVITY_EDITOR = "Create_Activity_Editor";
    public static string EVENT_DUPLICATE_ACTIVITY_EDITOR = "Duplicate_Activity_Editor";
    public static string EVENT_ACTIVITY_SEARCH = "Activity_Search";
    public static string EVENT_LOAD_MORE_ACTIVITIES = "Load_More_Activities";
    public static string EVENT_SYNC_CONFLICT = "Sync_Conflict";
    public static string EVENT_SYNC = "Sync";
    public static string EVENT_SAVE_ERROR = "Save_Error";
    public static string EVENT_SAVE_ACTIVITY = "Save_Activity";
    public static string EVENT_DELETE_ACTIVITY = "Delete_Activity";
    public static string EVENT_FETCH_ACTIVITY_SUMMARIES = "Fetch_Activity_Summaries";
    public static string EVENT_FETCH_ACTIVITY_DETAILS = "Fetch_Activity_Details";
    public static string EVENT_FETCH_FORMS = "Fetch_Forms";
    public static string EVENT_FETCH_ACTIVITY = "Fetch_Activity";
    public static string EVENT_ROOT_CHECK_FAILED = "Root_Check_Failed";
    public static string EVENT_SPEECH_TO_TEXT = "Speech_To_Text";
    public static string EVENT_SPEECH_TO_TEXT_PROMPT_UPDATED = "Speech_To_Text_Prompt_Updated";
    public static string EVENT_OPT_OUT_FFA = "Opt_Out_FFA";
    public static string EVENT_RESET_TRAINING_DATA = "Reset_Training_Data";
    public static string EVENT_FILL_FORM_PLAINTEXT = "Fill_Form_Plaintext";
    public static string EVENT_FILL_FORM_IMAGE = "Fill_Form_Image";
    public static string EVENT_SEND_CORRECTED_EXTRACTION = "Send_Corrected_Extraction";

    public static Dictionary<string, object> GetFireBasePreData(bool isSuccess, Exception? ex = null)
    {
        // Gives the full type name, such as "System.TimeoutException" for a TimeoutException, or
        // "None" when ex is null.
        var exception = ex?.GetType().FullName ?? "None";
        var userType = CommonClass.UserType.General.ToString();
        var currentUser = App.UserManager.GetCurrentUser();
        if (currentUser != null)
        {
            // The stored user's type replaces the General default, and its ToString text is what
            // gets reported.
            userType = currentUser.UserType.ToString();
        }
        // Keys are read from the static fields when the dictionary is built, so the User_Type
        // entry is keyed by that field's current value.
        return new Dictionary<string, object>
        {
            { User_Type, userType },
            { Program, ProgramName },
            { Version, VersionTracking.CurrentVersion },
            { Success, isSuccess? "YES" : "NO"},
            { Exception, exception }
        };
    }
}
