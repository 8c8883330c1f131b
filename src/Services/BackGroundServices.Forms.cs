/*
 * Keeps the local database of forms, their sections and their option lists in step with the
 * server. It also wraps the other local and server calls that the screens need for activities,
 * dictation and form filling. LoadFormsFromAPI fetches the form index and compares each entry with
 * the stored copy by version token and age. For stale or new forms it calls LoadFormDetail, which
 * diffs the form's sections and calls LoadListsForForm when any referenced list changed; that
 * method diffs list items recursively against the database. Every server call is callback based,
 * so each method bridges its callback to an awaitable task with a TaskCompletionSource. The stage
 * flags, the terminate request and the first-run counters are shared with the rest of the partial
 * class.
 */
using System.Collections.Immutable;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Firebase.Crashlytics;
using Selvaro.Constant;
using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.API.FetchFormsApiModel;
using Selvaro.Model.API.FetchListsApiModel;
using Selvaro.Model.API.NLP;
using Selvaro.Model.SQL;
using Selvaro.Model.SQL.NLP;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;

namespace Selvaro.Services
{
    public partial class BackGroundServices
    {
        #region Load Forms From API
        /// <summary>
        /// Runs one forms-and-lists pass for the given user and completes only after the server
        /// callback has finished its work. When loadSummariesAfter is true, the finally block
        /// raises IsSyncActivitySummaries before it lowers IsSyncFormsAndLists. On every path
        /// through the try block, IsSync therefore stays true between this pass and the summaries
        /// pass that LoadDataAsync starts next.
        /// </summary>
        public async Task LoadFormsFromAPI(UserDetail user, bool loadSummariesAfter)
        {
            // Raising the flag first keeps IsSync true for the whole pass, so
            // TerminateBackgroundSync waits for it.
            IsSyncFormsAndLists = true;
            ShowProgressBar(true);
            // A zero-of-zero event puts the bar into its starting state under the forms-and-lists
            // label.
            ProgressBarEvent?.Invoke(this, new ProgressBarEventArgs(0, 0, AppResources.FormsAndLists, true));
            App.Log(" -> BAR: initialize forms and lists");

            // Completed from inside the callback. The awaited value is false only when the account
            // changed; after errors, termination or success it is true.
            TaskCompletionSource<bool> tcs = new();

            ApiServices.GetFormsList(async (response, ex) =>
            {
                // A callback that arrives after an account switch must not write into the new
                // user's database, so it stops here. This return comes before the try, so the
                // finally block and its summaries flag do not run.
                if (HasUserChanged(user))
                {
                    IsSyncFormsAndLists = false;
                    tcs.TrySetResult(false);
                    return;
                }

                try
                {
                    // Errors other than the listed types are only logged here and fall through.
                    // With no forms in the response they end in the AccountError branch below.
                    if (ex != null)
                    {
                        App.Log(" -> Error fetching forms: " + ex?.ToString());

                        // These exception types are rethrown so that the catch below logs them and
                        // hides the progress bar. The finally block still resets the flags and
                        // completes the task.
                        if (ex is WrongUserRoleException or InvalidSecurityException or System.Security.Authentication.AuthenticationException or ArgumentException)
                        {
                            throw ex;
                        }
                    }

                    // A pending terminate request ends the pass here. The finally block still
                    // clears IsSyncFormsAndLists and completes the task with true.
                    if (CheckBackgroundTerminate())
                    {
                        IsSyncFormsAndLists = false;
                        return;
                    }
                    if (response != null && response.fetchFormsResponse != null && response.fetchFormsResponse.Length > 0)
                    {
                        // getAll is true, so every stored form is read; both the cleanup below and
                        // the comparison with the server list need the full set.
                        var offlineFormList = await GetOfflineFormList(true);

                        // The two maintenance passes below run only on the first launch after an
                        // app update.
                        if (VersionTracking.IsFirstLaunchForCurrentVersion)
                        {
                            #region Remove duplicates
                            try
                            {
                                // List rows are grouped by ListID, ItemID and ParentID. The first
                                // row of each group is kept and every later row is queued for
                                // deletion. For example, three rows with the same key give one
                                // kept row and two deletions. totalCount counts all rows scanned,
                                // for the log line.
                                var duplicateListItems = new List<ListItemSqlModel>();
                                int totalCount = 0;
                                foreach (var form in offlineFormList)
                                {
                                    var list = await SQLServices.GetAllListItemsForForm(form.FormId);
                                    if (list.Count > 0)
                                    {
                                        totalCount += list.Count;
                                        duplicateListItems.AddRange(list
                                            .GroupBy(x => new { x.ListID, x.ItemID, x.ParentID }).Where(z => z.Count() > 1).SelectMany(z => z.Skip(1)));
                                    }
                                }
                                // Called even with an empty list; the log line is written only
                                // when something was removed.
                                await SQLServices.DeleteListItems(duplicateListItems);
                                if (duplicateListItems.Count > 0)
                                {
                                    App.Log($"Removed {duplicateListItems.Count} duplicates from a total of {totalCount} list items");
                                }
                            }
                            catch (Exception ex2)
                            {
                                var message = "Failed to remove duplicates: " + ex2.Message + ", Stacktrace: " + ex2.StackTrace;
                                App.Log(message);
                                // A failure is logged and reported, but the forms sync goes on.
                                FirebaseEventTrackerCaller.SendException(new RemovedDuplicatesException(message));
                            }
                            #endregion

                            #region Update form section cache with form sections
                            try
                            {
                                // The section cache is rebuilt from the stored templates only when
                                // the table is empty, so visibility choices that are already
                                // stored are left alone. Every recovered section starts visible.
                                if (await SQLServices.GetFormSectionsCount() == 0)
                                {
                                    var formSections = new List<FormSectionSqlModel>();
                                    foreach (var form in offlineFormList)
                                    {
                                        // The stored template XML is turned back into the activity
                                        // model to read its section names. Sections with empty
                                        // names are skipped.
                                        var formDetail = CommonClass.Deserialize<ResponseActivity>(form.WrappedTemplateXml);
                                        if (formDetail != null && formDetail.sections != null)
                                        {
                                            foreach (var section in formDetail.sections)
                                            {
                                                if (!string.IsNullOrEmpty(section.name))
                                                {
                                                    formSections.Add(new FormSectionSqlModel(form.FormId, section.name, true));
                                                }
                                            }
                                        }
                                    }
                                    await SQLServices.InsertIntoFormSections(formSections);
                                }
                            }
                            catch (Exception ex3)
                            {
                                var message = "Failed to update form section cache: " + ex3.Message + ", Stacktrace: " + ex3.StackTrace;
                                App.Log(message);
                                FirebaseEventTrackerCaller.SendException(new Exception(message));
                            }
                            #endregion
                        }
                        // On a new database these counters drive the downloaded-n-of-m message
                        // that LoadFormDetail updates, with m set to the number of forms on the
                        // server.
                        if (FirstTimeDatabaseCreated)
                        {
                            firstTimeSyncCurrentAmount = 0;
                            firstTimeSyncTotalAmount = response.fetchFormsResponse.Length;
                        }

                        bool hasUpdated = false;
                        // All form details are requested at once and awaited together. Server
                        // forms are matched to stored ones by the stored FormId converted to a
                        // string.
                        await Task.WhenAll(response.fetchFormsResponse.Select(async onlineForm =>
                        {
                            var offlineForm = offlineFormList?.FirstOrDefault(x => x.FormId.ToString() == onlineForm.Id);
                            if (offlineForm != null)
                            {
                                // A form fetched on the 1st has DateTime.Today, midnight of the
                                // 1st, as its LastModifiedDate. Adding 30 days gives midnight of
                                // the 31st, so from then on the compare is negative and the form
                                // is fetched again even if its token is unchanged.
                                if (offlineForm.LastRemoteVersionToken != onlineForm.VersionToken
                                || DateTime.Compare(offlineForm.LastModifiedDate.AddDays(30), DateTime.Now) < 0) // refetch forms every 30 days
                                {
                                    await LoadFormDetail(offlineForm, onlineForm.Id);
                                    // Only refetches of forms that were already stored set this
                                    // flag.
                                    hasUpdated = true;
                                }
                            }
                            else
                            {
                                // With no stored copy, LoadFormDetail loads every list of the
                                // form. New forms do not set hasUpdated, so a pass that only adds
                                // forms shows no toast.
                                await LoadFormDetail(null, onlineForm.Id);
                            }
                        }));
                        if (hasUpdated)
                        {
                            await App.DisplayToastAsync(AppResources.FormsListUpdated, ToastDuration.Short);
                        }
                    }
                    else
                    {
                        // An empty or missing form list counts as an account problem.
                        // LoadDataAsync checks this flag after the pass and shows an alert instead
                        // of syncing activities.
                        AccountError = true;
                    }
                }
                catch (Exception e)
                {
                    App.Log("Error LoadFormsFromAPI: " + e);
                    // Hides the bar; the flags are reset in finally.
                    ShowProgressBar(false);
                }
                finally
                {
                    if (loadSummariesAfter)
                    {
                        IsSyncActivitySummaries = true;
                    }
                    IsSyncFormsAndLists = false;
                    tcs.TrySetResult(true);
                }
            });
            await tcs.Task;
        }

        /// <summary>
        /// Fetches one form's full definition and stores it with its section rows and, when needed,
        /// its lists. Returns the stored model, or null when nothing usable came back. forceUpdate
        /// reloads every list whatever its version token; TryUpdateActivityForm uses this.
        /// </summary>
        private async Task<FormWrapperSqlModel> LoadFormDetail(FormWrapperSqlModel offlineForm, string onlineFormId, bool forceUpdate = false)
        {
            TaskCompletionSource<FormWrapperSqlModel> tcs = new();
            ApiServices.GetFormDetail(onlineFormId, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> Error fetching form details: " + ex?.ToString());
                    // The task is completed with null here. Later TrySetResult calls in this
                    // callback no longer change what the caller receives, although the code below
                    // still runs.
                    tcs.TrySetResult(null);

                    if (ex is InvalidSecurityException or CurrentUserNotSetException)
                    {
                        // Raising the terminate request makes the other pending form, list and
                        // activity callbacks stop at their next CheckBackgroundTerminate check.
                        SetTerminateBackgroundSync = true;
                    }
                }

                if (CheckBackgroundTerminate())
                {
                    IsSyncFormsAndLists = false;
                    tcs.TrySetResult(null);
                    return;
                }

                // A missing response, activity or form leads to the null result in the else branch
                // below.
                var onlineActivityObject = response?.activity;
                if (onlineActivityObject != null && onlineActivityObject.form != null)
                {
                    // LastModifiedDate is today's date at midnight, which is what the 30-day test
                    // in LoadFormsFromAPI compares against. The whole activity object is kept as
                    // XML in WrappedTemplateXml, and other parts deserialize it back to read
                    // sections.
                    var formWrapperSqlModel = new FormWrapperSqlModel
                    {
                        CanCreate = onlineActivityObject.form.CanCreate,
                        EvalRole = onlineActivityObject.form.EvalRole.ToString(),
                        FormId = onlineActivityObject.form.Id,
                        FormName = onlineActivityObject.form.Name,
                        LastModifiedDate = DateTime.Today,
                        WrappedTemplateXml = ExtensionSerialize.SerializeXml(onlineActivityObject),
                        LastRemoteVersionToken = onlineActivityObject.form.VersionToken
                    };

                    var offlineSections = await SQLServices.GetSectionsForForm(formWrapperSqlModel.FormId);
                    // A form without sections leaves onlineSections empty, so every stored section
                    // of the form is deleted below.
                    var onlineSections = onlineActivityObject.sections ?? [];

                    // Check 1: Identify new sections to insert from online, all set to visible
                    var sections = onlineSections.Where(onlineSection => !offlineSections.Any(offlineSection => offlineSection.Name == onlineSection.name))
                        .Select(section => new FormSectionSqlModel(formWrapperSqlModel.FormId, section.name, true))
                        .ToList();

                    // Check 2: Identify sections to delete
                    var sectionsToRemove = offlineSections.Where(offlineSection => !onlineSections.Any(onlineSection => onlineSection.name == offlineSection.Name)).ToList();

                    await SQLServices.InsertIntoFormSections(sections);
                    await SQLServices.DeleteFormSections(sectionsToRemove);

                    // The stored list wrappers with their version tokens. They serve both the
                    // change test below and LoadListsForForm.
                    var availableLists = await GetListWrappersForForm(onlineFormId);
                    // A form with no stored copy always reloads its lists.
                    bool listModified = offlineForm == null;

                    if (offlineForm != null && !forceUpdate)
                    {
                        // Collects the list reference of every list-typed field across all
                        // sections. Fields without a list value give null and are skipped below.
                        var onlineListRefs = onlineActivityObject.sections?.Where(x => x.field != null)
                            .SelectMany(x => x.field).Where(x => x.dataType == fieldDataType.list.ToString())
                            .Select(x => x.fieldValue?.listValue?.listRef) ?? [];

                        foreach (var onlineListRef in onlineListRefs)
                        {
                            if (onlineListRef != null)
                            {
                                var offlineList = availableLists.FirstOrDefault(x => x.ListID == onlineListRef.id);
                                // One missing or outdated list is enough to reload all lists of
                                // the form, so the loop stops at the first one.
                                if (offlineList == null || offlineList.VersionToken != onlineListRef.versionToken)
                                {
                                    listModified = true;
                                    break;
                                }
                            }
                        }
                    }

                    // forceUpdate reloads the lists even when the test above found no change.
                    if (listModified || forceUpdate)
                    {
                        // A form whose lists could not be fetched keeps its old version token, so the next sync fetches it again.
                        if (!await LoadListsForForm(onlineActivityObject.form.Id, availableLists, forceUpdate))
                        {
                            // For a form stored for the first time this value is null, which never
                            // matches a server token.
                            formWrapperSqlModel.LastRemoteVersionToken = offlineForm?.LastRemoteVersionToken;
                        }
                    }

                    // The form is written after its lists, so a failed list load can downgrade the
                    // token first.
                    await SQLServices.InsertIntoFormList(formWrapperSqlModel);

                    // On a first-run sync, each stored form advances the counter. While
                    // IsSyncActivitySummaries is set, the label keeps the summaries text instead
                    // of this form count.
                    if (FirstTimeDatabaseCreated)
                    {
                        firstTimeSyncCurrentAmount++;
                        if (!IsSyncActivitySummaries)
                        {
                            UpdateFirstTimeControlMessage(string.Format(AppResources.DownloadFormMSG, firstTimeSyncCurrentAmount, firstTimeSyncTotalAmount));
                        }
                    }

                    App.Log("- Form Detail added: " + onlineActivityObject.form.Id);
                    tcs.TrySetResult(formWrapperSqlModel);
                }
                else
                {
                    tcs.TrySetResult(null);
                }
            });

            // Resolves with the model once the callback has written everything, or with null on
            // the early-completion paths.
            return await tcs.Task;
        }

        /// <summary>
        /// Returns an empty list instead of throwing when the read fails, so callers can iterate
        /// without a null check. getAll is handed to ReadFormList as is.
        /// </summary>
        public async Task<List<FormWrapperSqlModel>> GetOfflineFormList(bool getAll = false)
        {
            try
            {
                return await SQLServices.ReadFormList(getAll);
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching offline form list: " + ex);
                return [];
            }
        }

        /// <summary>
        /// A read that throws is logged and gives null.
        /// </summary>
        public async Task<FormWrapperSqlModel> GetActivityFormWrapper(string formID)
        {
            try
            {
                return await SQLServices.GetActivityFormWrapper(formID);
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching offline form: " + ex);
                return null;
            }
        }

        public async Task<List<ListWrapperSqlModel>> GetListWrappersForForm(string formId)
        {
            return await SQLServices.GetListWrappersForForm(formId);
        }

        public async Task<List<FormSectionSqlModel>> GetSectionsForForm(string formId)
        {
            return await SQLServices.GetSectionsForForm(formId);
        }

        public async Task<Dictionary<string, bool>> GetSectionsStateForFormAsDict(string formId)
        {
            return await SQLServices.GetSectionsStateForFormAsDict(formId);
        }

        public async Task UpdateFormSections(List<FormSectionSqlModel> sections)
        {
            await SQLServices.UpdateFormSections(sections);
        }
        #endregion

        /// <summary>
        /// Downloads every list a form uses and brings the stored list items in line with it.
        /// Returns true on success, including when the server returns no lists, and false on an
        /// error or a terminate request. Lists are processed in parallel. For each changed list,
        /// items are inserted, updated or deleted, and the list wrapper is written last with the
        /// new version token.
        /// </summary>
        private async Task<bool> LoadListsForForm(string formId, List<ListWrapperSqlModel> offlineLists, bool forceUpdate)
        {
            var tcs = new TaskCompletionSource<bool>();

            ApiServices.GetListsForForm(formId, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log($" -> Error fetching lists for form '{formId}': {ex}");
                    // Completes with false. As in LoadFormDetail, the rest of the callback still
                    // runs but can no longer change the result.
                    tcs.TrySetResult(false);
                }

                // A terminate request skips all list writes and reports failure, so LoadFormDetail
                // keeps the form's old token.
                if (CheckBackgroundTerminate())
                {
                    IsSyncFormsAndLists = false;
                    tcs.TrySetResult(false);
                    return;
                }

                try
                {
                    // The pattern requires a non-null list collection with at least one entry;
                    // otherwise nothing is written and the result is true.
                    if (response?.fetchListsResponse?.Lists is { Count: > 0 } lists)
                    {
                        await Task.WhenAll(lists.Select(async list =>
                        {
                            // Get version token from list
                            if (string.IsNullOrEmpty(list.VersionToken) || string.IsNullOrEmpty(list.Id) || list.Item == null)
                            {
                                // A list that lacks its token, id or items is logged to
                                // Crashlytics and skipped, and its stored rows and token stay as
                                // they were. The item count is logged as -1 when Item is null.
                                CrossFirebaseCrashlytics.Current.Log($"Error fetching list for form '{formId}': VersionToken: {list.VersionToken}, Id: {list.Id}, Items: {list.Item?.Count ?? -1}");
                                return;
                            }
                            // Check if the list has been modified
                            var offlineList = offlineLists.Where(x => x.ListID == list.Id).FirstOrDefault();
                            if (offlineList != null)
                            {
                                // An unchanged token skips the list unless forceUpdate is set.
                                if (offlineList.VersionToken == list.VersionToken && !forceUpdate)
                                {
                                    return;
                                }

                                // The new token reaches the database only through
                                // UpdateListWrapper, after the items are saved.
                                offlineList.VersionToken = list.VersionToken;
                            }
                            else
                            {
                                // A list seen for the first time gets a new wrapper that belongs
                                // to this form.
                                offlineList = new ListWrapperSqlModel(list.Id, formId, list.VersionToken);
                            }

                            ImmutableDictionary<string, ListItemSqlModel> existingListItemsDict;
                            if (list.Item != null)
                            {
                                // Stored items for this list, keyed by ItemID. Both the removal
                                // set and the update matching below look things up here.
                                existingListItemsDict = await SQLServices.GetListItemsAsDict(formId, list.Id);
                            }
                            else
                            {
                                existingListItemsDict = ImmutableDictionary<string, ListItemSqlModel>.Empty;
                            }

                            // Collect rows for the one write below: unknown items go to
                            // newListItems, and known items that changed go to existingListItems
                            // with their row IDs.
                            var newListItems = new List<ListItemSqlModel>();
                            var existingListItems = new List<ListItemSqlModel>();

                            // Holds every id in the server tree, top level and nested, so items
                            // that are children on the server are not counted as removed.
                            HashSet<string> itemIds = list.Item.Select(x => x.Id).ToHashSet();
                            foreach (var item in list.Item)
                            {
                                AddIds(item, itemIds);
                            }

                            // Find differences when compared to new list items
                            var listItemIdsToRemove = existingListItemsDict.Keys.Except(itemIds).Select(key => existingListItemsDict[key].ID!.Value).ToList();

                            // ordinal counts top-level items as the lambdas below run, and each
                            // item's value is stored as its order position.
                            int ordinal = 0;
                            await Task.WhenAll(list.Item.Select((item, index) => new { subitem = item, index }).ToList()
                                .Select(async item =>
                                {
                                    var apiItem = item.subitem;
                                    // Top-level items have a null parent id.
                                    ListItemSqlModel newListItem = new(apiItem, ordinal, formId, list.Id, null);
                                    if (existingListItemsDict.TryGetValue(newListItem.ItemID, out var dbListItem))
                                    {
                                        // A known top-level item is rewritten only when it differs
                                        // from the stored row. It keeps the stored row ID, so the
                                        // write updates that row instead of adding a duplicate.
                                        if (!newListItem.Equals(dbListItem))
                                        {
                                            newListItem.ID = dbListItem.ID;
                                            existingListItems.Add(newListItem);
                                        }
                                    }
                                    else
                                    {
                                        newListItems.Add(newListItem);
                                    }

                                    ordinal++;
                                    if (apiItem.Children != null && apiItem.Children.Count > 0)
                                    {
                                        // Children are handled by UpdateChildItems, which fills
                                        // the same two lists.
                                        await UpdateChildItems(apiItem, formId, list.Id, existingListItemsDict, newListItems, existingListItems);
                                    }
                                }));

                            // New and changed rows are written in one call, then removed rows are
                            // deleted, and finally the wrapper with the new token is stored.
                            await SQLServices.InsertIntoListItems(newListItems, existingListItems);
                            await SQLServices.DeleteListItems(listItemIdsToRemove);
                            await SQLServices.UpdateListWrapper(offlineList);
                        }));
                    }

                    // Also reached when the response holds no lists.
                    tcs.TrySetResult(true);
                }
                catch (Exception e)
                {
                    App.Log($" -> Error fetching lists for form '{formId}': {e}");
                    tcs.TrySetResult(false);
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Adds an item's id and, recursively, the ids of all its descendants to the set. An item
        /// with a null or empty id is skipped together with its whole subtree.
        /// </summary>
        private static void AddIds(Item item, HashSet<string> itemIds)
        {
            if (item == null || string.IsNullOrEmpty(item.Id))
            {
                return;
            }

            itemIds.Add(item.Id);
            if (item.Children != null)
            {
                foreach (var subitem in item.Children)
                {
                    AddIds(subitem, itemIds);
                }
            }
        }

        /// <summary>
        /// Walks an item's children depth first and creates one row per child, holding its position
        /// among its siblings and its parent's id. For example, parent P with children x and y
        /// gives x ordinal 0 and y ordinal 1, both with parent P. Unlike top-level items, every
        /// known child is queued for update whether it changed or not, keeping its stored row ID;
        /// unknown children are queued as new.
        /// </summary>
        private static async Task UpdateChildItems(Item item, string formId, string listId, ImmutableDictionary<string, ListItemSqlModel> existinglistItemsDict, List<ListItemSqlModel> newListItems, List<ListItemSqlModel> existingListItems)
        {
            var ordinal = 0;
            foreach (var child in item.Children ?? [])
            {
                var childListItem = new ListItemSqlModel(child, ordinal, formId, listId, item.Id);
                if (existinglistItemsDict.TryGetValue(childListItem.ItemID, out var listItem))
                {
                    childListItem.ID = listItem.ID;
                    existingListItems.Add(childListItem);
                }
                else
                {
                    newListItems.Add(childListItem);
                }

                ordinal++;
                // Grandchildren restart their ordinal at 0 under their own parent.
                if (child.Children is { Count: > 0 })
                {
                    await UpdateChildItems(child, formId, listId, existinglistItemsDict, newListItems, existingListItems);
                }
            }
        }

        /// <summary>
        /// When parentId is left out, the lookup receives null as the parent.
        /// </summary>
        public async Task<List<ListItemSqlModel>> GetChildListItems(string formId, string listId, string parentId = null)
        {
            try
            {
                return await SQLServices.GetChildListItems(formId, listId, parentId);
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching child list items from local DB: " + ex);
                return [];
            }
        }

        public async Task<List<ListItemSqlModel>> GetAllListItems(string formId, string listId)
        {
            try
            {
                return await SQLServices.GetAllListItems(formId, listId);
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching all list items from local DB: " + ex);
                return [];
            }
        }

        public async Task<ListItemSqlModel> GetListItem(string formId, string listId, string itemId)
        {
            try
            {
                // Any empty key returns null without touching the database.
                if (string.IsNullOrEmpty(formId) || string.IsNullOrEmpty(listId) || string.IsNullOrEmpty(itemId))
                {
                    return null;
                }
                return await SQLServices.GetListItem(formId, listId, itemId);
            }
            catch (Exception ex)
            {
                App.Log(" -> Error fetching list item from local DB: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Records a deleted activity so that the next sync can remove it from the server. The
        /// tombstone carries the last known server token, which ResolveActivityVersions compares to
        /// choose between deleting on the server and fetching again. Returns false if the insert
        /// throws.
        /// </summary>
        public async Task<bool> InsertIntoActivityTombStone(ActivityWrapperSqlModel activityWrapperSqlModel)
        {
            try
            {
                ActivityTombstone activityTombStoneSqlModel = new()
                {
                    Guid = activityWrapperSqlModel.Guid,
                    LastModifiedDate = activityWrapperSqlModel.LastModifiedDate,
                    LastRemoteVersionToken = activityWrapperSqlModel.LastRemoteVersionToken
                };

                await SQLServices.InsertIntoActivityTombStone(activityTombStoneSqlModel);
                return true;
            }
            catch (Exception e)
            {
                App.Log(" -> Error InsertIntoActivityTombStone: " + e);
                return false;
            }
        }

        /// <summary>
        /// Passes the server's delete result and exception straight to the callback.
        /// </summary>
        public void OnlineDeleteServerActivity(string activityGUID, Action<bool, Exception> callback)
        {
            ApiServices.DeleteActivity(activityGUID, (response, ex) =>
            {
                callback.Invoke(response, ex);
                return;
            });
        }

        /// <summary>
        /// Deletes an activity at once on the server when connected, or leaves a tombstone for the
        /// next sync when offline. On the online path the callback reports the outcome, and the
        /// local tombstone and wrapper are removed only after the server confirms. A failure leaves
        /// both in place.
        /// </summary>
        public async Task DeleteActivityAsync(ActivityWrapperSqlModel activityWrapperSqlModel, Action<bool, Exception> callback)
        {
            if (App.IsConnected)
            {
                OnlineDeleteServerActivity(activityWrapperSqlModel.Guid, async (response, ex) =>
                {
                    if (ex != null)
                    {
                        App.Log(" -> Error deleting activity from server: " + ex?.ToString());
                        callback.Invoke(false, ex);
                        return;
                    }

                    // A false result without an exception is passed on as failure with a null
                    // exception.
                    if (!response)
                    {
                        App.Log(" -> Unknown error deleting activity from server");
                        callback.Invoke(false, null);
                        return;
                    }

                    // Removes any tombstone left by an earlier offline delete, as well as the
                    // wrapper.
                    await SQLServices.DeleteActivityTombStone(activityWrapperSqlModel.Guid);
                    await SQLServices.DeleteActivityWrapperSql(activityWrapperSqlModel.Guid);
                    callback.Invoke(response, null);
                    return;
                });

                return;
            }

            // Convert activity wrapper in to activity tombstone
            await InsertIntoActivityTombStone(activityWrapperSqlModel);

            // Delete activity wrapper
            await SQLServices.DeleteActivityWrapperSql(activityWrapperSqlModel.Guid);

            // Return immediately to calling function
            callback.Invoke(true, null);
        }

        /// <summary>
        /// Builds the lowercased search text for an activity: the form name and a space, then, for
        /// each section with fields, a space and the prepared field text. For example, a form named
        /// Visit with one section whose text prepares to Notes Here gives "visit  notes here".
        /// Returns an empty string when the form or sections are missing, or when a step throws.
        /// </summary>
        private string SearchTextPrepare(ResponseActivity fetchActivityResponseActivity)
        {
            try
            {
                string response = string.Empty;

                if (fetchActivityResponseActivity != null && fetchActivityResponseActivity.form != null && fetchActivityResponseActivity.sections != null)
                {
                    response += fetchActivityResponseActivity.form.Name + " ";

                    foreach (var section in fetchActivityResponseActivity.sections)
                    {
                        if (section.field is not null && section.field.Length != 0)
                        {
                            response += " " + HelperSearchSummaryText.PrepareText([.. section.field]);
                        }
                    }

                    response = response.ToLower();
                }

                return response;
            }
            catch (Exception ex)
            {
                App.Log($" -> SearchTextPrepare Exception: {ex}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Registers the push token only when connected, the token is not empty and the device is
        /// physical. Otherwise the callback is never invoked.
        /// </summary>
        public void RegisterDevice(string token, Action<object, Exception> callback)
        {
            if (App.IsConnected && !string.IsNullOrEmpty(token) && DeviceInfo.DeviceType == DeviceType.Physical)
            {
                ApiServices.RegisterDevice(token, (response, ex) =>
                {
                    if (ex != null)
                    {
                        // Only a shortened token goes to the crash log: for tokens of 20 or more
                        // characters, the first 10, three dots and the last 10. A 30-character
                        // token becomes 23 characters, and shorter tokens are logged whole.
                        var shortToken = (token.Length >= 20) ? token[..10] + "..." + token[^10..] : token;
                        CrossFirebaseCrashlytics.Current.Log("token: " + shortToken);
                        FirebaseEventTrackerCaller.SendException(ex);
                    }

                    callback.Invoke(response, ex);
                    return;
                });
            }
        }

        /// <summary>
        /// Blank names are ignored.
        /// </summary>
        public async Task RemoveDatabase(string databaseName, bool isRemovingCurrentUser = false)
        {
            if (!string.IsNullOrWhiteSpace(databaseName))
            {
                await SQLServices.RemoveDatabase(databaseName, isRemovingCurrentUser);
            }
        }

        /// <summary>
        /// Dictations are saved under the current user's name. With no signed-in user, nothing is
        /// saved.
        /// </summary>
        public async Task SaveDictation(string formId, string note, string activityGuid)
        {
            var currentUser = App.UserManager.GetCurrentUser();
            if (currentUser == null)
            {
                return;
            }

            NoteDictationSqlModel dictation = new(activityGuid, currentUser.UserName, formId, note);
            await SQLServices.SaveDictation(dictation);
        }

        public async Task<NoteDictationSqlModel> LoadDictation(string activityGuid)
        {
            return await SQLServices.LoadDictation(activityGuid);
        }

        #region FFA
        /// <summary>
        /// Counts a missing captured user or a missing current user as a change, and otherwise
        /// compares user names. Async callbacks use it to drop results meant for an account that is
        /// no longer active.
        /// </summary>
        private bool HasUserChanged(UserDetail user)
        {
            var currentUser = App.UserManager.GetCurrentUser();
            return user == null || currentUser == null || currentUser.UserName != user.UserName;
        }

        /// <summary>
        /// Checks the user's access to the language service and publishes availability through the
        /// messenger. On success it goes on to GetUsersProgramMetaData; on failure the service is
        /// switched off.
        /// </summary>
        public void AuthenticateWithNLPServer(UserDetail user)
        {
            ApiServices.AuthenticateWithNLPServer(user, async (response, ex) =>
            {
                if (HasUserChanged(user))
                {
                    return;
                }

                App.Log(" -> AuthenticateWithNLPServer: " + response);
                if (response != null && response.Success)
                {
                    // A success that carries the update-app error still counts as available, but
                    // it marks the app as below the minimum version.
                    if (response.Error != null && response.Error == ErrorCodes.UPDATE_APP_ERROR)
                    {
                        App.IsUsingMinimumNLPVersion = false;
                    }
                    App.IsNLPServiceAvailable = true;
                    WeakReferenceMessenger.Default.Send(new UpdateNLPAvailabilityMessage(true));
                    GetUsersProgramMetaData(user);
                }
                else
                {
                    App.IsNLPServiceAvailable = false;
                    WeakReferenceMessenger.Default.Send(new UpdateNLPAvailabilityMessage(false));
                    await App.ToggleNLPService(false);
                }
            });
        }

        /// <summary>
        /// Applies the program settings returned by the server to the app-wide flags and limits.
        /// Unless the account changed meanwhile, it ends by publishing the dictation visibility on
        /// both the success and the failure path.
        /// </summary>
        public void GetUsersProgramMetaData(UserDetail user)
        {
            ApiServices.GetUsersProgramMetaData(async (response, ex) =>
            {
                App.Log(" -> GetUsersProgramMetaData: " + response);
                if (HasUserChanged(user))
                {
                    return;
                }

                if (response != null && response.Success)
                {
                    // A server prompt only fills an empty local prompt; a prompt the user already
                    // has is kept. The change is stored and copied into the settings tab when the
                    // shell's view model is loaded.
                    if (string.IsNullOrEmpty(user.SpeechToTextPrompt) && !string.IsNullOrEmpty(response.SpeechToTextPrompt) && response.SpeechToTextPrompt != user.SpeechToTextPrompt)
                    {
                        user.SpeechToTextPrompt = response.SpeechToTextPrompt;
                        await App.UserManager.StoreCurrentUserChanges();

                        if (Shell.Current.BindingContext is AppShellViewModel shellViewModel && shellViewModel.SettingsTabViewModel != null)
                        {
                            shellViewModel.SettingsTabViewModel.SpeechToTextPrompt = response.SpeechToTextPrompt;
                        }
                    }

                    // The upload limits are replaced on every successful answer.
                    App.MaxFileSize = response.MaxFileSize;
                    App.MaxImageDimension = response.MaxImageDimension;

                    if (response.Program != null)
                    {
                        App.IsDictationVisible = response.Program.DictationVisible;
                        App.IsTextFormFillingVisible = response.Program.TextFormFillingVisible;
                        App.IsImageFormFillingVisible = response.Program.ImageFormFillingVisible;
                    }

                    if (response.LanguageModelMetadata != null)
                    {
                        // The metadata is marked as usable before it is handed to
                        // ToggleNLPService.
                        response.LanguageModelMetadata.CanUseNLPService = true;
                        await App.ToggleNLPService(true, response.LanguageModelMetadata);
                    }
                }
                else
                {
                    if (response != null)
                    {
                        // On failure, the dictation flag can still come from the response when it
                        // carries one.
                        if (response.DictationEnabled != null)
                        {
                            App.IsDictationVisible = response.DictationEnabled.Value;
                        }
                    }

                    await App.ToggleNLPService(false);
                }

                WeakReferenceMessenger.Default.Send(new UpdateNLPVisibilityMessage(App.IsDictationVisible));
            });
        }

        /// <summary>
        /// Uploads recorded audio for transcription and reports through the callback. A task id in
        /// the answer means the result is awaited through GetBackgroundTaskResult. A direct answer
        /// with text is passed on, and anything else becomes an Unknown error exception.
        /// </summary>
        public void NoteDictationService(string formId, string activityGuid, string audioFilePath, string mimeType, Action<NoteDictationResponse, Exception> callback)
        {
            ApiServices.NoteDictationService(formId, activityGuid, audioFilePath, mimeType, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> NoteDictationService: " + ex?.ToString());
                    callback.Invoke(null, ex);
                }
                else if (!string.IsNullOrEmpty(response?.TaskId))
                {
                    var finalResponse = await ApiServices.GetBackgroundTaskResult<NoteDictationResponse>(response.TaskId);
                    callback.Invoke(finalResponse, null);
                }
                else if (!string.IsNullOrEmpty(response?.Text))
                {
                    callback.Invoke(response, null);
                }
                else
                {
                    callback.Invoke(null, new Exception("Unknown error"));
                }
            });
        }

        /// <summary>
        /// Uses the same task-id, direct-answer or error handling as NoteDictationService. Here a
        /// direct answer counts when its Fields value is not null.
        /// </summary>
        public void ExtractFieldsFromPlainText(string activityGuid, string formId, string dictatedText, Action<ExtractFieldsResponse, Exception> callback)
        {
            ApiServices.ExtractFieldsFromPlainText(activityGuid, formId, dictatedText, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> ExtractFieldsFromPlainText: " + ex?.ToString());
                    callback.Invoke(null, ex);
                }
                else if (!string.IsNullOrEmpty(response?.TaskId))
                {
                    var finalResponse = await ApiServices.GetBackgroundTaskResult<ExtractFieldsResponse>(response.TaskId);
                    callback.Invoke(finalResponse, null);
                }
                else if (response?.Fields != null)
                {
                    callback.Invoke(response, null);
                }
                else
                {
                    callback.Invoke(null, new Exception("Unknown error"));
                }
            });
        }

        /// <summary>
        /// Same flow as ExtractFieldsFromPlainText, with an image file as input.
        /// </summary>
        public void ExtractFieldsFromImage(string activityGuid, string formId, string imageFilePath, Action<ExtractFieldsResponse, Exception> callback)
        {
            ApiServices.ExtractFieldsFromImage(activityGuid, formId, imageFilePath, async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> ExtractFieldsFromImage: " + ex?.ToString());
                    callback.Invoke(null, ex);
                }
                else if (!string.IsNullOrEmpty(response?.TaskId))
                {
                    var finalResponse = await ApiServices.GetBackgroundTaskResult<ExtractFieldsResponse>(response.TaskId);
                    callback.Invoke(finalResponse, null);
                }
                else if (response?.Fields != null)
                {
                    callback.Invoke(response, null);
                }
                else
                {
                    callback.Invoke(null, new Exception("Unknown error"));
                }
            });
        }

        /// <summary>
        /// Unlike the field extractors, this passes the response on as is, even when it is null,
        /// whenever no exception came back.
        /// </summary>
        public void ExtractListFromPlainText(string fieldId, string dictatedText, Action<ExtractFieldsResponse, Exception> callback)
        {
            ApiServices.ExtractListFromPlainText(fieldId, dictatedText, (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> ExtractListFromPlainText: " + ex?.ToString());
                    callback.Invoke(null, ex);
                }
                else
                {
                    callback.Invoke(response, null);
                }
            });
        }

        /// <summary>
        /// Nothing is returned to the caller. The outcome is only recorded as an analytics event
        /// and logged on error.
        /// </summary>
        public void SendCorrectedExtraction(string activityGuid, string formId, string dictatedText, ExtractFieldsResponse correctedExtraction)
        {
            ApiServices.SendCorrectedExtraction(activityGuid, formId, dictatedText, correctedExtraction, (response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SEND_CORRECTED_EXTRACTION, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);

                if (ex != null)
                {
                    App.Log(" -> SendCorrectedExtraction: " + ex?.ToString());
                }
            });
        }

        /// <summary>
        /// The toast follows response.Success; an exception with no response shows the failure
        /// toast.
        /// </summary>
        public void ResetTrainingData()
        {
            ApiServices.ResetTrainingData((response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_RESET_TRAINING_DATA, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);

                if (ex != null)
                {
                    App.Log(" -> ResetTrainingData: " + ex?.ToString());
                }

                if (response != null && response.Success)
                {
                    _ = App.DisplayToastAsync(AppResources.ResetTrainingDataSuccess, ToastDuration.Short);
                }
                else
                {
                    _ = App.DisplayToastAsync(AppResources.ResetTrainingDataFailed, ToastDuration.Short);
                }
            });
        }

        /// <summary>
        /// The new prompt is stored on the local user even when the server call fails; only the
        /// message shown differs.
        /// </summary>
        public void UpdateSpeechToTextPrompt(string prompt)
        {
            ApiServices.UpdateSpeechToTextPrompt(prompt, async (response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SPEECH_TO_TEXT_PROMPT_UPDATED, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);

                if (ex != null)
                {
                    App.Log(" -> UpdateSpeechToTextPrompt: " + ex?.ToString());
                }

                var user = App.UserManager.GetCurrentUser();
                if (user != null)
                {
                    user.SpeechToTextPrompt = prompt;
                    await App.UserManager.StoreCurrentUserChanges();
                }

                if (response != null && response.Success)
                {
                    _ = App.DisplayToastAsync(AppResources.UpdateSpeechToTextPromptSuccess, ToastDuration.Short);
                }
                else
                {
                    _ = Shell.Current.DisplayAlert(AppResources.Error, AppResources.UpdateSpeechToTextPromptFailed, AppResources.Ok);
                }
            });
        }

        /// <summary>
        /// On failure the callback receives a null response and the exception, which can itself be
        /// null when the server reported no success.
        /// </summary>
        public void OptOutFFA(Action<BooleanSuccessResponse, Exception> callback)
        {
            ApiServices.OptOutFFA((response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_OPT_OUT_FFA, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);

                if (ex != null)
                {
                    App.Log(" -> OptOutFFA: " + ex?.ToString());
                }

                if (response != null && response.Success)
                {
                    _ = App.DisplayToastAsync(AppResources.OptOutFFASuccess, ToastDuration.Short);
                    callback.Invoke(response, null);
                }
                else
                {
                    callback.Invoke(null, ex);
                    _ = Shell.Current.DisplayAlert(AppResources.Error, string.Format(AppResources.OptOutFFAFailed, App.Brand.SupportEmail), AppResources.Ok);
                }
            });
        }

        /// <summary>
        /// A failed fetch both calls back with null and shows an alert that includes the brand's
        /// support email.
        /// </summary>
        public void ViewUserAgreement(Action<BooleanSuccessResponse, Exception> callback)
        {
            ApiServices.ViewUserAgreement((response, ex) =>
            {
                if (response != null && response.Success)
                {
                    callback.Invoke(response, null);
                }
                else
                {
                    callback.Invoke(null, ex);
                    _ = Shell.Current.DisplayAlert(AppResources.Error, string.Format(AppResources.ErrorFetchingAgreement, App.Brand.SupportEmail), AppResources.Ok);
                }
            });
        }
        #endregion
    }
}
