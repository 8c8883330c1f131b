/*
 * Holds one user's account name, server endpoints, tokens, local database name and key, language
 * and sync state in memory. Only IsCurrentUser raises a change notification, since it is the one
 * generated observable property. The two short token properties cut a token to its first five
 * characters plus an ellipsis for display. CopyFrom overwrites this instance's properties with
 * another's.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Selvaro.Constant;
using Selvaro.Model.API.NLP;

namespace Selvaro.Model.SQL
{
    public partial class UserDetail : ObservableObject
    {
        public string UserName { get; set; } = string.Empty;
        public string DisplayUserName { get; set; } = string.Empty;
        public string DiscoveryURL { get; set; } = string.Empty;
        public string ServerURL { get; set; } = string.Empty;
        public string NLPUrl { get; set; } = string.Empty;

        /// <summary>
        /// Example: "abcdefgh" gives "abcde..."; a null, empty or five-or-fewer-character token is
        /// returned unchanged.
        /// </summary>
        public string AccessTokenShort
        {
            get
            {
                // Check for empty/null, return token as-is
                if (string.IsNullOrEmpty(AccessToken) || AccessToken.Length <= 5)
                    return AccessToken;

                // Take first 5 chars + ellipsis
                return AccessToken[..5] + "...";
            }
        }

        /// <summary>
        /// Same rule as AccessTokenShort, applied to RefreshToken.
        /// </summary>
        public string RefreshTokenShort
        {
            get
            {
                // Check for empty/null, return token as-is
                if (string.IsNullOrEmpty(RefreshToken) || RefreshToken.Length <= 5)
                    return RefreshToken;

                // Take first 5 chars + ellipsis
                return RefreshToken[..5] + "...";
            }
        }

        public string IdToken { get; set; } = string.Empty;

        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        /// <summary>
        /// Holds a point in time as a DateTimeOffset, not a duration.
        /// </summary>
        public DateTimeOffset ExpiresIn { get; set; }
        public string SqlLiteDatabaseName { get; set; } = string.Empty;
        public string SqlCipherKey { get; set; } = string.Empty;
        public string Language { get; set; } = "en";
        public CommonClass.UserType UserType { get; set; }
        public bool IsLastLogin { get; set; } = false;
        
        [ObservableProperty]
        bool isCurrentUser = false;

        public bool IsAdminUser { get; set; } = false;

        public string ProgramName { get; set; } = string.Empty; 
        public string SpeechToTextPrompt { get; set; } = string.Empty; 
        /// <summary>
        /// Declared non-nullable but initialised to null, so reads before assignment return null.
        /// </summary>
        public LanguageModelMetadata NLPMetaData { get; set; } = null!;
        public DateTime LastSyncTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Assigns all twenty settable properties one by one; the computed short token values
        /// follow automatically.
        /// </summary>
        public void CopyFrom(UserDetail userDetail)
        {
            UserName = userDetail.UserName;
            DisplayUserName = userDetail.DisplayUserName;
            DiscoveryURL = userDetail.DiscoveryURL;
            ServerURL = userDetail.ServerURL;
            NLPUrl = userDetail.NLPUrl;
            IdToken = userDetail.IdToken;
            AccessToken = userDetail.AccessToken;
            RefreshToken = userDetail.RefreshToken;
            ExpiresIn = userDetail.ExpiresIn;
            UserType = userDetail.UserType;
            IsLastLogin = userDetail.IsLastLogin;
            // Going through the generated property raises a change notification when the value
            // differs; the other assignments raise none.
            IsCurrentUser = userDetail.IsCurrentUser;
            SqlLiteDatabaseName = userDetail.SqlLiteDatabaseName;
            SqlCipherKey = userDetail.SqlCipherKey;
            Language = userDetail.Language;
            IsAdminUser = userDetail.IsAdminUser;
            ProgramName = userDetail.ProgramName;
            SpeechToTextPrompt = userDetail.SpeechToTextPrompt; 
            NLPMetaData = userDetail.NLPMetaData;
            LastSyncTime = userDetail.LastSyncTime;
        }

    }
   
}
