/*
 * Keeps the active account and the list of known accounts in memory, and saves both to
 * SecureStorage as JSON under two keys. Sign-in and token-refresh results enter through
 * UpdateCredentialsAsync. It builds or updates CurrentUser, derives its display and database
 * names, and settles its database key. For a new account it hands off to AddAccount, which stores
 * the account and calls SwitchAccount. SwitchAccount moves the IsLastLogin and IsCurrentUser
 * flags, applies the account's culture and server URLs, and resets the app, or shows the login
 * page when no usable account exists. List entries and CurrentUser can be separate objects, so
 * flag and field changes are made on both before saving with StoreUsers.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Globalization;
using System.Text;
using Selvaro.Authentication;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.Views;

namespace Selvaro.Services;

public class UserManager
{
    /// <summary>
    /// Deletes account databases and counts locally modified activities for RemoveAccount.
    /// </summary>
    readonly BackGroundServices BackGroundServicesCaller;
    readonly IFirebaseEventTracker FirebaseEventTrackerCaller;
    /// <summary>
    /// The active account; null until loaded from storage or created by sign-in. It may be a
    /// different instance from its matching AllUsers entry, which is why StoreCurrentUserChanges
    /// copies it across.
    /// </summary>
    UserDetail? CurrentUser { get; set; }
    /// <summary>
    /// Known accounts, saved under Constants.UserListKey. LoadAllUsers also reads an empty list as
    /// "not loaded yet".
    /// </summary>
    List<UserDetail> AllUsers { get; set; } = new List<UserDetail>();
    /// <summary>
    /// Identity token of the account last passed to RemoveAccount. It is kept after that account's
    /// entry is gone.
    /// </summary>
    public string? IdTokenToLogout { get; set; }

    public UserManager(BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTracker)
    {
        BackGroundServicesCaller = backGroundServicesCaller;
        FirebaseEventTrackerCaller = firebaseEventTracker;
    }

    public async Task ResetUserManager()
    {
        // Both caches are cleared first, because each loader reads SecureStorage only when its
        // cached value is null or empty.
        CurrentUser = null;
        AllUsers = [];
        await LoadAllUsers();
        await LoadCurrentUser();
    }

    /// <summary>
    /// Deletes the database of the current user (flagged true) and of each listed user. Only
    /// databases are removed, so the reset at the end reloads the stored account entries.
    /// </summary>
    public async Task RemoveAllAccountDatabases()
    {
        if (CurrentUser is not null)
        {
            await BackGroundServicesCaller.RemoveDatabase(CurrentUser.SqlLiteDatabaseName, true);
        }
        if ((AllUsers is not null) && (AllUsers.Count > 0))
        {
            foreach (UserDetail iUserDetail in AllUsers)
            {
                await BackGroundServicesCaller.RemoveDatabase(iUserDetail.SqlLiteDatabaseName, false);
            }
        }
        await ResetUserManager();
    }

    /// <summary>
    /// Saves either half of the state. A null current user or an empty list is written as an empty
    /// string, which the two loaders read back as nothing stored.
    /// </summary>
    public async Task StoreUsers(bool storeCurrentUser = true, bool storeAllUsers = true)
    {
        if (storeCurrentUser)
        {
            if (CurrentUser is not null)
            {
                await SecureStorage.SetAsync(Constants.CurrentUserKey, JsonConvert.SerializeObject(CurrentUser));
            }
            else
            {
                await SecureStorage.SetAsync(Constants.CurrentUserKey, string.Empty);
            }
        }
        if (storeAllUsers)
        {
            if ((AllUsers is not null) && (AllUsers.Count > 0))
            {
                await SecureStorage.SetAsync(Constants.UserListKey, JsonConvert.SerializeObject(AllUsers));
            }
            else
            {
                await SecureStorage.SetAsync(Constants.UserListKey, string.Empty);
            }
        }
    }

    /// <summary>
    /// Merges a sign-in or refresh result into CurrentUser. isfromLogin marks a fresh sign-in,
    /// which can create an account and settle its database key. Exceptions are logged and
    /// swallowed.
    /// </summary>
    public async Task UpdateCredentialsAsync(Credentials credentials, bool isfromLogin = false)
    {
        try
        {
            // A failed sign-in or refresh changes nothing.
            if (credentials.IsError)
            {
                return;
            }
            // A login with both a user name and an access token starts a new account, and so does
            // any call made while no account is loaded. Because of this, CurrentUser is non-null
            // after this block.
            bool isNewUser = isfromLogin && !string.IsNullOrEmpty(credentials.UserName) && !string.IsNullOrEmpty(credentials.AccessToken);
            bool wasNoCurrentUser = CurrentUser is null;
            isNewUser |= wasNoCurrentUser;
            if (isNewUser)
            {
                // The outgoing account is flagged as last login before it is replaced, so
                // FindLastLoginUser can fall back to it.
                if (!wasNoCurrentUser)
                {
                    await UpdateLastLoginUser();
                }
                // The new user keeps the server addresses it signed in with.
                CurrentUser = new UserDetail { DiscoveryURL = App.Brand.DiscoveryURL, ServerURL = App.Brand.ServerURL, NLPUrl = App.Brand.NLPUrl };
            }

            // Tokens are copied only when present, so a refresh that returns no new refresh token
            // keeps the stored one.
            if (!string.IsNullOrEmpty(credentials.IdentityToken))
            {
                CurrentUser.IdToken = credentials.IdentityToken;
            }
            if (!string.IsNullOrEmpty(credentials.AccessToken))
            {
                CurrentUser.AccessToken = credentials.AccessToken;
                CurrentUser.ExpiresIn = credentials.AccessTokenExpiration;
            }
            if (!string.IsNullOrEmpty(credentials.RefreshToken))
            {
                CurrentUser.RefreshToken = credentials.RefreshToken;
            }

            if (!string.IsNullOrEmpty(credentials.UserName) && CurrentUser is not null)
            {
                CurrentUser.UserName = credentials.UserName;
                // The database is named after the user. Off the production discovery URL, the last
                // path part of that URL is appended. Example: user alice with a discovery URL
                // ending in "/staging/" trims to ".../staging", whose last part is "staging". That
                // gives the display name "alice - staging" and the database "alicestaging".
                CurrentUser.SqlLiteDatabaseName = CurrentUser.UserName;

                // we need to check if the user account has a URL hint in it, if so append it to the display name and the database
                if (App.Brand.DiscoveryURL != App.Brand.ProductionDiscoveryURL)
                {
                    string[] discoveryURLParts = App.Brand.DiscoveryURL.TrimEnd('/').Split('/');

                    if (!string.IsNullOrEmpty(discoveryURLParts[discoveryURLParts.Length - 1]))
                    {
                        var discoveryKeyWord = discoveryURLParts[discoveryURLParts.Length - 1];
                        CurrentUser.DisplayUserName = $"{CurrentUser.UserName} - {discoveryKeyWord}";
                        CurrentUser.SqlLiteDatabaseName += discoveryKeyWord;
                    }
                }
                else
                {
                    // On the production discovery URL, the display name is the bare user name.
                    CurrentUser.DisplayUserName = CurrentUser.UserName;
                }

                if (isfromLogin)
                {
                    // A key found in legacy storage is moved into SecureStorage under the user
                    // name, and the legacy copy is deleted.
                    string? legacyKey = await MigrationHelpers.LegacySecureStorage.GetAsync(CurrentUser.UserName);
                    if (!string.IsNullOrEmpty(legacyKey))
                    {
                        await SecureStorage.SetAsync(CurrentUser.UserName, legacyKey);
                        MigrationHelpers.LegacySecureStorage.Remove(CurrentUser.UserName);
                    }

                    // A key saved under the display name by RemoveAccount with removeData false is
                    // reused as this account's SqlCipherKey.
                    string? storedCipherKey = await SecureStorage.GetAsync(CurrentUser.DisplayUserName!);
                    if (!string.IsNullOrEmpty(storedCipherKey))
                    {
                        CurrentUser.SqlCipherKey = storedCipherKey;
                        // After the key is taken, the entry under UserName is removed, and a
                        // LoginPage on top of the modal stack is closed.
                        SecureStorage.Remove(CurrentUser.UserName);
                        if (Shell.Current.Navigation.ModalStack.Count > 0)
                        {
                            var modalStack = Shell.Current.Navigation.ModalStack;
                            if (modalStack[modalStack.Count - 1] is LoginPage)
                            {
                                await Shell.Current.Navigation.PopModalAsync();
                            }
                        }
                    }
                    else
                    {
                        // An account still in the list keeps its database key.
                        CurrentUser.SqlCipherKey = FindUser(CurrentUser.DisplayUserName)?.SqlCipherKey ?? EncryptionHelper.GetRandomKey();
                    }
                }


            }

        // A new account has no list entry yet, so FindUser returns null and only the current-user
        // record picks up the new values here.
        await StoreCurrentUserChanges();

            if (isNewUser)
            {
                // With no earlier account, the new one flags itself as last login; the other case
                // was handled before CurrentUser was replaced.
                if (wasNoCurrentUser)
                {
                    await UpdateLastLoginUser();
                }
                await AddAccount(CurrentUser);
            }

        }
        catch (Exception ex)
        {
            App.Log(" -> USER MANAGER: ERROR: UpdateCredentialsAsync: " + ex);
        }
    }

    /// <summary>
    /// Returns the cached user when set. Otherwise it reads the stored JSON, and CurrentUser stays
    /// null if nothing was stored or the JSON deserializes to null.
    /// </summary>
    public async Task<UserDetail?> LoadCurrentUser()
    {
        if (CurrentUser is not null)
        {
            return CurrentUser;
        }

        var userDetailsString = await SecureStorage.GetAsync(Constants.CurrentUserKey);
        if (!string.IsNullOrEmpty(userDetailsString))
        {
            CurrentUser = JsonConvert.DeserializeObject<UserDetail>(userDetailsString);
        }
        return CurrentUser;
    }

    public UserDetail? GetCurrentUser()
    {
        return CurrentUser;
    }

    public async Task<List<UserDetail>> LoadAllUsers()
    {
        // Storage is read only while the list is empty, so an empty stored list is read again on
        // every call. A null deserialization becomes an empty list.
        if (AllUsers.Count == 0)
        {
            var allUsersString = await SecureStorage.GetAsync(Constants.UserListKey);
            if (!string.IsNullOrEmpty(allUsersString))
            {
                AllUsers = JsonConvert.DeserializeObject<List<UserDetail>>(allUsersString) ?? new List<UserDetail>();
            }
            else
            {
                AllUsers = new List<UserDetail>();
            }
        }
        return AllUsers;
    }

    public async Task InitializeDisplayName()
    {
        // Fills empty display names from user names, because FindUser matches on DisplayUserName
        // first. The whole pass is skipped when the current user already has a display name, even
        // if list entries lack one.
        if (!string.IsNullOrEmpty(CurrentUser?.DisplayUserName))
            return;

        try
        {
            foreach (UserDetail iUser in AllUsers)
            {
                if (string.IsNullOrEmpty(iUser.DisplayUserName))
                {
                    iUser.DisplayUserName = iUser.UserName;
                }
            }
            if (CurrentUser is not null && string.IsNullOrEmpty(CurrentUser.DisplayUserName))
            {
                CurrentUser.DisplayUserName = CurrentUser.UserName;
            }
            await StoreUsers();
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
    }

    public List<UserDetail> GetAllUsers()
    {
        return AllUsers;
    }

    public int GetUserCount()
    {
        return AllUsers.Count;
    }

    public UserDetail? FindUser(string displayUserName)
    {

        // Tries the display name first, then the user name, and returns the first match in list
        // order. Example: "alice" fails against display name "alice - staging" but then matches
        // that entry's UserName "alice".
        var userDetail = AllUsers.FirstOrDefault(x => x.DisplayUserName == displayUserName);
        if (userDetail == null)
        {
            // try to find the user by the username
            userDetail = AllUsers.FirstOrDefault(x => x.UserName == displayUserName);
        }

        return userDetail;
    }

    public UserDetail? FindLastLoginUser()
    {
        // Prefers the entry flagged IsLastLogin, otherwise the first listed entry. Returns null
        // only when the list is empty.
        return AllUsers.FirstOrDefault(x => x.IsLastLogin) ?? AllUsers.FirstOrDefault();
    }

    public async Task UpdateLastLoginUser()
    {
        if (CurrentUser is null)
        {
            return;
        }

        // The flag is cleared on every entry first, so at most one listed entry is flagged
        // afterwards.
        var allLastLoggedInUsers =
             AllUsers
                 .Where(x => x.IsLastLogin)
                 .ToList();

        foreach (var iLastLoggedInUser in allLastLoggedInUsers)
        {
            iLastLoggedInUser.IsLastLogin = false;
        }
        CurrentUser.IsLastLogin = true;
        App.Log($" -> USER MANAGER: Update last login user to: {CurrentUser.UserName}");

        // The flag is set on both CurrentUser and its list entry before everything is saved.
        UserDetail? userDetail = FindUser(CurrentUser.DisplayUserName!);
        if (userDetail != null)
        {
            userDetail.IsLastLogin = true;
        }
        await StoreUsers();
    }

    /// <summary>
    /// Same pattern as UpdateLastLoginUser, but for IsCurrentUser. With no current user it only
    /// clears the flags, which is what SetNoCurrentUser relies on.
    /// </summary>
    async Task UpdateIsCurrentUser()
    {
        foreach (UserDetail iCurrentUser in AllUsers.Where(x => x.IsCurrentUser))
        {
            iCurrentUser.IsCurrentUser = false;
        }
        if (CurrentUser is not null)
        {
            CurrentUser.IsCurrentUser = true;
            UserDetail? userDetail = FindUser(CurrentUser.DisplayUserName!);
            if (userDetail != null)
            {
                userDetail.IsCurrentUser = true;
            }
        }
        await StoreUsers();
    }

    public async Task StoreCurrentUserChanges()
    {
        if (CurrentUser is null) return;
        // Copies CurrentUser's fields onto its list entry when one exists, then saves both halves.
        FindUser(CurrentUser.DisplayUserName!)?.CopyFrom(CurrentUser);
        await StoreUsers();
    }

    /// <summary>
    /// With no argument, re-activates the current user's list entry, falling back to the last-login
    /// entry. With an argument, looks that account up by display name. The account is activated
    /// only if it has a user name and an access token; every other path ends at the login page.
    /// </summary>
    public async Task SwitchAccount(UserDetail? userDetail = null, bool isRemovingCurrentUser = false)
    {
        UserDetail? targetUser = null;
        if (userDetail is null)
        {
            // When CurrentUser is also null, targetUser stays null and the method ends at the
            // login page below.
            if (CurrentUser is not null)
            {
                targetUser = FindUser(CurrentUser.DisplayUserName!);
                if (targetUser is null)
                {
                    targetUser = FindLastLoginUser();
                    if (targetUser is null)
                    {
                        await App.ShowLoginPage();
                        return;
                    }
                }

                // Track account switch EVENT_MOBILE_ACCOUNT_SELECTED event in Firebase Analytics
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_SELECTED, FirebaseAnalytics.GetFireBasePreData(true), null);
            }
        }
        else
        {
            // Already the active user: nothing to do. A user just added by sign-in is CurrentUser
            // but not active yet, so it goes on to be switched to.
            if (userDetail.DisplayUserName == CurrentUser?.DisplayUserName && CurrentUser.IsCurrentUser)
            {
                return;
            }
            // The caller's object is replaced by the list entry. An unlisted account leaves
            // targetUser null, which leads to the login page.
            targetUser = FindUser(userDetail.DisplayUserName!);
        }

        /* Now switch account */
        if (targetUser is not null)
        {
            if (targetUser != CurrentUser)
            {
                // In a normal switch, UpdateLastLoginUser runs before the assignment, so the
                // outgoing account becomes last login. With no prior account, or when the current
                // one is being removed, the target is assigned first and flags itself.
                if (CurrentUser is null || isRemovingCurrentUser)
                {
                    /* Either switching from no current user, or the last user is being removed */
                    CurrentUser = targetUser;
                    await UpdateLastLoginUser();
                }
                else
                {
                    await UpdateLastLoginUser();
                    CurrentUser = targetUser;
                }
            }

            FirebaseAnalytics.ProgramName = string.IsNullOrEmpty(CurrentUser.ProgramName) ? "Unknown" : CurrentUser.ProgramName;

            if (CurrentUser is not null)
            {
                if (!string.IsNullOrEmpty(CurrentUser.UserName))
                {
                    // Without an access token the code falls through to the login page.
                    if (!string.IsNullOrEmpty(CurrentUser.AccessToken))
                    {
                        /* Switch to user - Update last login, The new user is now the current user */
                        await UpdateIsCurrentUser();

                        // Propage changes as ping relies on these values
                        if (!string.IsNullOrWhiteSpace(CurrentUser.Language))
                        {
                            CultureInfo language = new CultureInfo(CurrentUser.Language);
                            string threadLanguage = CultureInfo.DefaultThreadCurrentCulture?.Name ?? string.Empty;

                            // The culture is applied only when it differs from the current
                            // default, and then ChangeLanguageMessage is sent through
                            // WeakReferenceMessenger.
                            if (string.IsNullOrEmpty(threadLanguage) || threadLanguage != language.Name)
                            {
                                CultureInfo.DefaultThreadCurrentCulture = language;
                                CultureInfo.DefaultThreadCurrentUICulture = language;
                                LocalizationResourceManager.Instance.SetCulture(language);

                                WeakReferenceMessenger.Default.Send(new ChangeLanguageMessage(true));

                            }
                        }

                        // The account's stored URLs replace the brand's when both the discovery
                        // and server URLs are present; the NLP URL is taken only when set. An
                        // account without them is given the current brand URLs and saved.
                        if (!string.IsNullOrEmpty(CurrentUser.DiscoveryURL) && !string.IsNullOrEmpty(CurrentUser.ServerURL))
                        {
                            App.Brand.DiscoveryURL = CurrentUser.DiscoveryURL;
                            App.Brand.ServerURL = CurrentUser.ServerURL;
                            if (!string.IsNullOrEmpty(CurrentUser.NLPUrl))
                            {
                                App.Brand.NLPUrl = CurrentUser.NLPUrl;
                            }
                            App.SetServerUrls(CurrentUser.DiscoveryURL, CurrentUser.ServerURL, CurrentUser.NLPUrl);
                        }
                        else
                        {
                            CurrentUser.DiscoveryURL = App.Brand.DiscoveryURL;
                            CurrentUser.ServerURL = App.Brand.ServerURL;
                            CurrentUser.NLPUrl = App.Brand.NLPUrl;
                            await StoreCurrentUserChanges();
                        }

                        // Writes the final CurrentUser under the current-user key.
                        await SecureStorage.SetAsync(Constants.CurrentUserKey, JsonConvert.SerializeObject(CurrentUser));

                        // Track EVENT_MOBILE_ACCOUNT_SELECTED event in Firebase Analytics
                        FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_SELECTED, FirebaseAnalytics.GetFireBasePreData(true), null);

                        // Switching Accounts - Load Calendar and Inbox (that page triggers the sync)
                        await App.ResetToNewUser();
                        return;
                    }
                }
            }
        }

        /* No user to switch to or there is an error, so show the login page */
        await App.ShowLoginPage();
    }

    /// <summary>
    /// Clears the active account and every IsCurrentUser flag, then saves; the current-user key
    /// becomes an empty string.
    /// </summary>
    public async Task SetNoCurrentUser()
    {
        CurrentUser = null;
        await UpdateIsCurrentUser();
    }

    /// <summary>
    /// Removes an account, by default the current one. With removeData its database is deleted;
    /// otherwise its key is saved under its display name, where UpdateCredentialsAsync looks for it
    /// on the next sign-in. Exceptions are logged, not rethrown.
    /// </summary>
    public async Task RemoveAccount(bool confirmRemove = true, UserDetail? userDetail = null, bool removeData = true)
    {
        try
        {
            if (userDetail is null)
            {
                userDetail = CurrentUser;
                if (userDetail is null)
                {
                    App.Log(" -> USER MANAGER: ERROR: RemoveAccount - no current user");
                    return;
                }
            }

            // The prompt appears only when confirmRemove and removeData are both set and the count
            // of locally modified activities is above zero; otherwise removal goes ahead unasked.
            // Example: a count of 3 appends the plural text formatted with 3.
            if (confirmRemove && removeData)
            {
                StringBuilder alertString = new StringBuilder();
                alertString.AppendFormat(AppResources.ConfirmRemoveAccount, userDetail.UserName);
                ActivityCountModel? activityCount = await BackGroundServicesCaller.GetLocallyModifiedActivityCount();
                if (activityCount is not null)
                {
                    if (activityCount.ActivityCount > 0)
                    {
                        alertString.AppendLine();
                        if (activityCount.ActivityCount == 1)
                        {
                            alertString.Append(AppResources.ActivitiesLostSingular);
                        }
                        else
                        {
                            alertString.AppendFormat(AppResources.ActivitiesLostPlural, activityCount.ActivityCount);
                        }

                        // Answering No returns before anything changes.
                        if (!await Shell.Current.DisplayAlert(AppResources.Confirm, alertString.ToString(), AppResources.Yes, AppResources.No))
                        {
                            return;
                        }
                    }
                }
            }

            // Compared by display name because CurrentUser and the passed object may be different
            // instances.
            bool isCurrentUserBeingRemoved = CurrentUser is not null && CurrentUser.DisplayUserName == userDetail.DisplayUserName;
            // Set before the lookup, so it is recorded even when the account is not in the list.
            IdTokenToLogout = userDetail.IdToken;

            UserDetail? storedUser = FindUser(userDetail.DisplayUserName!);
            if (storedUser is not null)
            {
                AllUsers.Remove(storedUser);

                // The second argument tells RemoveDatabase whether the database belongs to the
                // active account.
                if (removeData)
                {
                    await BackGroundServicesCaller.RemoveDatabase(userDetail.SqlLiteDatabaseName, isCurrentUserBeingRemoved);
                }
                else
                {
                    // Store SqlCiperKey temporarily with the display user name as the key
                    await SecureStorage.SetAsync(userDetail.DisplayUserName!, userDetail.SqlCipherKey!);
                }


                // Track event: EVENT_MOBILE_ACCOUNT_REMOVED (Firebase)
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_REMOVED, FirebaseAnalytics.GetFireBasePreData(true), null);

                // Removing the active account clears CurrentUser, and SetNoCurrentUser saves that
                // along with the list; otherwise only the list is saved.
                if (isCurrentUserBeingRemoved)
                {
                    await SetNoCurrentUser();
                }
                else
                {
                    await StoreUsers(false, true);
                }
            }
            else
            {
                App.Log($" -> USER MANAGER: ERROR: RemoveAccount - user not found in AllUsers: {userDetail.UserName}");

                // Track event: EVENT_MOBILE_ACCOUNT_REMOVED (Firebase)
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_REMOVED, FirebaseAnalytics.GetFireBasePreData(false), null);
            }

            // The last-login entry, or else the first listed one, takes over through SwitchAccount
            // with isRemovingCurrentUser set, so it flags itself as last login. An empty list
            // shows the login page.
            if (isCurrentUserBeingRemoved)
            {
                UserDetail? lastLoginUser = FindLastLoginUser();
                if (lastLoginUser is null)
                {
                    /* No more users, so show the login page */
                    await App.ShowLoginPage();
                }
                else
                {
                    await SwitchAccount(lastLoginUser, true);
                }
            }

        }
        catch (Exception ex)
        {
            App.Log(" -> USER MANAGER: ERROR: RemoveAccount: " + ex);
        }
    }

    /// <summary>
    /// Replaces any entry with the same display or user name, appends the account at the end, and
    /// activates it. An account with no user name is ignored.
    /// </summary>
    public async Task AddAccount(UserDetail userDetail)
    {
        if (string.IsNullOrEmpty(userDetail.UserName))
        {
            return;
        }

        try
        {
            UserDetail? oldUser = FindUser(userDetail.DisplayUserName!);
            if (oldUser is not null)
            {
                // remove old user
                AllUsers.Remove(oldUser);
            }
            AllUsers.Add(userDetail);
            // Only the list key is written here. SwitchAccount writes the current-user key when it
            // activates the account.
            await SecureStorage.SetAsync(Constants.UserListKey, JsonConvert.SerializeObject(AllUsers));

            // Track event: EVENT_MOBILE_ACCOUNT_ADDED (Firebase)
            FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_ADDED, FirebaseAnalytics.GetFireBasePreData(true), null);

            await SwitchAccount(userDetail);
        }
        catch (Exception ex)
        {
            // A failure is logged and reported as a failed add event that carries the exception.
            App.Log(" -> USER MANAGER: ERROR: AddAccount: " + ex);

            // Track event: EVENT_MOBILE_ACCOUNT_ADDED (Firebase)
            FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_ADDED, FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
        }
    }
}
