/*
 * Holds the shared state of the background sync and runs its main sequence. LoadDataAsync
 * authenticates with the language service and syncs forms and lists, then loads activity summaries
 * page by page and hands them to StartActivitiesSync. That method reconciles server summaries,
 * local wrappers and tombstones through ResolveActivityVersions, filling pendingFetchActivityGuids
 * and pendingSaveActivityGuids, and then downloads details and uploads edits. Four observable
 * stage flags together make up IsSync; TerminateBackgroundSync raises a request flag that loops
 * and callbacks check through CheckBackgroundTerminate, then waits until every stage flag is down.
 * InitializeDatabaseAsync stops any sync, reopens the database and records whether it was newly
 * created, which the later stages read.
 */
using CommunityToolkit.Maui.Core;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Messaging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Plugin.Firebase.CloudMessaging.EventArgs;
using Plugin.Firebase.Crashlytics;

using Selvaro.Constant;

using Selvaro.Interface;

using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivitiesDetailApiModel;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.API.FetchFormsApiModel;
using Selvaro.Model.API.FetchListsApiModel;
using Selvaro.Model.API.NLP;
using Selvaro.Model.API.SaveActivityResponse;

using Selvaro.Model.SQL;

using Selvaro.Model.SQL.NLP;

using Selvaro.Resx;

using Selvaro.Utilities;

using Selvaro.Views;



using static Selvaro.Constant.CommonClass;

namespace Selvaro.Services
{

    public partial class BackGroundServices : ObservableObject

    {

        #region Public Variables



        [ObservableProperty]

        private bool internetAvailable = true;



        /// <summary>
        /// True when SetupDatabase reports a newly created database. It turns on the first-run
        /// progress messages and counters for forms and activities.
        /// </summary>
        [ObservableProperty]

        private bool firstTimeDatabaseCreated;



        /// <summary>
        /// The terminate request. TerminateBackgroundSync sets it, and so does LoadFormDetail on
        /// security errors. It is read through CheckBackgroundTerminate and cleared once no stage
        /// is running.
        /// </summary>
        [ObservableProperty]

        private bool setTerminateBackgroundSync;



        /// <summary>
        /// Each stage flag is raised when its stage starts and has to be cleared on every way out,
        /// because TerminateBackgroundSync waits until all four are false.
        /// </summary>
        [ObservableProperty]

        private bool isSyncFormsAndLists;



        [ObservableProperty]

        private bool isSyncActivitySummaries;



        [ObservableProperty]

        private bool isSyncActivityDetails;



        [ObservableProperty]

        private bool isSavingActivities;



        #endregion



        #region Event Handler



        /// <summary>
        /// Carries the progress values for the bar: current, total, label and a mode flag. A stage
        /// raises it with 0 of 0 when it starts.
        /// </summary>
        public event EventHandler<ProgressBarEventArgs> ProgressBarEvent;



        #endregion



        #region Private Variables

        public readonly IServiceCaller ServiceCaller;



        public readonly IApiServices ApiServices;



        public readonly IFirebaseEventTracker FirebaseEventTrackerCaller;



        private readonly SQLServices SQLServices;



        /// <summary>
        /// Local activity wrappers read at the start of a reconcile and reused by
        /// ProcessOfflineActivities and AddMissingActivityDetails.
        /// </summary>
        private List<ActivityWrapperSqlModel> offlineActivityWrappers = [];



        /// <summary>
        /// GUIDs whose full details must be downloaded. It can collect duplicates, which are
        /// removed before paging.
        /// </summary>
        private List<string> pendingFetchActivityGuids = [];



        /// <summary>
        /// GUIDs whose local edits SyncSaveActivities must upload.
        /// </summary>
        private List<string> pendingSaveActivityGuids = [];



        private List<ActivityTombstone> activityTombstonesList = [];



        /// <summary>
        /// Number of activity details handled so far in the current download. SyncActivityBatch
        /// uses it as its page offset, and ResetSyncVariables sets it back to 0.
        /// </summary>
        private int ActivityCount;



        /// <summary>
        /// Set when the server returns no forms. LoadDataAsync then stops and shows an account
        /// alert.
        /// </summary>
        private bool AccountError;



        /// <summary>
        /// First-run form counter, advanced by LoadFormDetail and shown against
        /// firstTimeSyncTotalAmount.
        /// </summary>
        private int firstTimeSyncCurrentAmount;



        private int firstTimeSyncTotalAmount;



        /// <summary>
        /// Completed once by LoadDataAsync, and notification handling awaits it. It is never
        /// replaced, so every later await returns at once.
        /// </summary>
        private TaskCompletionSource<bool> CanHandleNotification = new();



        #endregion



        #region Properties



        /// <summary>
        /// True while any stage flag is set. Termination waits on it, and notification taps skip
        /// their refresh while it is true.
        /// </summary>
        public bool IsSync

        {

            get
            {

                return IsSyncFormsAndLists || IsSyncActivitySummaries || IsSyncActivityDetails || IsSavingActivities;

            }

        }



        #endregion



        #region Return Variables



        /// <summary>
        /// When true, StartActivitiesSync refreshes the dashboard at its end.
        /// AddAllOnlineActivities clears it after refreshing early, and that finally block sets it
        /// back to true.
        /// </summary>
        public bool shouldRefreshDashboard = true;



        #endregion



        public BackGroundServices(IServiceCaller serviceCaller, SQLServices sqlServices, IApiServices apiServices, IFirebaseEventTracker firebaseEventTracker)

        {

            SQLServices = sqlServices;

            ApiServices = apiServices;

            ServiceCaller = serviceCaller;

            FirebaseEventTrackerCaller = firebaseEventTracker;

        }



        /// <summary>
        /// Visibility is sent through the messenger, so any registered listener for the message can
        /// react.
        /// </summary>
        public void ShowProgressBar(bool show)

        {

            WeakReferenceMessenger.Default.Send(new ShowProgressBarMessage(show));

        }



        private void UpdateFirstTimeControlMessage(string message)

        {

            WeakReferenceMessenger.Default.Send(new UpdateFirstTimeLabelMessage(message));

        }



        /// <summary>
        /// Requests termination and polls every 100 ms until IsSync is false, then clears the
        /// request. There is no time limit, so it returns only after every running stage has
        /// cleared its flag. When nothing is running it only logs.
        /// </summary>
        public async Task TerminateBackgroundSync()

        {

            if (IsSync)

            {

                App.Log(" -> SYNC: Terminating background sync process");

                SetTerminateBackgroundSync = true;



                while (IsSync)

                {

                    App.Log(" -> SYNC: Waiting for background sync process to terminate: " +

                        $"IsSync: {IsSync} IsSyncFormsAndLists: {IsSyncFormsAndLists}," +

                        $"IsSyncActivitySummaries: {IsSyncActivitySummaries}, IsSyncActivityDetails: {IsSyncActivityDetails}, IsSavingActivities: {IsSavingActivities}");

                    await Task.Delay(100);

                }



                SetTerminateBackgroundSync = false;

                App.Log(" -> SYNC: Background sync process terminated");

            }

            else

            {

                App.Log(" -> SYNC: TerminateBackgroundSync: No background sync process running");

            }

        }



        /// <summary>
        /// Replaces the pending lists with new empty ones instead of clearing them, and resets the
        /// page offset and the account error.
        /// </summary>
        private void ResetSyncVariables()

        {

            AccountError = false;

            ActivityCount = 0;

            pendingSaveActivityGuids = [];

            pendingFetchActivityGuids = [];

        }



        /// <summary>
        /// The order matters: the running sync is stopped and its state reset before the connection
        /// is closed, and the database is set up after the engine starts. SetupDatabase's result
        /// tells the later stages whether this is a first run.
        /// </summary>
        public async Task InitializeDatabaseAsync()

        {

            await TerminateBackgroundSync();

            ResetSyncVariables();

            await SQLServices.CloseConnection();



            SQLServices.StartDatabaseEngine();

            FirstTimeDatabaseCreated = await SQLServices.SetupDatabase();

        }



        public async Task LoadDataAsync()

        {

            try

            {

                // Releases any notification tap that was waiting for data loading; later calls
                // have no further effect.
                CanHandleNotification.TrySetResult(true);



                // On an existing database the stage flags are cleared before loading.
                if (!FirstTimeDatabaseCreated)

                {

                    IsSyncActivitySummaries = false;

                    IsSyncFormsAndLists = false;

                }



                if (App.IsConnected)

                {

                    var user = App.UserManager.GetCurrentUser();

                    if (user == null) return;



                    // The form-filling features stay hidden until GetUsersProgramMetaData turns
                    // them on.
                    App.IsDictationVisible = false;

                    App.IsTextFormFillingVisible = false;

                    App.IsImageFormFillingVisible = false;



                    // Not awaited; its results arrive through callbacks while the forms sync runs.
                    AuthenticateWithNLPServer(user);

                    // With loadSummariesAfter true, the forms pass raises IsSyncActivitySummaries
                    // before it finishes, so the summaries stage follows without a gap.
                    await LoadFormsFromAPI(user, true);



                    // AccountError was set during the forms pass when the server returned no
                    // forms.
                    if (AccountError)

                    {

                        await Shell.Current.DisplayAlert(AppResources.Error, AppResources.AccountError, AppResources.Ok);

                        IsSyncActivitySummaries = false;

                        IsSyncFormsAndLists = false;

                        return;

                    }



                    // A full summary pass without the last sync time, so server deletions can be
                    // detected.
                    await LoadActivitySummariesFromAPI(user, false);

                }

            }

            catch (Exception e)

            {

                App.Log(e);

            }

        }



        /// <summary>
        /// Returns true while a terminate request is pending. When it is checked after every stage
        /// flag is already down, it also clears the request, so a request made while nothing runs
        /// does not block the next sync.
        /// </summary>
        private bool CheckBackgroundTerminate()

        {

            if (SetTerminateBackgroundSync)

            {

                if (!IsSync)

                {

                    SetTerminateBackgroundSync = false;

                }



                return true;

            }



            return false;

        }



        /// <summary>
        /// Downloads activity summaries page by page into wrapper models, then starts the
        /// reconcile. With includeLastSyncTime, the user's LastSyncTime is sent with each request;
        /// otherwise DateTime.MinValue is sent. Paging ends on an empty page or a no-response
        /// error. Other errors, a changed user or a terminate request stop the whole pass without
        /// reconciling.
        /// </summary>
        public async Task LoadActivitySummariesFromAPI(UserDetail user, bool includeLastSyncTime = false)

        {

            IsSyncActivitySummaries = true;

            ShowProgressBar(true);

            ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(0, 0, AppResources.ActivitySummaries, true));

            App.Log(" -> BAR: initialize activity summaries");



            // Collects the wrappers of all pages before anything is reconciled.
            List<ActivityWrapperSqlModel> onlineActivityWrappers = new List<ActivityWrapperSqlModel>();



            int page = 1;



            bool hasMorePages = true;

            bool terminated = false;



            while (hasMorePages)

            {

                // terminated is set inside the callback and read on the next loop pass.
                if (CheckBackgroundTerminate() || terminated)

                {

                    IsSyncActivitySummaries = false;

                    ShowProgressBar(false);

                    return;

                }



                App.Log(" -> SYNC: Fetching activity summaries page: " + page);



                // The loop goes on with the values of hasMorePages and terminated as the callback
                // left them.
                await ApiServices.GetActivitySummaryList(page.ToString(), includeLastSyncTime ? user.LastSyncTime : DateTime.MinValue, (response, ex) =>

                {

                    // A changed account sets terminated, so the next loop pass stops without
                    // reconciling.
                    if (HasUserChanged(user))

                    {

                        IsSyncActivitySummaries = false;

                        terminated = true;

                        return;

                    }



                    // fetch every page until all are fetched

                    if (ex != null)

                    {

                        // Any error ends paging; what happens next depends on its type.
                        hasMorePages = false;

                        IsSyncActivitySummaries = false;



                        // A no-response error is taken as the end of the pages and is reported as
                        // a successful sync event. The reconcile still runs with the summaries
                        // collected so far.
                        if (ex is NoServerResponseException)

                        {

                            FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SYNC, Constant.FirebaseAnalytics.GetFireBasePreData(true, ex));

                            App.Log(" -> SYNC: No server response to fetch activity summaries - no more pages available");

                        }

                        else

                        {

                            // Other errors are reported as failed sync events and abandon the
                            // whole pass.
                            FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SYNC, Constant.FirebaseAnalytics.GetFireBasePreData(false, ex), ex);

                            App.Log(" -> SYNC: Error fetching activity summaries: " + ex.GetType().Name + ": " + ex.Message);

                            ShowProgressBar(false);

                            terminated = true;

                            return;

                        }



                    }



                    try

                    {

                        if (CheckBackgroundTerminate())

                        {

                            IsSyncActivitySummaries = false;

                            terminated = true;

                            return;

                        }



                        if (response != null)

                        {

                            if (response.activitySummary != null && response.activitySummary.Length > 0)

                            {

                                foreach (var summary in response.activitySummary)

                                {

                                    // Each summary becomes a wrapper that carries its own GUID and
                                    // its associated GUID.
                                    onlineActivityWrappers.Add(new ActivityWrapperSqlModel(summary)

                                    {

                                        AssociatedGuid = summary.associatedGuid ?? string.Empty,

                                        Guid = summary.guid ?? string.Empty,

                                    });



                                    if (App.UserManager != null)

                                    {

                                        // For a student, a summary with an associated GUID also
                                        // gives a second wrapper for the associated activity,
                                        // marked OwnedByEvaluator, so that activity is reconciled
                                        // and fetched as well.
                                        if (App.UserManager.GetCurrentUser()?.UserType == UserType.Student &&

                                                !string.IsNullOrWhiteSpace(summary.associatedGuid))

                                        {

                                            onlineActivityWrappers.Add(new ActivityWrapperSqlModel(summary)

                                            {

                                                Guid = summary.associatedGuid,

                                                OwnedByEvaluator = true

                                            });

                                        }

                                    }

                                }

                            }

                            else

                            {

                                // An empty or missing summary array marks the last page.
                                hasMorePages = false;

                            }



                            // A missing totalItems gives 0. The count shown is capped at the
                            // total, since student entries can push the collected count above it;
                            // for example, 120 collected against a total of 100 shows 100 of 100.
                            int numTotal = int.Parse(response?.totalItems ?? "0");

                            int num = onlineActivityWrappers.Count < numTotal ? onlineActivityWrappers.Count : numTotal;

                            ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(num, numTotal, AppResources.ActivitySummaries, true));

                            if (FirstTimeDatabaseCreated)

                            {

                                UpdateFirstTimeControlMessage(string.Format(AppResources.DownloadActivities, num, numTotal));

                            }



                            App.Log(" -> BAR: update activity summaries");

                        }

                        else

                        {

                            // A null response clears the flag but leaves hasMorePages unchanged.
                            IsSyncActivitySummaries = false;

                        }

                    }

                    catch (Exception ex2)

                    {

                        App.Log(" -> SYNC: Error fetching activity summaries: " + ex2);

                    }

                });

                // The page number goes up whatever the callback did; the loop condition decides
                // whether to continue.
                page++;

            }



            ShowProgressBar(false);

            // Details start before summaries end, so that the sync is never seen as over in between
            IsSyncActivityDetails = !terminated && !HasUserChanged(user);

            IsSyncActivitySummaries = false;



            // A terminated pass or an account switch skips the reconcile; the details flag was
            // already set to false above in that case.
            if (terminated || HasUserChanged(user))

            {

                return;

            }



            // Begin sync process with fetched summaries; a student's associated activity may be one of the summaries too
            onlineActivityWrappers = [.. onlineActivityWrappers.OrderBy(x => x.OwnedByEvaluator).DistinctBy(x => x.Guid)];

            // The list handed over is de-duplicated by GUID. Sorting puts OwnedByEvaluator false
            // before true, and only the first entry per GUID is kept, so an activity listed in its
            // own right wins over its evaluator-owned twin.
            await StartActivitiesSync(user, onlineActivityWrappers, includeLastSyncTime);

        }



        /// <summary>
        /// Decides what one activity needs from its local wrapper, server summary and tombstone,
        /// any of which can be null. A tombstone with an unchanged server token deletes on the
        /// server, a changed token fetches again, and no server copy removes it locally. A new
        /// server activity is added and fetched. A changed server token fetches, after asking the
        /// user if the local copy was edited too. An unchanged token with local edits uploads. A
        /// local-only activity uploads when edited and not a draft.
        /// </summary>
        private async Task ResolveActivityVersions(ActivityWrapperSqlModel offlineVersion, ActivityWrapperSqlModel onlineVersion, ActivityTombstone tombstone, List<ActivityWrapperSqlModel> pendingAddOfflineActivities)

        {

            // Locally deleted

            if (tombstone != null)

            {

                if (onlineVersion != null)

                {

                    // Check online activity last version token

                    if (onlineVersion.LastRemoteVersionToken == tombstone.LastRemoteVersionToken)

                    {

                        // Activity has not been modified on the server - remove

                        App.Log(" -> SYNC: Remove locally deleted activity on server: " + tombstone.Guid);



                        // The server delete is not awaited. Its callback removes the tombstone and
                        // wrapper only after the server confirms, so a failed delete leaves the
                        // tombstone for the next sync.
                        OnlineDeleteServerActivity(tombstone.Guid, async (response, ex) =>

                        {

                            FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SYNC_CONFLICT, Constant.FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);



                            if (ex != null)

                            {

                                App.Log(" -> SYNC: Error deleting activity from server: " + ex?.ToString());

                            }



                            // A terminate request also stops the local removal.
                            if (CheckBackgroundTerminate())

                            {

                                IsSyncActivityDetails = false;

                                return;

                            }



                            if (response)

                            {

                                await SQLServices.DeleteActivityTombStone(tombstone.Guid);

                                await SQLServices.DeleteActivityWrapperSql(tombstone.Guid);

                            }

                        });

                    }

                    else

                    {

                        // Activity has been modified on the server - fetch, clear tombstone, delete local version

                        App.Log(" -> SYNC: Tombstoned activity has been modified on server- re-fetch: " + tombstone.Guid);

                        // Only the fetch is queued here.
                        pendingFetchActivityGuids.Add(onlineVersion.Guid);

                    }

                }

                else

                {

                    // Add tombstone without a server counterpart - error

                    App.Log(" -> SYNC: WARNING: Remove tombstone with no matching activity on server: " + tombstone.Guid);

                    // With no server copy, the tombstone and any wrapper are removed locally.
                    await SQLServices.DeleteActivityTombStone(tombstone.Guid);

                    await SQLServices.DeleteActivityWrapperSql(tombstone.Guid);

                }

            }

            else if (onlineVersion != null)

            {

                if (offlineVersion == null)

                {

                    // Remote activity has been added - add to local database then fetch

                    App.Log(" -> SYNC: Add new activity from server: " + onlineVersion.Guid);

                    // The summary wrapper is inserted later by AddActivitiesLocally, and its
                    // details are downloaded after that.
                    pendingAddOfflineActivities.Add(onlineVersion);

                    pendingFetchActivityGuids.Add(onlineVersion.Guid);

                }

                else if (onlineVersion.LastRemoteVersionToken != offlineVersion.LastRemoteVersionToken)

                {

                    // Check if online activity has been modified (last version token)

                    if (offlineVersion.LocallyModified)

                    {

                        // Handle remote and local conflict

                        App.Log(" -> SYNC: Activity modified on server and on device: " + offlineVersion.Guid);



                        // The remote version takes precennce (auto accepted) during conflict resolution.

                        // This is a weighted approach rather than an absolute solution. Manual conflict resolution is also

                        // currently possible after the local version is opened since the last remote version taken precedence and is overwritten.

                        // To give the user and experience comparable to what PP and other device solutions offer

                        // we then present an alert. Here the user has the opportunity to decide whether the offline version

                        // should once again take precedence and if resolved everything goes back into the cue.



                        if (await Shell.Current.DisplayAlert(string.Empty, AppResources.VersionMismatchMessage, AppResources.Yes, AppResources.No))

                        {

                            // Yes keeps the local edits. The local copy takes the server's current
                            // token so that the upload is sent against the current server version,
                            // is saved locally again (which marks it modified) and is queued for
                            // upload. No queues a fetch, and the server copy replaces the local
                            // one.
                            Model.API.FetchActivityDetailApiModel.ResponseActivity responseActivity = await GetActivityByGuid(offlineVersion.Guid, false);



                            if (responseActivity != null && responseActivity.guid != null)

                            {

                                responseActivity.versionToken = onlineVersion.LastRemoteVersionToken;



                                ActivityContentsSqlModel activityContentsSqlModel = new ActivityContentsSqlModel()

                                {

                                    ID = responseActivity.guid,

                                    XMLContents = ExtensionSerialize.SerializeXml(responseActivity)

                                };



                                await SaveOfflineActivity(activityContentsSqlModel, responseActivity);

                                pendingSaveActivityGuids.Add(offlineVersion.Guid);

                            }



                            // A failed local read queues neither upload nor fetch.
                            return;

                        }

                        else

                        {

                            App.Log(" -> SYNC: Fetching remotely modified activity from server: " + onlineVersion.Guid);

                            pendingFetchActivityGuids.Add(onlineVersion.Guid);

                        }

                    }

                    else

                    {

                        // Fetch remotely modified activity

                        App.Log(" -> SYNC: Fetching remotely modified activity from server: " + onlineVersion.Guid);

                        pendingFetchActivityGuids.Add(onlineVersion.Guid);

                    }

                }

                else if (offlineVersion.LocallyModified)

                {

                    // No remote modifications and only local modification - push local version

                    App.Log(" -> SYNC: Saving locally modified activity to server: " + offlineVersion.Guid);

                    // The server has not changed since the last sync, so the local edits are
                    // pushed as they are.
                    pendingSaveActivityGuids.Add(offlineVersion.Guid);

                }

                else

                {

                    // Nothing to do

                    // Offline and last sync version tokens are identical and there are no local modifications.

                    // Presumably this means everything is up to date

                }

            }

            else if (offlineVersion != null)

            {

                // Handle save draft

                if (offlineVersion.LocallyModified && !offlineVersion.IsDraft)

                {

                    // A local-only activity with edits is uploaded unless it is a draft; drafts
                    // stay local.
                    pendingSaveActivityGuids.Add(offlineVersion.Guid);

                }

            }

            else

            {

                // Reached only when all three inputs are null.
                App.Log(" -> SYNC ERROR: Activity to resolve is not available locally or on server");

            }

        }



        /// <summary>
        /// Reconciles first and then transfers data. It compares the summaries with local wrappers
        /// and tombstones, applies local inserts and deletions, records the sync time, then
        /// downloads queued details and uploads queued edits. With an empty local database, every
        /// summary is inserted and fetched. The finally block clears the saving flag, hides the bar
        /// and refreshes the dashboard unless AddAllOnlineActivities already did.
        /// </summary>
        private async Task StartActivitiesSync(UserDetail user, List<ActivityWrapperSqlModel> onlineActivityWrappers, bool includeLastSyncTime)

        {

            App.Log(" -> SYNC: Starting activity details sync process");

            IsSyncActivityDetails = true;



            try

            {

                // List of offline for reconcilliation

                ResetSyncVariables();

                // Server wrappers to insert locally. ResolveActivityVersions fills it and
                // DeleteActivitiesLocally can remove entries from it.
                List<ActivityWrapperSqlModel> pendingAddOfflineActivities = new List<ActivityWrapperSqlModel>();



                // Used to compare online and offline version tokens for conflict resolution

                offlineActivityWrappers = await ReadAllActivityWrappersFromDatabaseAsync();



                if (offlineActivityWrappers.Count > 0)

                {

                    // Load tombstone records into a list for integrity checking

                    // Locally deleted activities may exist as tombstones

                    activityTombstonesList = await ReadActivityTombstones();



                    // Convert all lists to dictionaries, with GUID as key, for efficient retrieval

                    Dictionary<string, ActivityWrapperSqlModel> offlineActivityWrappersDict = offlineActivityWrappers.ToDictionary(x => x.Guid) ?? [];

                    // The server wrappers were de-duplicated by GUID in
                    // LoadActivitySummariesFromAPI, so this finds no duplicate keys.
                    Dictionary<string, ActivityWrapperSqlModel> onlineActivityWrappersDict = onlineActivityWrappers.ToDictionary(x => x.Guid) ?? [];



                    // Those activities that are present offline, but not present online, have been deleted from the server

                    var deletedActivitiesFromOnline = offlineActivityWrappersDict

                        .Where(x => !onlineActivityWrappersDict.ContainsKey(x.Key))

                        .Select(x => x.Value);



                    // Add and update activities on the local database as per last version token

                    Dictionary<string, ActivityTombstone> activityTombstonesDict = activityTombstonesList?.ToDictionary(x => x.Guid) ?? [];



                    // Resolve offline activity versions first

                    if (!await ProcessOfflineActivities(activityTombstonesDict, onlineActivityWrappersDict, pendingAddOfflineActivities)) return;



                    // Resolve online activity versions next, if not associated with an offline version

                    if (!await ProcessOnlineActivities(onlineActivityWrappers, activityTombstonesDict, offlineActivityWrappersDict, pendingAddOfflineActivities)) return;



                    // Local deletions are inferred only from a pass made without the last sync
                    // time.
                    if (!includeLastSyncTime)

                    {

                        // Remove deleted activities from local database

                        if (!await DeleteActivitiesLocally(deletedActivitiesFromOnline, pendingAddOfflineActivities)) return;

                    }



                    // Add new activities to local database

                    if (!await AddActivitiesLocally(pendingAddOfflineActivities)) return;



                    // Add missing activity details that do not have locally stored details

                    // Covers the interruption case where activity summaries were stored, but details weren't

                    await AddMissingActivityDetails();

                }

                else

                {

                    // First time load or skipped sync after initial logon

                    // Add all activities to local database

                    if (!await AddAllOnlineActivities(onlineActivityWrappers)) return;

                }



                // Update last sync time

                user.LastSyncTime = DateTime.UtcNow;

                // The sync time is stored before details are downloaded or edits uploaded.
                await App.UserManager.StoreCurrentUserChanges();



                // Saving is marked before the details end, so that the sync is never seen as over in between
                IsSavingActivities = pendingSaveActivityGuids.Count > 0;



                // Fetch remote activities

                if (pendingFetchActivityGuids.Count > 0)

                {

                    // Checked again because the reconcile above may have taken a while.
                    if (CheckBackgroundTerminate() || HasUserChanged(user))

                    {

                        IsSyncActivityDetails = false;

                        return;

                    }



                    App.Log(" -> SYNC: Fetching activity details for {0} activities", pendingFetchActivityGuids.Count);

                    // Duplicates are removed before paging, so the ActivityCount offsets match the
                    // list that SyncActivityBatch pages through.
                    pendingFetchActivityGuids = [.. pendingFetchActivityGuids.Distinct()];



                    ShowProgressBar(true);

                    ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(0, pendingFetchActivityGuids.Count, AppResources.ActivityDetails, true));

                    App.Log(" -> BAR: initialize activity details");



                    // Returns only after every page has been downloaded or the chain stopped.
                    await SyncActivityBatch(user, onlineActivityWrappers);

                    shouldRefreshDashboard = true;

                }

                else

                {

                    // Nothing to download, so the details stage ends here.
                    IsSyncActivityDetails = false;

                }



                // Save remote activities

                if (pendingSaveActivityGuids.Count > 0)

                {

                    ShowProgressBar(true);

                    ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(0, pendingSaveActivityGuids.Count, AppResources.Activities, false));

                    App.Log(" -> BAR: initialize saving to server");

                    // Uploads run only after all detail downloads have finished.
                    await SyncSaveActivities(user);

                }

            }

            catch (Exception e)

            {

                App.Log(" -> SYNC: Error during activity sync process: " + e);

                IsSyncActivityDetails = false;

            }

            finally

            {

                App.Log(" -> SYNC: Activity sync process complete");

                // Cleared here too, because the early returns above skip SyncSaveActivities after
                // the flag was raised.
                IsSavingActivities = false;

                ShowProgressBar(false);



                if (shouldRefreshDashboard)

                {

                    // The refresh is skipped when the database is not available.
                    if (this.SQLServices.IsDatabaseAvailable)

                    {

                        await App.RefreshDashboardAndSummaries();

                    }

                }



                // Set back to true so that the next sync refreshes again unless it opts out.
                shouldRefreshDashboard = true;

            }

        }



        /// <summary>
        /// Visits every local wrapper and resolves it with its tombstone and server copy. As soon
        /// as termination is requested it clears the details flag and returns false, and the caller
        /// then abandons the reconcile.
        /// </summary>
        private async Task<bool> ProcessOfflineActivities(Dictionary<string, ActivityTombstone> activityTombstonesDict, Dictionary<string, ActivityWrapperSqlModel> onlineActivityWrappersDict, List<ActivityWrapperSqlModel> pendingAddOfflineActivities)

        {

            if (offlineActivityWrappers.Count > 0)

            {

                App.Log(" -> SYNC: Resolving {0} offline activities", offlineActivityWrappers.Count);

                foreach (var e in offlineActivityWrappers)

                {

                    if (CheckBackgroundTerminate())

                    {

                        IsSyncActivityDetails = false;

                        return false;

                    }



                    // Check if offline activity has been tombstoned

                    activityTombstonesDict.TryGetValue(e.Guid, out ActivityTombstone tombstone);



                    // Check if matching online activity exists

                    onlineActivityWrappersDict.TryGetValue(e.Guid, out ActivityWrapperSqlModel onlineVersion);



                    await ResolveActivityVersions(e, onlineVersion, tombstone, pendingAddOfflineActivities);

                }

            }



            return true;

        }



        /// <summary>
        /// Covers server activities with no local wrapper, which the offline pass cannot see.
        /// Activities that have a wrapper were already resolved there.
        /// </summary>
        private async Task<bool> ProcessOnlineActivities(List<ActivityWrapperSqlModel> onlineActivityWrappers, Dictionary<string, ActivityTombstone> activityTombstonesDict, Dictionary<string, ActivityWrapperSqlModel> offlineActivityWrappersDict, List<ActivityWrapperSqlModel> pendingAddOfflineActivities)

        {

            if (onlineActivityWrappers != null)

            {

                App.Log(" -> SYNC: Resolving {0} online activities", onlineActivityWrappers.Count);

                foreach (var activity in onlineActivityWrappers)

                {

                    if (CheckBackgroundTerminate())

                    {

                        IsSyncActivityDetails = false;

                        return false;

                    }



                    // Check if matching offline activity has been tombstoned

                    activityTombstonesDict.TryGetValue(activity.Guid, out ActivityTombstone tombstone);



                    // Check if matching offline activity exists

                    offlineActivityWrappersDict.TryGetValue(activity.Guid, out ActivityWrapperSqlModel offlineVersion);



                    if (offlineVersion == null)

                    {

                        await ResolveActivityVersions(offlineVersion, activity, tombstone, pendingAddOfflineActivities);

                    }

                }

            }



            return true;

        }



        /// <summary>
        /// Local wrappers missing from the server list are removed unless they are locally
        /// modified, so unsent edits survive. A pending insert with the same GUID is dropped as
        /// well.
        /// </summary>
        private async Task<bool> DeleteActivitiesLocally(IEnumerable<ActivityWrapperSqlModel> deletedActivitiesFromOnline, List<ActivityWrapperSqlModel> pendingAddOfflineActivities)

        {

            if (deletedActivitiesFromOnline != null && deletedActivitiesFromOnline.Any())

            {

                App.Log(" -> SYNC: Removing {0} activities from local database", deletedActivitiesFromOnline.Count());

                foreach (var item in deletedActivitiesFromOnline)

                {

                    if (CheckBackgroundTerminate())

                    {

                        IsSyncActivityDetails = false;

                        return false;

                    }



                    if (pendingAddOfflineActivities != null && pendingAddOfflineActivities.Count > 0)

                    {

                        ActivityWrapperSqlModel pendingMatchActivity = pendingAddOfflineActivities.FirstOrDefault(x => x.Guid == item.Guid);

                        if (pendingMatchActivity != null)

                        {

                            pendingAddOfflineActivities.Remove(pendingMatchActivity);

                        }

                    }



                    if (!item.LocallyModified)

                    {

                        // Delete activity wrapper record

                        await SQLServices.DeleteActivityWrapperSql(item.Guid);

                    }

                }

            }



            return true;

        }



        /// <summary>
        /// Inserts all pending wrappers in one bulk call.
        /// </summary>
        private async Task<bool> AddActivitiesLocally(List<ActivityWrapperSqlModel> pendingAddOfflineActivities)

        {

            if (pendingAddOfflineActivities != null && pendingAddOfflineActivities.Count > 0)

            {

                if (CheckBackgroundTerminate())

                {

                    IsSyncActivityDetails = false;

                    return false;

                }



                App.Log(" -> SYNC: Adding {0} activities to local database", pendingAddOfflineActivities.Count);

                await SQLServices.BulkInsertActivityWrappers(pendingAddOfflineActivities);

            }



            return true;

        }



        /// <summary>
        /// A local wrapper without a contents row gets its GUID queued for download. This recovers
        /// from a pass where summaries were stored but details were not. It uses
        /// offlineActivityWrappers as read at the start of the reconcile.
        /// </summary>
        private async Task AddMissingActivityDetails()

        {

            var activityDetailGUIDs = await SQLServices.GetActivitiesDetailGUIDs();

            var missingActivityDetails = offlineActivityWrappers.Where(x => !activityDetailGUIDs.Contains(x.Guid)).Select(x => x.Guid);



            if (missingActivityDetails != null && missingActivityDetails.Any())

            {

                if (CheckBackgroundTerminate())

                {

                    IsSyncActivityDetails = false;

                    return;

                }



                App.Log(" -> SYNC: Fetching missing activity details for {0} activities", missingActivityDetails.Count());

                pendingFetchActivityGuids.AddRange(missingActivityDetails);

            }

        }



        /// <summary>
        /// First-run path. It bulk-inserts every server wrapper, refreshes the dashboard at once so
        /// the list shows before details arrive, and queues every GUID for download.
        /// </summary>
        private async Task<bool> AddAllOnlineActivities(List<ActivityWrapperSqlModel> onlineActivityWrappers)

        {

            if (CheckBackgroundTerminate())

            {

                IsSyncActivityDetails = false;

                return false;

            }



            App.Log(" -> SYNC: No activities in local database - add all {0} from API", onlineActivityWrappers.Count);



            await SQLServices.BulkInsertActivityWrappers(onlineActivityWrappers);

            await App.RefreshDashboardAndSummaries();

            shouldRefreshDashboard = false;



            foreach (ActivityWrapperSqlModel activity in onlineActivityWrappers)

            {

                pendingFetchActivityGuids.Add(activity.Guid);

            }



            return true;

        }



        /// <summary>
        /// Merges server values into a local wrapper in place and returns it. Empty strings and
        /// unset dates in onlineActivity are skipped so they do not overwrite stored values; a
        /// DateTime with zero ticks has a hash code of zero, which is what the date checks test.
        /// LocallyModified is copied without condition. When full details are given, the summary,
        /// activity date and search text are recomputed from them, each only when not empty.
        /// </summary>
        private ActivityWrapperSqlModel UpdateActivityWrapper(ActivityWrapperSqlModel activityWrapper, ActivityWrapperSqlModel onlineActivity = null, ResponseActivity onlineActivityDetails = null)

        {

            if (onlineActivity != null)

            {

                if (!string.IsNullOrEmpty(onlineActivity.ActivityContentId))

                {

                    activityWrapper.ActivityContentId = onlineActivity.ActivityContentId;

                }



                if (onlineActivity.ActivityDate.GetHashCode() != 0)

                {

                    activityWrapper.ActivityDate = onlineActivity.ActivityDate;

                }



                if (!string.IsNullOrEmpty(onlineActivity.AssociatedGuid))

                {

                    activityWrapper.AssociatedGuid = onlineActivity.AssociatedGuid;

                }



                if (!string.IsNullOrEmpty(onlineActivity.EvalRole))

                {

                    activityWrapper.EvalRole = onlineActivity.EvalRole;

                }



                if (!string.IsNullOrEmpty(onlineActivity.EvaluationStatus))

                {

                    activityWrapper.EvaluationStatus = onlineActivity.EvaluationStatus;

                }



                if (onlineActivity.LastModifiedDate.GetHashCode() != 0)

                {

                    activityWrapper.LastModifiedDate = onlineActivity.LastModifiedDate;

                }



                if (!string.IsNullOrEmpty(onlineActivity.Summary))

                {

                    activityWrapper.Summary = onlineActivity.Summary;

                }



                if (onlineActivity.LastModifiedDate.GetHashCode() != 0)

                {

                    activityWrapper.LastModifiedDate = onlineActivity.LastModifiedDate;

                }



                if (!string.IsNullOrEmpty(onlineActivity.LastRemoteVersionToken))

                {

                    activityWrapper.LastRemoteVersionToken = onlineActivity.LastRemoteVersionToken;

                }



                activityWrapper.LocallyModified = onlineActivity.LocallyModified;

            }



            if (onlineActivityDetails != null)

            {

                var summaryString = SummaryGenerator(onlineActivityDetails);



                if (!string.IsNullOrEmpty(summaryString))

                {

                    activityWrapper.Summary = summaryString;

                }



                var activityDate = FindDateValue(onlineActivityDetails);



                // An unset date from the details is ignored, so the stored date stays.
                if (activityDate.HasValue && activityDate.GetValueOrDefault().GetHashCode() != 0)

                {

                    activityWrapper.ActivityDate = activityDate.Value;

                }



                var searchText = SearchTextPrepare(onlineActivityDetails);



                if (!string.IsNullOrWhiteSpace(searchText))

                {

                    activityWrapper.SearchText = searchText;

                }

            }



            return activityWrapper;

        }



        public async Task<ActivityCountModel> GetActivityCount()

        {

            return await SQLServices.GetActivityCount();

        }



        public async Task<ActivityCountModel> GetLocallyModifiedActivityCount()

        {

            return await SQLServices.GetLocallyModifiedActivityCount();

        }



        public async Task<UserType> GetUserType()

        {

            return await SQLServices.GetUserType();

        }

    }

}
