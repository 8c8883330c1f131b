/*
 * Moves activity records between the server and the local database: it fetches full activity
 * details in pages, saves edited activities back to the server and resolves the conflicts that
 * arise. SyncActivityBatch walks pendingFetchActivityGuids a page at a time, using ActivityCount
 * as the offset, and calls itself until every GUID is fetched. SyncSaveActivities pushes each
 * pending GUID through SaveOnlineActivity and collects the failures for the user. Each activity
 * has a wrapper row, holding summary, dates, tokens and flags, and a contents row holding the full
 * activity as XML; UpdateActivityFromServerResponse and SaveOfflineActivity write the two
 * together. Notification taps are also handled here, and they wait on CanHandleNotification before
 * opening an activity.
 */
using CommunityToolkit.Maui.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Firebase.CloudMessaging.EventArgs;
using Selvaro.Constant;
using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivitiesDetailApiModel;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.API.SaveActivityResponse;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Selvaro.Views;
using static Selvaro.Constant.CommonClass;

namespace Selvaro.Services
{
    public partial class BackGroundServices
    {
        #region Load Activity Wrapper From DB
        /// <summary>
        /// Also refreshes the shared offlineActivityWrappers list, which StartActivitiesSync and
        /// AddMissingActivityDetails read later.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> ReadAllActivityWrappersFromDatabaseAsync()
        {
            offlineActivityWrappers = await SQLServices.ReadAllActivityWrapper();
            return offlineActivityWrappers;
        }

        public async Task<List<ActivityWrapperSqlModel>> SearchActivities(string searchText, DateTime? startDate, DateTime? endDate, bool searchEvaluations, string evaluationStatus, bool? showDrafts)
        {
            return await SQLServices.SearchActivities(searchText, startDate, endDate, searchEvaluations, evaluationStatus, showDrafts);
        }

        /// <summary>
        /// Caches the result in activityTombstonesList as well as returning it.
        /// </summary>
        public async Task<List<ActivityTombstone>> ReadActivityTombstones()
        {
            activityTombstonesList = await SQLServices.GetActivityTombstone();
            return activityTombstonesList;
        }

        /// <summary>
        /// Overwrites the shared offlineActivityWrappers list with the recent subset. A reconcile
        /// that runs afterwards has to read the full list again, as StartActivitiesSync does.
        /// </summary>
        public async Task<List<ActivityWrapperSqlModel>> RecentActivitiesList()
        {
            offlineActivityWrappers = await SQLServices.RecentActivities();
            return offlineActivityWrappers;
        }

        public async Task<List<ActivityWrapperSqlModel>> GetActivitiesList()
        {
            return await SQLServices.GetActivitiesList();
        }

        public async Task<List<ActivityWrapperSqlModel>> RecentEvaluationsList()
        {
            return await SQLServices.RecentEvaluations();
        }

        public async Task<List<ActivityWrapperSqlModel>> GetEvaluationList()
        {
            return await SQLServices.GetEvaluationList();
        }
        #endregion

        /// <summary>
        /// Stores a server copy of an activity. The contents row is always written. The wrapper is
        /// only changed in memory and returned for the caller to save, or null is returned when no
        /// wrapper exists for the GUID.
        /// </summary>
        private async Task<ActivityWrapperSqlModel> UpdateActivityFromServerResponse(ResponseActivity responseActivity, List<ActivityWrapperSqlModel> onlineActivityWrappers = null)
        {
            ActivityContentsSqlModel onlineActivityContentsSqlModel = new()
            {
                ID = responseActivity.guid ?? string.Empty,
                XMLContents = ExtensionSerialize.SerializeXml(responseActivity)
            };

            var summaryString = SummaryGenerator(responseActivity);

            var activityDate = FindDateValue(responseActivity);

            ActivityWrapperSqlModel activityWrapperSql = await SQLServices.GetActivityWrapperSqlbyGUID(responseActivity.guid ?? string.Empty);
            ActivityWrapperSqlModel updatedWrapper = null;

            if (activityWrapperSql != null)
            {
                // A fresh model is used so that only the summary's token, associated GUID,
                // evaluation role and status are carried over. Its LocallyModified is false and
                // UpdateActivityWrapper copies that flag, so the returned wrapper is no longer
                // marked as locally modified.
                ActivityWrapperSqlModel onlineActivity = new();

                if (onlineActivityWrappers != null && onlineActivityWrappers.Count > 0)
                {
                    // Without a matching summary, the fresh model stays empty and only the details
                    // below update the wrapper.
                    ActivityWrapperSqlModel onlineActivityMatchingGuid = onlineActivityWrappers.FirstOrDefault(x => x.Guid == responseActivity.guid);
                    if (onlineActivityMatchingGuid != null)
                    {
                        onlineActivity.LastRemoteVersionToken = onlineActivityMatchingGuid.LastRemoteVersionToken;
                        onlineActivity.AssociatedGuid = onlineActivityMatchingGuid.AssociatedGuid;
                        onlineActivity.EvalRole = onlineActivityMatchingGuid.EvalRole;
                        onlineActivity.EvaluationStatus = onlineActivityMatchingGuid.EvaluationStatus;
                    }
                }

                // Also recomputes the summary, activity date and search text from the full
                // details.
                updatedWrapper = UpdateActivityWrapper(activityWrapperSql, onlineActivity, responseActivity);
            }

            await SQLServices.InsertIntoActivityContent(onlineActivityContentsSqlModel);
            return updatedWrapper;
        }

        /// <summary>
        /// Opens the activity named in a tapped push notification and then refreshes the activity
        /// summaries. The work runs on the main thread and waits on CanHandleNotification, which
        /// LoadDataAsync completes, so a tap that launches the app is handled only after data
        /// loading has begun. Early returns still pass through finally, which clears the busy state
        /// and sends an analytics event with handled set to false.
        /// </summary>
        public void GoToActivityFromNotification(FCMNotificationTappedEventArgs p)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                bool handled = false;

                try
                {
                    if (Shell.Current != null)
                    {
                        Shell.Current.IsBusy = true;
                    }

                    var data = p.Notification.Data;
                    foreach (KeyValuePair<string, string> pair in data)
                    {
                        App.Log(pair.Key + " : " + pair.Value);
                    }

                    // Both the user key and the activity payload key must be present.
                    if (!data.TryGetValue("user", out string usernameOrEmail) ||
                        !data.TryGetValue("activityChangedNotification", out string activityNotification))
                    {
                        return;
                    }

                    // Waits here until LoadDataAsync has released notification handling; once
                    // released, this wait returns at once.
                    await CanHandleNotification.Task;

                    // we ensure which user this notification is for
                    UserDetail user = App.UserManager.FindUser(usernameOrEmail);
                    // Notifications for an account not known on this device are ignored.
                    if (user == null)
                    {
                        return;
                    }

                    string message = null;
                    // Android puts the text under message. iOS nests it as alert inside the aps
                    // entry, which uses a key = value; layout instead of JSON and goes through
                    // ParseToDictionary. A notification without text is ignored.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        data.TryGetValue("message", out message);
                    }
                    else if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        if (data.TryGetValue("aps", out string obj))
                        {
                            var dict = ParseToDictionary(obj);
                            if (dict.TryGetValue("alert", out object val))
                            {
                                message = val.ToString();
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(message))
                    {
                        return;
                    }

                    // we need to check if the user clicks on the "View" option during the activity notification
                    bool isOpenActivity = false;
                    // Without an action identifier, the tap was on the notification itself and
                    // opens the activity; with one, only the View action opens it.
                    if (data.TryGetValue("action_identifier", out string actionIdentifier))
                    {
                        isOpenActivity = (actionIdentifier == "View");
                    }
                    else
                    {
                        isOpenActivity = true;
                    }

                    if (isOpenActivity)
                    {
                        // Switches to the notification's account before any lookup, so that
                        // GetActivityByGuid reads that user's database.
                        await App.UserManager.SwitchAccount(user, false);
                        // On iOS the activity payload uses the same key = value; layout, so it is
                        // parsed and turned into JSON before the shared JSON path.
                        if (DeviceInfo.Platform == DevicePlatform.iOS)
                        {
                            Dictionary<string, object> dict = ParseToDictionary(activityNotification);
                            activityNotification = JsonConvert.SerializeObject(dict);
                        }
                        if (JsonConvert.DeserializeObject(activityNotification) is not JObject jObject)
                        {
                            return;
                        }

                        // A missing activityId gives an empty GUID, which normally finds nothing
                        // and stops below.
                        var activityId = jObject.TryGetValue("activityId", out var id) ? id.ToString() : "";
                        // Looks in local storage first and falls back to the server; an unknown
                        // activity stops here.
                        var preActivity = await GetActivityByGuid(activityId);
                        if (preActivity == null)
                        {
                            App.Log(" -> NOTIFICATIONS: Error opening activity for editing: activity not found");
                            return;
                        }

                        // Without additionalInfo no page is opened, but the summary refresh below
                        // can still run.
                        if (jObject.TryGetValue("additionalInfo", out var additionalVals))
                        {
                            if (JsonConvert.DeserializeObject(additionalVals.ToString()) is not JObject addData)
                            {
                                return;
                            }

                            string evaluationStatus = addData.TryGetValue("evaluationStatus", out var evalStat) ? evalStat.ToString() : "";
                            string status = TranslationHelper.EvaluationStatusDisplay(evaluationStatus);
                            var associatedActivityId = jObject.TryGetValue("associatedActivityId", out var evalActivityId) ? evalActivityId.ToString() : string.Empty;

                            // The associated activity is always fetched from the server, so the
                            // changed branch shows the server's latest copy.
                            var associatedActivity = await GetActivityByGuid(associatedActivityId, true);
                            // There are three ways to open. A student seeing a completed
                            // evaluation gets the activity, with recent history when an associated
                            // id exists. A changed evaluation opens the associated activity, or
                            // the activity itself if that fetch failed. Every other status opens
                            // the activity itself.
                            if (App.UserManager.GetCurrentUser()?.UserType == UserType.Student &&
                                evaluationStatus == EvaluationStatusValue.complete.ToString())
                            {
                                bool includeRecentHistory = !string.IsNullOrWhiteSpace(associatedActivityId);
                                Shell.Current?.Navigation?.PushAsync(new EditActivityPage(new EditActivityViewModel(preActivity, status, includeRecentHistory, associatedActivityId, false, true, true)));
                            }
                            else if (evaluationStatus == EvaluationStatusValue.changed.ToString())
                            {
                                Shell.Current?.Navigation?.PushAsync(new EditActivityPage(new EditActivityViewModel(associatedActivity ?? preActivity, status, false, "", false, true, true)));
                            }
                            else
                            {
                                Shell.Current?.Navigation?.PushAsync(new EditActivityPage(new EditActivityViewModel(preActivity, status, false, "", false, true, true)));
                            }

                            App.Log($" -> NOTIFICATIONS: Going to ActivityId: {activityId}");
                        }
                    }

                    // The refresh runs only when the notification named the user by user name, so
                    // a match found by email skips it, and only when no sync or save is running.
                    if (usernameOrEmail == user.UserName && !IsSync && !IsSavingActivities)
                    {
                        // refreshes activities and forms for updates after toast notification is displayed
                        await LoadActivitySummariesFromAPI(user);
                    }

                    handled = true;
                }
                catch (Exception e)
                {
                    App.Log(" -> NOTIFICATIONS: Error receiving notification: " + e);
                    FirebaseEventTrackerCaller.SendException(e);
                }
                finally
                {
                    if (Shell.Current != null)
                    {
                        Shell.Current.IsBusy = false;
                    }

                    // Sent for every tap that got this far, with handled true only when the try
                    // block reached its end.
                    FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_NOTIFICATION, Constant.FirebaseAnalytics.GetFireBasePreData(handled));
                }
            });
        }

        // secondary parser to parse json values iO json string
        static Dictionary<string, object> ParseToDictionary(string input)
        {

            // Splits key = value; pairs. A value is either text up to the next semicolon or one
            // brace block without inner braces, and a brace block is parsed recursively. For
            // example, {alert = "Hi"; badge = 1;} gives alert Hi and badge 1. A pair must end with
            // a semicolon to be captured, and quotes around plain values are trimmed. Empty input
            // gives an empty dictionary.
            var result = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(input))
                return result;

            // Removes every leading and trailing brace of the outer block before matching.
            input = input.Trim().Trim('{', '}');

            var matches = System.Text.RegularExpressions.Regex.Matches(input, @"(\w+)\s*=\s*({[^}]*}|[^;]*);");

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var key = match.Groups[1].Value.Trim();
                var value = match.Groups[2].Value.Trim();

                if (value.StartsWith("{"))
                {
                    result[key] = ParseToDictionary(value);
                }
                else
                {
                    result[key] = value.Trim('"');
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the stored activity when there is one and getOnlineVersion is false. Otherwise
        /// it requests that single GUID from the server, stores the result and returns it, or
        /// returns null on any failure. Forcing the online version replaces the stored contents
        /// with the server copy.
        /// </summary>
        public async Task<ResponseActivity> GetActivityByGuid(string guid, bool getOnlineVersion = false)
        {
            ResponseActivity offlineActivity = await GetOfflineActivityByGuid(guid);
            if(offlineActivity != null && !getOnlineVersion)
            {
                return offlineActivity;
            }

            App.Log(" -> FETCH: Activity not available offline, fetching from server: " + guid);
            // The detail service takes a list, so the single GUID is wrapped in one.
            List<String> guidList = new(1){guid};
            TaskCompletionSource<ResponseActivity> tcs = new ();
            ApiServices.GetActivitiesDetail(guidList, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> FETCH: Error fetching single activity detail: " + ex?.ToString());
                    tcs.TrySetResult(null);
                }
                else
                {
                    try
                    {
                        if (response == null)
                        {
                            App.Log(" -> FETCH: Invalid or missing response from server when fetching activity details");
                            tcs.TrySetResult(null);
                            return;
                        }

                        var respActivities = response?.Activities?.Activity;
                        if (respActivities == null)
                        {
                            App.Log(" -> FETCH: No activity in response");
                            tcs.TrySetResult(null);
                            return;
                        }

                        // Only the first activity of the response is used.
                        ResponseActivity responseActivity = respActivities.FirstOrDefault();
                        if(responseActivity == null)
                        {
                            App.Log(" -> FETCH: No activities in list");
                            tcs.TrySetResult(null);
                            return;
                        }

                        // Update the wrapper and the activity contents with the fetched activity
                        ActivityWrapperSqlModel activityWrapper = await UpdateActivityFromServerResponse(responseActivity);
                        if(activityWrapper != null)
                        {
                            List<ActivityWrapperSqlModel> activityWrapperSqlModels = [activityWrapper];
                            await SQLServices.UpdateActivityWrappers(activityWrapperSqlModels);
                        }
                        tcs.TrySetResult(responseActivity);
                    }
                    catch (Exception ex2)
                    {
                        App.Log(" -> FETCH: Error fetching activity details: " + ex2);
                        tcs.TrySetResult(null);
                    }
                }
            });
            return await tcs.Task;
        }

        /// <summary>
        /// Fetches one page of pending activity details, stores it and recurses for the next page,
        /// so the awaited task finishes only after the whole chain. A page starts at ActivityCount
        /// in the distinct GUID list and holds up to Constants.ActivityDetailSyncPageSize GUIDs.
        /// With 250 GUIDs and a page size of 100, the calls cover 0–99, 100–199 and 200–249.
        /// ActivityCount grows by the activities actually returned, so a page answered with 90 of
        /// 100 makes the next page start at 90.
        /// </summary>
        public async Task SyncActivityBatch(UserDetail user, List<ActivityWrapperSqlModel> onlineActivityWrappers = null)
        {
            if (CheckBackgroundTerminate() || HasUserChanged(user))
            {
                IsSyncActivityDetails = false;
                return;
            }

            // Completed in the callback's finally block, after any recursive call for the next
            // page has finished.
            TaskCompletionSource<bool> tcs = new();

            // Filter pendingFetchActivityGuids to remove duplicates
            var pendingFetchActivityGuidsDistinct = pendingFetchActivityGuids.Distinct().ToList();

            // An empty queue ends the stage at once.
            if (pendingFetchActivityGuidsDistinct.Count == 0)
            {
                IsSyncActivityDetails = false;
                return;
            }

            // Uses the get api detail service to fetch activity details.
            // This should be called incrementally within a recursive routine as there are limitations to this service.
            var pendingFetchActivityGuidsDistinctActivitiesBatch = pendingFetchActivityGuidsDistinct.Skip(ActivityCount).Take(Constants.ActivityDetailSyncPageSize).ToList();

            // Reached when ActivityCount has already passed the end of the list.
            if (pendingFetchActivityGuidsDistinctActivitiesBatch == null || pendingFetchActivityGuidsDistinctActivitiesBatch.Count == 0)
            {
                App.Log(" -> SYNC: Fetched all activities");
                IsSyncActivityDetails = false;
                return;
            }

            ApiServices.GetActivitiesDetail(pendingFetchActivityGuidsDistinctActivitiesBatch, async (response, ex) =>
            {
                try
                {
                    // Termination and account switches are checked again because the server answer
                    // can arrive much later than the request.
                    if (CheckBackgroundTerminate() || HasUserChanged(user))
                    {
                        IsSyncActivityDetails = false;
                        tcs.TrySetResult(false);    // this is necessary
                        return;
                    }

                    if (ex != null)
                    {
                        App.Log(" -> SYNC: Error fetching activity details: " + ex?.ToString());
                        // Rethrown so that the catch below logs it and clears the details flag.
                        throw ex;
                    }

                    if (response != null)
                    {
                        // Process the response
                        var activities = response?.Activities?.Activity;
                        if (activities != null)
                        {
                            App.Log("Fetched {0} activities", activities.Count);
                            // An empty page ends the chain; finally still completes the task.
                            if (activities.Count == 0)
                            {
                                App.Log(" -> SYNC: No activities in response");
                                IsSyncActivityDetails = false;
                                return;
                            }

                            List<ActivityWrapperSqlModel> updatedActivityWrappers = [];

                            foreach (var responseActivity in activities)
                            {
                                // onlineActivityWrappers supplies each summary's token, role and
                                // status. Activities without a local wrapper come back null and
                                // are skipped.
                                ActivityWrapperSqlModel updatedActivityWrapper = await UpdateActivityFromServerResponse(responseActivity, onlineActivityWrappers);
                                if (updatedActivityWrapper != null)
                                {
                                    updatedActivityWrappers.Add(updatedActivityWrapper);
                                }

                                // Counts every returned activity, stored or not, because it is the
                                // offset for the next page.
                                ActivityCount++;
                            }

                            // All wrappers of the page are written in one call.
                            await SQLServices.UpdateActivityWrappers(updatedActivityWrappers);

                            // Progress is reported as ActivityCount out of the distinct total.
                            ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(ActivityCount, pendingFetchActivityGuidsDistinct.Count, AppResources.ActivityDetails, true));
                            App.Log(" -> BAR: update activity details");
                        }

                        // Handled within recursive method
                        if (ActivityCount < pendingFetchActivityGuidsDistinct.Count)
                        {
                            // Awaited inside this callback, so the outer task completes only after
                            // the deeper pages.
                            await SyncActivityBatch(user, onlineActivityWrappers); // Recursive call to fetch remaining activities
                        }
                        else
                        {
                            App.Log(" -> SYNC: Fetched all activities");
                            IsSyncActivityDetails = false;
                        }
                    }
                    else
                    {
                        App.Log(" -> SYNC: Invalid or missing response from server when fetching activity details");
                        IsSyncActivityDetails = false;
                    }
                }
                catch (Exception ex2)
                {
                    App.Log(" -> SYNC: Error fetching activity details: " + ex2);
                    IsSyncActivityDetails = false;
                }
                finally
                {
                    tcs.TrySetResult(true);
                }
            });

            await tcs.Task;
        }

        /// <summary>
        /// Saves an edited activity locally. It writes the contents, reads them back to derive the
        /// summary and date, then updates or creates the wrapper marked LocallyModified so the next
        /// sync considers it for upload, and records saveAsDraft in IsDraft. Returns the saved
        /// wrapper, or null when the stored XML cannot be read or a step throws. Form name,
        /// evaluation status, role and GUID come from fetchActivityResponseActivity, not from the
        /// copy read back.
        /// </summary>
        public async Task<ActivityWrapperSqlModel> SaveOfflineActivity(ActivityContentsSqlModel activityContentsSqlModel, ResponseActivity fetchActivityResponseActivity, bool saveAsDraft = false)
        {
            try
            {
                await SQLServices.InsertIntoActivityContent(activityContentsSqlModel);
                // Reading back what was just stored means the summary and date come from the exact
                // XML saved.
                var fetchActivityResponse = Deserialize<ResponseActivity>(activityContentsSqlModel.XMLContents);
                if (fetchActivityResponse != null)
                {
                    var summaryString = SummaryGenerator(fetchActivityResponse);
                    var activityDate = FindDateValue(fetchActivityResponse);

                    ActivityWrapperSqlModel activityWrapperSql = await SQLServices.GetActivityWrapperSqlbyGUID(activityContentsSqlModel.ID);
                    List<ActivityWrapperSqlModel> activityWrapperSqlModels = [];
                    if (activityWrapperSql != null)
                    {
                        activityWrapperSql.LocallyModified = true;
                        if (activityDate != null)
                        {
                            activityWrapperSql.ActivityDate = activityDate.Value;
                        }

                        activityWrapperSql.FormName = fetchActivityResponseActivity.form?.Name ?? string.Empty;
                        // The modification time is stored in UTC.
                        activityWrapperSql.LastModifiedDate = DateTime.UtcNow;
                        activityWrapperSql.EvaluationStatus = fetchActivityResponseActivity.evaluationStatus ?? string.Empty;
                        if (!string.IsNullOrEmpty(summaryString))
                        {
                            activityWrapperSql.Summary = summaryString;
                        }

                        activityWrapperSql.IsDraft = saveAsDraft;
                        activityWrapperSqlModels.Add(activityWrapperSql);
                    }
                    else
                    {
                        ActivityWrapperSqlModel newActivityWrapperSql = new()
                        {
                            LocallyModified = true,
                            FormName = fetchActivityResponseActivity.form?.Name ?? string.Empty,
                            LastModifiedDate = DateTime.UtcNow,
                            EvalRole = fetchActivityResponseActivity.evalRole ?? string.Empty,
                            EvaluationStatus = fetchActivityResponseActivity.evaluationStatus ?? string.Empty,
                            Guid = fetchActivityResponseActivity.guid ?? string.Empty,
                        };

                        if (activityDate != null)
                        {
                            newActivityWrapperSql.ActivityDate = activityDate.Value;
                        }

                        if (!string.IsNullOrEmpty(summaryString))
                        {
                            newActivityWrapperSql.Summary = summaryString;
                        }

                        // Search text is computed only for newly created wrappers.
                        var searchText = SearchTextPrepare(fetchActivityResponse);

                        if (!string.IsNullOrWhiteSpace(searchText))
                        {
                            newActivityWrapperSql.SearchText = searchText;
                        }

                        newActivityWrapperSql.IsDraft = saveAsDraft;
                        activityWrapperSqlModels.Add(newActivityWrapperSql);
                    }

                    await SQLServices.UpdateActivityWrappers(activityWrapperSqlModels);
                    // Returns the one wrapper that was just written.
                    return activityWrapperSqlModels?.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                App.Log(" -> Error saving activity: " + ex);
            }

            return null;
        }

        /// <summary>
        /// Uploads each distinct GUID in pendingSaveActivityGuids one at a time and moves the
        /// progress bar along. When all succeed it shows a success toast. When some fail, it shows
        /// a toast if at least one saved, plus an alert listing each distinct error message once;
        /// three GUIDs with one failure give the toast and an alert with that one message. If the
        /// user chooses to open the activity, the first failed one is loaded; when validation field
        /// ids were reported, its form definition is refreshed first and the page opens with those
        /// fields marked.
        /// </summary>
        private async Task SyncSaveActivities(UserDetail user)
        {
            try
            {
                List<string> distinctGuidList = pendingSaveActivityGuids.Distinct().ToList();

                if (distinctGuidList != null && distinctGuidList.Any())
                {
                    // IsSavingActivities keeps IsSync true during the uploads; finally clears it.
                    IsSavingActivities = true;
                    Dictionary<string, Exception> exceptions = [];

                    int i = 1;
                    foreach (string guid in distinctGuidList)
                    {
                        ActivityContentsSqlModel activityContentsSqlModel = await SQLServices.GetActivitiesDetailByGUID(guid);
                        if (activityContentsSqlModel != null)
                        {
                            (_, var saveException) = await SaveOnlineActivity(user, activityContentsSqlModel);

                            // The counter moves only for GUIDs that have a stored contents row.
                            ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(i++, distinctGuidList.Count(), AppResources.Activities, false));
                            if (saveException != null)
                            {
                                // GUIDs are distinct, so each key is added at most once.
                                exceptions.Add(guid, saveException);
                            }
                        }
                    }

                    // Handle errors
                    if (exceptions.Count != 0)
                    {
                        // Show success if any of the activities were saved
                        if (exceptions.Count != distinctGuidList.Count())
                        {
                            await App.DisplayToastAsync(AppResources.ActivitiesSaved, ToastDuration.Short);
                        }

                        // Identical messages are grouped so that each appears once.
                        var errorMessage = string.Join("\n", exceptions.Values.GroupBy(x => x.Message).Select(g => g.First().Message));

                        // Dismissing the alert ends the method with nothing opened.
                        if (!await Shell.Current.DisplayAlert(AppResources.Error, string.Format(AppResources.ActivitySaveError, errorMessage), AppResources.OpenActivity, AppResources.Dismiss))
                        {
                            return;
                        }

                        // Only the first failing activity is opened, and it is read from local
                        // storage.
                        ResponseActivity activity = await GetActivityByGuid(exceptions.Keys.First(), false);

                        if (activity == null)
                        {
                            return;
                        }

                        List<string> errorFieldIds = [];
                        foreach (var e in exceptions)
                        {
                            // Only validation failures carry field ids; server and version errors
                            // add none.
                            if (e.Value is SaveActivityException exception)
                            {
                                foreach (string fieldId in exception.ValidationErrorFieldIds)
                                {
                                    errorFieldIds.Add(fieldId);
                                }
                            }
                        }

                        // The form is refreshed only when there are fields to mark, since those
                        // ids belong to the latest form definition.
                        if (errorFieldIds.Count > 0)
                        {
                            activity = await TryUpdateActivityForm(activity);
                        }

                        string status = TranslationHelper.EvaluationStatusDisplay(activity.evaluationStatus?.ToLower() ?? string.Empty);
                        Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(activity, status, false, "", false, true, true), errorFieldIds: errorFieldIds));
                    }
                    else
                    {
                        await App.DisplayToastAsync(AppResources.ActivitiesSaved, ToastDuration.Short);
                    }
                }
            }
            catch (Exception e)
            {
                App.Log(" -> SAVING: Error saving: " + e.Message);
            }
            finally
            {
                IsSavingActivities = false;
            }
        }

        /// <summary>
        /// Rebuilds an activity on the current version of its form. It forces a fresh download of
        /// the form and, when the server's form token differs from the one recorded on the
        /// activity, takes the new template and copies each field value across by field id. Fields
        /// that exist only in the new form keep the template's values, and values of removed fields
        /// are dropped. Activity date, role, status, GUID and version token come from the original.
        /// The shell busy state is raised while this runs.
        /// </summary>
        public async Task<ResponseActivity> TryUpdateActivityForm(ResponseActivity responseActivity)
        {
            if (Shell.Current != null)
            {
                Shell.Current.IsBusy = true;
            }

            // An activity without a form id is returned unchanged.
            if (responseActivity.form?.Id == null)
            {
                if (Shell.Current != null)
                {
                    Shell.Current.IsBusy = false;
                }
                return responseActivity;
            }

            FormWrapperSqlModel offlineForm = await SQLServices.GetActivityFormWrapper(responseActivity.form.Id);
            // forceUpdate makes LoadFormDetail reload every list of the form as well.
            FormWrapperSqlModel onlineForm = await LoadFormDetail(offlineForm, responseActivity.form.Id, true);

            // A failed download, or an unchanged token, returns the original activity.
            if (onlineForm != null && responseActivity.form.VersionToken != onlineForm.LastRemoteVersionToken)
            {
                // Update activity with new form details
                var responseActivityUpdated = Deserialize<ResponseActivity>(onlineForm.WrappedTemplateXml);

                if (responseActivityUpdated?.sections == null)
                {
                    return responseActivity;
                }

                // Update responseActivityUpdated with fieldValues from original responseActivity
                foreach (var section in responseActivityUpdated.sections)
                {
                    if (section.field is not null)
                        foreach (var field in section.field)
                        {
                            // Searches all sections of the original activity for a field with the
                            // same id.
                            var updatedField = responseActivity.sections?
                                .Where(x => x.field != null)
                                .SelectMany(x => x.field)
                                .FirstOrDefault(x => x.id == field.id);

                            if (updatedField is not null)
                            {
                                field.fieldValue = updatedField.fieldValue;
                            }
                        }
                }

                // These properties are carried over from the original, so the rebuilt activity
                // still saves as the same record against the same server version.
                responseActivityUpdated.activityDate = responseActivity.activityDate;
                responseActivityUpdated.evalRole = responseActivity.evalRole;
                responseActivityUpdated.evaluationStatus = responseActivity.evaluationStatus;
                responseActivityUpdated.guid = responseActivity.guid;
                responseActivityUpdated.versionToken = responseActivity.versionToken;

                if (Shell.Current != null)
                {
                    Shell.Current.IsBusy = false;
                }
                return responseActivityUpdated;
            }

            if (Shell.Current != null)
            {
                Shell.Current.IsBusy = false;
            }
            return responseActivity;
        }

        /// <summary>
        /// Uploads one stored activity and returns the saved wrapper, an exception describing the
        /// failure, or (null, null). (null, null) means nothing was uploaded or recorded: on
        /// termination, a changed user, an unreadable activity, or a success for an activity with
        /// no local wrapper; SyncSaveActivities does not count it as a failure. The request is the
        /// activity serialized as XML inside a save request.
        /// </summary>
        public async Task<(ActivityWrapperSqlModel, Exception)> SaveOnlineActivity(UserDetail user, ActivityContentsSqlModel activityContentsSqlModel)
        {
            if (CheckBackgroundTerminate())
            {
                IsSavingActivities = false;
                return (null, null);
            }

            var responseActivity = Deserialize<ResponseActivity>(activityContentsSqlModel.XMLContents);

            // An activity without a form cannot be sent and yields (null, null).
            if (responseActivity == null || responseActivity.form == null)
            {
                return (null, null);
            }

            Model.API.SaveActivityRequest.SaveActivityRequest requestActivity = new()
            {
                Activity = responseActivity
            };

            string xml = ExtensionSerialize.SerializeXml(requestActivity);

            App.Log(" -> Save Activity with GUID: " + responseActivity.guid);

            TaskCompletionSource<(ActivityWrapperSqlModel, Exception)> tcs = new();
            ApiServices.SaveActivity(xml, async (response, ex) =>
            {
                if (HasUserChanged(user))
                {
                    IsSavingActivities = false;
                    tcs.TrySetResult((null, null));
                    return;
                }

                if (ex != null)
                {
                    // A particular server validation message about the other field triggers an
                    // extra alert. The caller still receives the generic server error.
                    if (ex is InternalServerErrorException e && e.Result.Contains("The 'http://ws.example/selvaro/ws/1.0:other' element is invalid"))
                    {
                        _ = Shell.Current.DisplayAlert(string.Empty, AppResources.OtherFieldError, AppResources.Ok);
                    }

                    App.Log(" -> Error saving activity: " + ex?.ToString());
                    // Completes with a server error. The response checks below still run but
                    // cannot change the result.
                    tcs.TrySetResult((null, new Exception(AppResources.ServerError)));
                }

                if (response != null)
                {
                    if (response.Success != null && response.Success.Value && response.Activity != null)
                    {
                        // Found by the GUID the server returns; a missing local wrapper ends with
                        // (null, null).
                        ActivityWrapperSqlModel activityWrapperSql = await SQLServices.GetActivityWrapperSqlbyGUID(response.Activity.guid ?? string.Empty);
                        if (activityWrapperSql == null)
                        {
                            tcs.TrySetResult((null, null));
                            return;
                        }

                        // A fresh model carries only the server's values, falling back to
                        // noEvalRole and notEvaluated when the server sends none.
                        // UpdateActivityWrapper copies its LocallyModified of false, so the
                        // activity drops out of the upload queue.
                        ActivityWrapperSqlModel updatedActivity = new()
                        {
                            LocallyModified = false,
                            EvalRole = response.Activity.evalRole ?? nameof(Model.API.formEvalRole.noEvalRole),
                            EvaluationStatus = response.Activity.evaluationStatus ?? nameof(Model.API.EvaluationStatusValue.notEvaluated),
                            ActivityDate = response.Activity.activityDate,
                            LastModifiedDate = response.Activity.modifyTimestamp,
                            LastRemoteVersionToken = response.Activity.versionToken ?? string.Empty
                        };

                        ActivityWrapperSqlModel onlineActivity = UpdateActivityWrapper(activityWrapperSql, updatedActivity);
                        List<ActivityWrapperSqlModel> activityWrapperSqlModels = [];

                        if (onlineActivity != null)
                        {
                            activityWrapperSqlModels.Add(onlineActivity);
                        }

                        await SQLServices.UpdateActivityWrappers(activityWrapperSqlModels);

                        if (activityContentsSqlModel != null)
                        {
                            // The server's copy replaces the stored XML, so the stored version
                            // token matches the server.
                            activityContentsSqlModel.XMLContents = ExtensionSerialize.SerializeXml(response.Activity);
                            await SQLServices.InsertIntoActivityContent(activityContentsSqlModel);
                        }

                        tcs.TrySetResult((onlineActivity, null));
                    }
                    else if (response.Success?.SaveFailReason == SuccessSaveFailReason.versionmismatch && response.Activity != null)
                    {
                        // On a version conflict the user chooses. Yes gives the local copy the
                        // server's version token, saves it and uploads it again through a
                        // recursive call, whose result becomes this call's result. No downloads
                        // the server copy over the local one and returns its wrapper, or returns
                        // the conflict exception if that download failed.
                        SaveActivityException saveException = new(AppResources.VersionMismatchError, null);
                        FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SAVE_ERROR, Constant.FirebaseAnalytics.GetFireBasePreData(false, saveException), saveException);

                        if (await Shell.Current.DisplayAlert(string.Empty, AppResources.VersionMismatchMessage, AppResources.Yes, AppResources.No)
                            && responseActivity.guid != null && !string.IsNullOrEmpty(response.Activity.versionToken))
                        {
                            responseActivity.versionToken = response.Activity.versionToken;

                            ActivityContentsSqlModel activityContentsModel = new ActivityContentsSqlModel()
                            {
                                ID = responseActivity.guid,
                                XMLContents = ExtensionSerialize.SerializeXml(responseActivity)
                            };

                            await SaveOfflineActivity(activityContentsModel, responseActivity);
                            tcs.TrySetResult(await SaveOnlineActivity(user, activityContentsModel));
                        }
                        else
                        {
                            var onlineActivity = await GetActivityByGuid(response.Activity.guid ?? string.Empty, true);
                            if (onlineActivity != null)
                            {
                                ActivityWrapperSqlModel activityWrapperSql = await SQLServices.GetActivityWrapperSqlbyGUID(response.Activity.guid ?? string.Empty);
                                tcs.TrySetResult((activityWrapperSql, null));
                            }
                            else
                            {
                                tcs.TrySetResult((null, saveException));
                            }
                        }
                    }
                    else if (response.FieldValidationErrors?.Count > 0)
                    {
                        // Validation errors are matched to fields of the returned activity by
                        // field id. The user message names the fields found, and the exception
                        // carries their ids so that SyncSaveActivities can mark them when the
                        // activity is opened.
                        HashSet<string> errorFieldIds = [.. response.FieldValidationErrors.Select(x => x.FieldId)];

                        // select the list of panels which have an error
                        List<ResponseActivitySectionField> errorFields = [.. response.Activity?.sections?.Where(x => x.field != null).SelectMany(x => x.field).Where(x => errorFieldIds.Contains(x.id)) ?? []];

                        List<string> fieldNames = [];
                        List<string> fieldNamesKey = [];
                        List<string> fieldNamesMessages = [];
                        foreach (var field in errorFields)
                        {
                            // Fields without a matching error entry contribute nothing.
                            Error error = response.FieldValidationErrors.FirstOrDefault(e => e.FieldId == field.id);
                            if (error != null)
                            {
                                if (!string.IsNullOrEmpty(field.name))
                                {
                                    fieldNames.Add(field.name);
                                }

                                if (field.id != null)
                                {
                                    fieldNamesKey.Add(field.id);
                                }

                                if (!string.IsNullOrEmpty(error.Message))
                                {
                                    fieldNamesMessages.Add(error.Message);
                                }
                            }
                        }

                        // Attach the field ids to the exception so the failing fields can be shown to the user
                        string prefix = "";
                        if (errorFields.Count > 0)
                        {
                            // The prefix is added only when at least one errored field was found
                            // in the returned activity.
                            prefix = string.Format(AppResources.SaveActivityValidationField, string.Join(", ", fieldNames));
                        }
                        SaveActivityException formException = new(prefix + string.Format(AppResources.SaveActivityValidationError, App.Brand.BrandName), fieldNamesKey);
                        tcs.TrySetResult((null, formException));

                        // Log Firebase event
                        var form = response.Activity?.form;
                        // A second, more detailed exception with form and field names, ids and
                        // server messages goes only to analytics.
                        SaveActivityException reportException = new($"Form Name/Id={form?.Name}/{form?.Id}, Field Names/Ids={string.Join(", ", fieldNames)}/{string.Join(", ", fieldNamesKey)}, Messages={string.Join("; ", fieldNamesMessages)}", null);
                        FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SAVE_ERROR, Constant.FirebaseAnalytics.GetFireBasePreData(false, reportException), reportException);
                    }
                    else
                    {
                        // A response that is neither success, version mismatch nor validation
                        // failure ends up here.
                        App.Log(" -> Unknown error saving activity: " + response.Success?.Value.ToString());
                        tcs.TrySetResult((null, new SaveActivityException(AppResources.SaveActivityUnknownError, null)));

                        // Log Firebase event
                        response.Activity = null;
                        // The activity was cleared from the response just before this, so only the
                        // status parts are serialized into the analytics exception.
                        SaveActivityException exception = new(ExtensionSerialize.SerializeXml(response), null);
                        FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_SAVE_ERROR, Constant.FirebaseAnalytics.GetFireBasePreData(false, exception), exception);
                    }
                }
                else
                {
                    App.Log(" -> Invalid or missing response from server when saving activity");
                    // A null response becomes a response error for the caller.
                    tcs.TrySetResult((null, new SaveActivityException(AppResources.SaveActivityResponseError, null)));
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Null when no contents row exists or the stored XML cannot be read.
        /// </summary>
        public async Task<ResponseActivity> GetOfflineActivityByGuid(string guid)
        {
            try
            {
                ActivityContentsSqlModel activityContentsSqlModel = await SQLServices.GetActivitiesDetailByGUID(guid);
                if (activityContentsSqlModel == null)
                {
                    return null;
                }

                var responseActivity = Deserialize<ResponseActivity>(activityContentsSqlModel.XMLContents);
                return responseActivity;
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching offline activity: " + ex);
                return null;
            }
        }

        #region Summary Generator
        /// <summary>
        /// Builds the list summary from fields marked with summaryPrioritySpecified, ordered by
        /// ascending summaryPriority, passed to HelperSearchSummaryText.PrepareText and trimmed at
        /// the end. For example, fields with priorities 2 and 1 put the priority-1 field first.
        /// Returns an empty string for null input, when no field is marked, or when anything
        /// throws.
        /// </summary>
        private string SummaryGenerator(ResponseActivity fetchActivityResponse)
        {
            string summary = string.Empty;

            try
            {
                if (fetchActivityResponse == null)
                {
                    return summary; // Return empty if form data is not available
                }

                // Fetch all fields that have summaryPrioritySpecified = true
                IEnumerable<ResponseActivitySectionField> summaryFields = fetchActivityResponse.sections?
                    .Where(x => x.field != null)
                    .SelectMany(x => x.field)
                    .Where(x => x != null && x.summaryPrioritySpecified);

                if (summaryFields != null && summaryFields.Any())
                {
                    // Sort summary fields based on the "index" attribute and build the summary
                    var sortedFields = summaryFields.OrderBy(x => x.summaryPriority).ToList();
                    if (sortedFields != null)
                    {
                        summary = HelperSearchSummaryText.PrepareText(sortedFields).TrimEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> Summary Generator Exception: {ex}");
            }

            return summary;
        }
        #endregion

        /// <summary>
        /// Returns the value of the first date-typed field, going through the sections in order. If
        /// there are no sections, or the first section has no field array, it returns null without
        /// looking further. Exceptions also give null.
        /// </summary>
        private DateTime? FindDateValue(ResponseActivity fetchActivityResponse)
        {
            try
            {
                if (fetchActivityResponse == null || fetchActivityResponse.sections == null || !fetchActivityResponse.sections.Any() || fetchActivityResponse.sections[0].field == null)
                {
                    return null;
                }

                var sectionWithType = fetchActivityResponse.sections.FirstOrDefault(n => n.field != null && n.field.Any(x => x.dataType == fieldDataType.date.ToString()));
                return sectionWithType?.field?.FirstOrDefault(x => x.dataType == fieldDataType.date.ToString())?.fieldValue?.dateValue?.value;
            }
            catch (Exception ex)
            {
                App.Log($" -> FindDateValue Exception: {ex}");
            }

            return null;
        }

        public async Task<ActivityWrapperSqlModel> ActivityWrapperByGuid(string guid)
        {
            return await SQLServices.GetActivityWrapperSqlbyGUID(guid);
        }
    }
}
