/*
 * Collects app-wide limits, page sizes, format strings, settings keys and push-notification
 * framework names as compile-time constants.
 */
namespace Selvaro.Constant;

public class Constants
{
    public const int MaxSummariesForSync = 2500;
    public const int ActivityDetailSyncPageSize = 25;
    public const int RecentActivitiesCount = 10;
    public const int NUM_LOAD_MORE_ACTIVITIES = 50;
    public const int Multiple_Account_Limit = 5;
    /// <summary>
    /// 256 bits is the size of the 32 random bytes that EncryptionHelper.GetRandomKey produces.
    /// </summary>
    public const int EncryptionKeyBits = 256;
    public const int EditorMaxLength = 256;
    /// <summary>
    /// 60 * 2 * 1000 evaluates to 120000, which is two minutes when counted in milliseconds.
    /// </summary>
    public const int MAX_AUDIO_LENGTH = 60 * 2 * 1000;
    /// <summary>
    /// A custom DateTime format: a four-digit year, then a two-digit month and day, separated by
    /// hyphens.
    /// </summary>
    public const string DATE_YYYY_MM_DD = "yyyy-MM-dd";
    /// <summary>
    /// This is a plain 6,000,000, not a multiple of 1024.
    /// </summary>
    public const int MAX_FILE_SIZE = 6000000;
    public const int MAX_IMAGE_DIMENSION = 4000;
    public const string CurrentPrivacyPolicyGUID = "b2e308be-17fd-4be9-aeef-9057644ddd16";
    public const string DatabasedVersion = "43176788-d215-46c6-a4ef-8f5fb25e8909";
    /// <summary>
    /// These are lookup strings for stored settings and flags. Changing one makes later lookups
    /// miss anything already saved under the old string.
    /// </summary>
    public const string PrivacyPolicyKey = "PrivacyPolicyCheck";
    public const string CurrentUserKey = "CurrentUser";
    public const string UserListKey = "UserList";
    public const string Discovery_Url = "DISCOVERYURL";
    public const string Server_Url = "SERVERURL";
    public const string PropertiesMigrationSuccessful = "PROPERTIESMIGRATIONSUCCESSFUL";
    public const string SecureStorageMigrationSuccessful = "SECURESTORAGEMIGRATIONSUCCESSFUL";
    public const string ImageDictationCheck = "ImageDictationCheck";
    public const string Nlp_Url = "NLPURL";
    public const string DefaultFontKey = "DefaultFont";
    public const string TitleFontSizeKey = "TitleFontSize";
    public const string ShowProgressBarKey = "ShowProgressBar";
    public const string HighlightRequiredFieldsKey = "HighlightRequiredFields";
    public const string HideOptionalFieldsKey = "HideOptionalFields";
    public const string HighContrastSectionTitlesKey = "HighContrastSectionTitles";
    public const string ShowEvaluationsOnDashboardKey = "ShowEvaluationsOnDashboard";
    public const string OptOutFFAKey = "OptOutFFA";
    public const string FirstTimeFFAEnabledKey = "FFAEnabledFirstTime";
    /// <summary>
    /// A string constant, so comparisons against it are textual rather than numeric.
    /// </summary>
    public const string NLPVersion = "8";
    public const string PUSH_NOTIFICATION_FRAMEWORK_ANDROID = "gcm";
    public const string PUSH_NOTIFICATION_FRAMEWORK_IOS = "apns";
    public const string PUSH_NOTIFICATION_FRAMEWORK_IOS_DEVELOPMENT = "apnsdev";
}
