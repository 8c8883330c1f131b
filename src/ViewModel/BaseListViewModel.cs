/*
 * Shared list page logic for activity summaries: the whole cached set lives in
 * FullActivitySummaryList, and the bound ActivitySummaryList shows either a growing prefix of it,
 * page by page, or a search result. ShowActivitySummariesAsync is the reload point and does
 * nothing here. Scrolling to the last shown item appends the next page, ApplySearch replaces the
 * shown items with matches from the background service, and CloseSearch or ResetSearchParameters
 * return to paging. RefreshSummaryList patches, adds or removes one item by Guid and re-sorts both
 * lists newest first. A sync started from the Sync command is tracked through
 * IsSyncProcessRunning, which drives the rotating icon, while background service events feed the
 * progress bar and the end-of-sync toasts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Selvaro.Constant;
using static Selvaro.Constant.CommonClass;

namespace Selvaro.ViewModel
{
    public partial class BaseListViewModel : BaseViewModel
    {
        #region Properties
        /// <summary>
        /// Guards ItemAppearing so that a new page is not requested while LoadMoreActivities is
        /// still appending items.
        /// </summary>
        private bool isLoading;

        [ObservableProperty]
        private bool showProgressBar;

        [ObservableProperty]
        private float progressBar;

        [ObservableProperty]
        private string progressBarLabel = string.Empty;

        [ObservableProperty]
        private string searchEntry = string.Empty;

        [ObservableProperty]
        private DateTime? startDate;

        [ObservableProperty]
        private DateTime? endDate;

        [ObservableProperty]
        private string? drafts;
        /// <summary>
        /// Three-state drafts filter derived from Drafts in OnDraftsChanged. Null means no drafts
        /// filter, and true or false is passed to SearchActivities as is.
        /// </summary>
        private bool? showDrafts;

        [ObservableProperty]
        private string? selectedEvalNameStatus;
        /// <summary>
        /// EvalClass entry that matches SelectedEvalNameStatus by Name, set in
        /// OnSelectedEvalNameStatusChanged. Null means no status was picked or no entry matched.
        /// </summary>
        private EvalClass? selectedEvaluationsStatus;

        /// <summary>
        /// True while ActivitySummaryList holds a search result instead of pages of the cache.
        /// LoadMoreActivities does nothing while it is set, and RefreshSummaryList reapplies the
        /// search after patching an item.
        /// </summary>
        [ObservableProperty]
        private bool isFilterApply;

        [ObservableProperty]
        public ObservableCollection<EvalClass> evaluationStatusList;

        [ObservableProperty]
        private ObservableCollection<string> evaluationStatusNameList;

        [ObservableProperty]
        private bool isSearchOpen;

        [ObservableProperty]
        private bool isSyncVisible;

        [ObservableProperty]
        private bool noRecordsFound;

        /// <summary>
        /// Complete cached set of summaries. ActivitySummaryList shows only a prefix of it loaded
        /// page by page, or the current search result.
        /// </summary>
        protected List<Model.SQL.ActivityWrapperSqlModel> FullActivitySummaryList = new();

        /// <summary>
        /// Several methods assign a new collection here instead of editing this one, which raises
        /// one property change for the whole bound list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Model.SQL.ActivityWrapperSqlModel> activitySummaryList = new();

        [ObservableProperty]
        private bool isListVisible = true;

        /// <summary>
        /// Set true by Sync and false by BackGroundServices_PropertyChanged when the service
        /// reports the sync finished. Its change handler starts the icon rotation, and the rotation
        /// loop ends when it turns false.
        /// </summary>
        [ObservableProperty]
        private static bool isSyncProcessRunning;

        [ObservableProperty]
        private bool showEvaluationPicker;

        /// <summary>
        /// Icon turned by RotateImage during a sync. If it is null when rotation starts, nothing
        /// animates.
        /// </summary>
        public Label? SyncIcon;
        #endregion

        #region Ctor
        public BaseListViewModel(Interface.IServiceCaller serviceCaller, Services.BackGroundServices backGroundServicesCaller,
            Interface.IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
        {
            // Sync button visibility starts from App.IsConnected and later follows
            // InternetAvailable reported by the background service.
            IsSyncVisible = App.IsConnected;
            // Both status lists are built once here. OnSelectedEvalNameStatusChanged maps a picked
            // name back to an entry of EvaluationStatusList by Name.
            EvaluationStatusList = new(EvalStatusList());
            EvaluationStatusNameList = new(EvalNameList());

            // The service holds references to this view model through these two handlers.
            BackGroundServicesCaller.PropertyChanged += BackGroundServices_PropertyChanged;
            BackGroundServicesCaller.ProgressBarEvent += UpdateProgressBar;

            //registred WeakReferenceMessenger for setting visibility of progress bar
            WeakReferenceMessenger.Default.Register<Utilities.ShowProgressBarMessage>(this, (sender, message) =>
            {
                // The bar is shown only when both the app-wide flag and the message value are
                // true; either one false hides it.
                ShowProgressBar = App.ShowProgressBar && message.Value;
            });
        }
        #endregion

        #region Commands
        [RelayCommand]
        private void SearchIcon()
        {
            // Toggles the search panel. ApplySearch and ResetSearchParameters both close it again.
            IsSearchOpen = !IsSearchOpen;
        }

        [RelayCommand]
        async Task ReloadActivities()
        {
            try
            {
                // The real reload work is in whatever override of ShowActivitySummariesAsync is in
                // place.
                await ShowActivitySummariesAsync(false);
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error reloading activity summaries: {ex}");
            }
        }

        /// <summary>
        /// displayToast false is what RefreshSummaryList passes when it silently reapplies an
        /// active search after an edit.
        /// </summary>
        [RelayCommand]
        async Task ApplySearch(bool displayToast = true)
        {
            try
            {
                IsBusy = true;
                App.Log($" -> SUMMARIES: ApplySearchCommand - text: {SearchEntry} start date: {StartDate} end date: {EndDate} selected eval status: {SelectedEvalNameStatus} drafts: {Drafts}");

                //check if filters are empty or Activity summary list is empty then just close the popup and perform no action
                if ((string.IsNullOrEmpty(SearchEntry) && StartDate == null
                    && EndDate == null && (!ShowEvaluationPicker || (ShowEvaluationPicker && selectedEvaluationsStatus == null)) && Drafts == null)
                    || FullActivitySummaryList.Count == 0)
                {
                    // Reached when no text, dates, drafts choice or status are set, or when
                    // nothing is cached. A status only counts while the status picker is shown.
                    // The search is dropped and the list goes back to normal paging.
                    CloseSearch();
                    return;
                }

                // Check if start date is greater than end date
                if (StartDate != null && EndDate != null
                    && StartDate > EndDate)
                {
                    // Reached when both dates are set and the start is after the end. The method
                    // returns with the list unchanged and the search panel still open.
                    if (displayToast)
                        App.DisplayToastAsync(Resx.AppResources.StartEndDateValidation);
                    return;
                }

                // Set before searching so that paging stays suspended while a result is shown.
                IsFilterApply = true;
                string selectedEvaluationType = string.Empty;
                // The status value all counts as no status filter, so selectedEvaluationType stays
                // empty.
                if (selectedEvaluationsStatus != null && selectedEvaluationsStatus.NameId != Model.API.EvaluationStatusValue.all)
                {
                    // SearchActivities receives the enum member name in lower case.
                    selectedEvaluationType = selectedEvaluationsStatus.NameId.ToString().ToLower();
                    App.Log(" -> SUMMARIES: ApplySearchCommand - selected eval status: " + selectedEvaluationType);
                }

                // ShowEvaluationPicker tells the service whether the status argument applies, and
                // showDrafts passes null, true or false.
                var activityList = await BackGroundServicesCaller.SearchActivities(SearchEntry, StartDate, EndDate, ShowEvaluationPicker, selectedEvaluationType, showDrafts);

                // to send analytics event
                FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_ACTIVITY_SEARCH, Constant.FirebaseAnalytics.GetFireBasePreData(true));

                // Comparing the searched list with SQLite list if the count is equal to actual activity summary list then just close the popup and perform no action
                if (activityList.Count == FullActivitySummaryList.Count)
                {
                    // A result as large as the whole cache is treated as an unfiltered list. The
                    // bound list is replaced only if its count differs, and the filter flag is
                    // cleared so paging resumes. For example, with 120 cached, 50 shown and 120
                    // found, all 120 become visible.
                    if (ActivitySummaryList.Count != activityList.Count)
                    {
                        ActivitySummaryList = new(activityList);
                        PageTitleRefresh();
                    }
                    IsFilterApply = false;
                    IsListVisible = true;
                    NoRecordsFound = false;
                    IsSearchOpen = false;
                    return;
                }

                if (activityList != null && activityList.Count != 0)
                {
                    // The matches replace the bound list, and IsFilterApply stays true so that
                    // scrolling does not page cache items back in.
                    ActivitySummaryList = new(activityList);
                    PageTitleRefresh();
                    if (ActivitySummaryList != null && ActivitySummaryList.Count != 0)
                    {
                        IsListVisible = true;
                        if (displayToast)
                        {
                            // Two or more matches give a toast with the count, and exactly one
                            // gives the single-item message.
                            if (ActivitySummaryList.Count > 1)
                                App.DisplayToastAsync(string.Format(Resx.AppResources.ActivitiesFoundCount, ActivitySummaryList.Count));
                            else
                                App.DisplayToastAsync(Resx.AppResources.ActivityFoundCount);
                        }
                    }
                    else
                    {
                        NoRecordsFound = true;
                        IsListVisible = false;
                        if (displayToast)
                            App.DisplayToastAsync(Resx.AppResources.RecordNotFound);
                    }
                    NoRecordsFound = false;
                }
                else
                {
                    // With no matches, the bound list is emptied and the empty state shown. The
                    // filter flag stays set so paging does not refill it.
                    ActivitySummaryList.Clear();
                    PageTitleRefresh();
                    NoRecordsFound = true;
                    IsListVisible = false;
                }

                // The panel closes whether or not anything matched.
                IsSearchOpen = false;
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error applying search: {ex}");
                // The failure analytics event carries the exception. IsBusy is reset by the
                // finally block on every path, including the early returns.
                FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_ACTIVITY_SEARCH, Constant.FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
                IsSearchOpen = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        async Task DeleteActivity(Model.SQL.ActivityWrapperSqlModel obj)
        {
            try
            {
                // The bool result is dropped here, and failures inside DeleteMethod are already
                // logged there.
                await DeleteMethod(obj);
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error deleting activity: {ex}");
            }
        }

        [RelayCommand]
        async Task OpenActivity(Model.SQL.ActivityWrapperSqlModel obj)
        {
            try
            {
                await OpenActivityEditor(obj);
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error opening activity for editing: {ex}");
            }
        }

        [RelayCommand]
        async Task Sync(Label icon)
        {
            try
            {
                // Press feedback: the icon scales to 0.8 and back to 1, 100 ms each, before any
                // sync starts.
                await icon.ScaleTo(0.8,
                        length: 100,
                        easing: Easing.Linear);

                await icon.ScaleTo(1,
                        length: 100,
                        easing: Easing.Linear);

                var user = App.UserManager.GetCurrentUser();
                // With no current user, or with a sync already running, a tap only plays the
                // animation.
                if (user != null && !IsSyncProcessRunning)
                {
                    // Setting this runs OnIsSyncProcessRunningChanged, which starts the icon
                    // rotation. The flag is cleared only when the service later reports IsSync
                    // false.
                    IsSyncProcessRunning = true;
                    BackGroundServicesCaller.shouldRefreshDashboard = true;

                    App.DisplayToastAsync(Resx.AppResources.SynchronizationStarted);
                    BackGroundServicesCaller.AuthenticateWithNLPServer(user);
                    await BackGroundServicesCaller.LoadActivitySummariesFromAPI(user, false);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error syncing activities: {ex}");
            }
        }

        [RelayCommand]
        void CloseSearch()
        {
            // Filters and IsFilterApply are cleared first, because LoadMoreActivities returns
            // early while a filter is applied.
            ResetSearchParameters();
            ActivitySummaryList.Clear();
            // The bound list is empty at this point, so Skip(0) takes the first page from the
            // start of the cache.
            LoadMoreActivities();
            PageTitleRefresh();
        }

        [RelayCommand]
        void Record(Controls.LoadingMicButton loadingMicButton)
        {
            // The continuation runs on the synchronization context captured here, so SearchEntry
            // is set on that context. A null or empty transcription keeps the current text.
            _ = loadingMicButton.Record(SearchEntry).ContinueWith(x =>
            {
                if (!string.IsNullOrEmpty(x.Result))
                {
                    SearchEntry = x.Result;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        [RelayCommand]
        public async Task CreateActivity(bool isEvaluation)
        {
            try
            {
                // An empty offline form list ends silently, without the toast used further down.
                var formList = await BackGroundServicesCaller.GetOfflineFormList(false);
                if (formList.Count == 0)
                    return;

                // Teachers only see forms for the chosen role: their evaluation forms (the role that
                // makes a teacher in SQLServices.GetUserType) for evaluations, forms without an
                // evaluation role (what their Activities tab lists) otherwise. Forms are
                // de-duplicated by name and sorted.
                if (App.UserManager.GetCurrentUser()?.UserType == UserType.Teacher)
                {
                    var role = isEvaluation ? Model.API.formEvalRole.evaluation : Model.API.formEvalRole.noEvalRole;
                    // EvalRole is compared with the enum member's name as text.
                    formList = formList.Where(x => x.EvalRole == role.ToString()).DistinctBy(x => x.FormName).OrderBy(x => x.FormName).ToList();
                }
                else
                {
                    formList = formList.DistinctBy(x => x.FormName).OrderBy(x => x.FormName).ToList();
                }

                // Two or more forms open the picker page with the list passed as the FormList
                // query parameter. A single form is selected directly through
                // FormListViewModel.SelectForm. If the teacher filter left no form, a toast names
                // either evaluation or activity forms.
                if (formList.Count > 1)
                {
                    ShellNavigationQueryParameters parameters = new ShellNavigationQueryParameters
                    {
                        {"FormList", formList }
                    };
                    await Shell.Current.GoToAsync(nameof(Views.FormListView), parameters);
                }
                else if (formList.Count == 1)
                {
                    FormListViewModel.SelectForm(formList.FirstOrDefault());
                }
                else
                {
                    await App.DisplayToastAsync(isEvaluation ? Resx.AppResources.NoEvalFormsAvailable : Resx.AppResources.NoActivityFormsAvailable);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error creating activity: {ex}");
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Runs on every property change of the background service, whichever property changed, so
        /// each call re-reads all the flags it uses.
        /// </summary>
        private void BackGroundServices_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (BackGroundServicesCaller.SetTerminateBackgroundSync)
            {
                App.Log(" -> SPINNER: Waiting for background sync to terminate");
                // IsBusy stays set until a later change event arrives with the terminate flag off
                // and IsSync false.
                IsBusy = true;
            }
            else
            {
                IsSyncVisible = BackGroundServicesCaller.InternetAvailable;
                // IsSync false means no sync is in progress. Only then can the end-of-sync toast
                // appear and IsBusy be cleared.
                if (!BackGroundServicesCaller.IsSync)
                {
                    if (IsSyncProcessRunning)
                    {
                        // If the connection is still up, the sync is reported complete. If it is
                        // gone, the sync is reported paused and the progress bar is hidden.
                        if (IsSyncVisible)
                            App.DisplayToastAsync(Resx.AppResources.SynchronizationComp);
                        else
                        {
                            App.DisplayToastAsync(Resx.AppResources.SynchronizationPaused);
                            ShowProgressBar = false;
                        }
                        // Clearing the flag ends the while loop in RotateImage, which then resets
                        // the icon rotation to 0.
                        IsSyncProcessRunning = false;
                    }
                    IsBusy = false;
                }
            }
        }
        void UpdateProgressBar(object sender, ProgressBarEventArgs e)
        {
            // A null ItemType is the idle state, with an empty label and an empty bar.
            if (e.ItemType == null)
            {
                ProgressBarLabel = string.Empty;
                ProgressBar = 0;
                return;
            }

            string tempText = e.IsFetching ? Resx.AppResources.Fetching : Resx.AppResources.Saving;
            
            if (e.TotalAmount > 0)
            {
                ProgressBarLabel = string.Format(Resx.AppResources.ProgressBarFull, tempText,
                                                    e.CurrentAmount, e.TotalAmount, e.ItemType);
                // Gives a fraction from 0 to 1, and the cast makes the division floating-point.
                // For example, 3 of 12 items gives 0.25.
                ProgressBar = (float)e.CurrentAmount / e.TotalAmount;
            }
            else
            {
                ProgressBarLabel = string.Format(Resx.AppResources.ProgressBarPartial, tempText, e.ItemType);
                // With no known total, the bar is drawn full and the label leaves out the counts.
                ProgressBar = 1;
            }
        }

        async Task RotateImage()
        {
            // Runs on the main thread because it animates a view and reads and writes its
            // Rotation.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (SyncIcon == null)
                    return;

                // Every 250 ms the loop starts another 90-degree turn without waiting for it, so
                // the icon turns about once per second until IsSyncProcessRunning becomes false.
                while (IsSyncProcessRunning)
                {
                    _ = SyncIcon.RotateTo(SyncIcon.Rotation + 90,
                                            length: 250,
                                            easing: Easing.Linear);
                    // wait for 250 milli seconds
                    await Task.Delay(250);
                }
                // After the loop ends, the icon is set back upright.
                SyncIcon.Rotation = 0;
            });

            return;
        }

        public void StartRotation()
        {
            // Fire-and-forget: the caller returns at once while the rotation loop keeps running.
            _ = RotateImage();
        }

        public void ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // Skips the check while a page is being appended, and avoids indexing an empty list
            // with ^1.
            if (isLoading || ActivitySummaryList.Count == 0) return;
            // Only the appearance of the last shown item, compared by Id, requests the next page.
            if (e.Item is Model.SQL.ActivityWrapperSqlModel activity && activity.Id == ActivitySummaryList[^1].Id)
                LoadMoreActivities();
        }

        public void LoadMoreActivities()
        {
            // No paging while a search result is shown or while the cache is empty.
            if (IsFilterApply || FullActivitySummaryList.Count == 0)
                return;

            FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_LOAD_MORE_ACTIVITIES, Constant.FirebaseAnalytics.GetFireBasePreData(true));
            isLoading = true;
            // The next page starts where the shown list ends. For example, with 50 shown it begins
            // at index 50 of the cache. Take yields fewer items near the end and none once
            // everything is shown.
            var paginatedData = FullActivitySummaryList.Skip(ActivitySummaryList.Count).Take(Constants.NUM_LOAD_MORE_ACTIVITIES); // for pagination we need to set amount(50)
            if (paginatedData != null && paginatedData.Any())
            {
                // Refresh the list with all data while remaining on the same position in list scroll view
                var ids = ActivitySummaryList.Select(x => x.Id).ToHashSet();
                // Only Ids not yet shown are appended, one by one, so the collection raises add
                // notifications instead of a reset and keeps the scroll position.
                foreach (var item in paginatedData.Where(x => !ids.Contains(x.Id)))
                {
                    ActivitySummaryList.Add(item);
                }
            }
            isLoading = false;
        }

        public void ResetSearchParameters()
        {
            IsFilterApply = false;
            IsSearchOpen = false;
            IsListVisible = true;
            // The empty state is shown only when the cache itself is empty.
            NoRecordsFound = FullActivitySummaryList.Count == 0;
            SearchEntry = string.Empty;
            StartDate = null;
            EndDate = null;
            SelectedEvalNameStatus = null;
            // The backing fields are cleared directly as well, since the change handlers run only
            // when the bound value actually changes.
            selectedEvaluationsStatus = null;
            Drafts = null;
            showDrafts = null;
        }

        /// <summary>
        /// Base method to implement in each child inheriting this
        /// </summary>
        public virtual Task ShowActivitySummariesAsync(bool isFromFilter = false)
        {
            // The base version completes at once, so ReloadActivities and a full
            // RefreshSummaryList reload nothing unless a derived class overrides this.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update text displayed if no records are present
        /// Applied only on base class property
        /// </summary>
        public virtual void UpdateEmptyMessage()
        {
        }

        /// <summary>
        /// Refresh the entire summary list or a single activity in it
        /// </summary>
        public async Task RefreshSummaryList(Model.SQL.ActivityWrapperSqlModel? activityWrapper = null, bool deleteActivity = false)
        {
            try
            {
                // refresh the entire list
                if (activityWrapper == null)
                {
                    // A full reload drops the search flag before ShowActivitySummariesAsync runs.
                    IsFilterApply = false;
                    await ShowActivitySummariesAsync();
                    return;
                }

                // refresh one item in the list
                // update the activity if its already made in cached list
                // newly created activity will not make it into our searched list causing issues in future operations.
                var foundInCachedList = FullActivitySummaryList.FirstOrDefault(x => x.Guid == activityWrapper.Guid);
                // Items are matched by Guid, not by Id as in paging.
                if (foundInCachedList != null)
                {
                    var foundList = ActivitySummaryList.FirstOrDefault(x => x.Guid == activityWrapper.Guid);
                    // An item that is cached but not currently shown is left unchanged.
                    if (foundList != null)
                    {
                        if (deleteActivity)
                        {
                            FullActivitySummaryList.Remove(foundInCachedList);
                            ActivitySummaryList.Remove(foundList);
                        }
                        else
                        {
                            // Only these fields are copied into the existing shown instance, and
                            // its other fields keep their values.
                            foundList.Summary = activityWrapper.Summary;
                            foundList.SummaryHeader = activityWrapper.SummaryHeader;
                            foundList.SummaryName = activityWrapper.SummaryName;
                            foundList.SummarySubName = activityWrapper.SummarySubName;
                            foundList.ActivityDate = activityWrapper.ActivityDate;
                            foundList.EvaluationStatus = activityWrapper.EvaluationStatus;
                            foundList.LocallyModified = activityWrapper.LocallyModified;
                            foundList.IsDraft = activityWrapper.IsDraft;
                        }
                    }
                }
                else
                {
                    // An unknown Guid is appended to both lists, and the sort below moves it into
                    // date order.
                    FullActivitySummaryList.Add(activityWrapper);
                    ActivitySummaryList.Add(activityWrapper);
                }

                if (IsFilterApply && !deleteActivity) //if we have filters applied and are not deleting an activity then additionally reapply the filters of search
                    await ApplySearch(false);

                // Both lists are re-sorted by newest ActivityDate first, with ties broken by
                // newest LastModifiedDate. The bound list gets a new collection.
                FullActivitySummaryList = FullActivitySummaryList.OrderByDescending(x => x.ActivityDate).ThenByDescending(x => x.LastModifiedDate).ToList();
                ActivitySummaryList = new(ActivitySummaryList.OrderByDescending(x => x.ActivityDate).ThenByDescending(x => x.LastModifiedDate));
                PageTitleRefresh();
                UpdateEmptyMessage();
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error refreshing activity summaries: {ex}");
            }
        }

        public async Task<bool> DeleteMethod(Model.SQL.ActivityWrapperSqlModel activitySummary)
        {
            try
            {
                // Declining the confirmation returns false and changes nothing.
                var isDelete = await Shell.Current.DisplayAlert(string.Empty,
                                                                    Resx.AppResources.Confirm_delete_activity,
                                                                    Resx.AppResources.Yes,
                                                                    Resx.AppResources.No);
                if (!isDelete)
                    return false;


                // The item leaves the dashboard and summaries before the service deletes it.
                await App.RefreshDashboardAndSummaries(activitySummary, deleteActivity: true);

                // The callback receives a success flag and an optional exception. An exception is
                // logged and sent as a failed delete event, but the toast or the alert is chosen
                // by response alone.
                await BackGroundServicesCaller.DeleteActivityAsync(activitySummary, async (bool response, Exception ex) =>
                {
                    if (ex != null)
                    {
                        App.Log(" -> SUMMARIES: Error deleting activity: " + ex?.ToString());
                        FirebaseEventTrackerCaller.SendEvent(Constant.FirebaseAnalytics.EVENT_DELETE_ACTIVITY, Constant.FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
                    }

                    if (response)
                        App.DisplayToastAsync(Resx.AppResources.EvaluationStatusActivityDeleted);
                    else
                    {
                        _ = Shell.Current.DisplayAlert(
                                Resx.AppResources.Error,
                                Resx.AppResources.DeleteActivityError,
                                Resx.AppResources.Ok);

                        // On failure, the dashboard and summaries are refreshed again with the
                        // same item and no delete flag.
                        await App.RefreshDashboardAndSummaries(activitySummary);
                    }
                });

                // True means the user confirmed and the delete was requested, not that the
                // deletion succeeded.
                return true;
            }
            catch (Exception ex)
            {
                App.Log(" -> SUMMARIES: Error deleting activity: " + ex);
                return false;
            }
        }

        public async Task OpenActivityEditor(Model.SQL.ActivityWrapperSqlModel activityWrapperSqlModel)
        {
            try
            {
                IsBusy = true;
                // The full activity is loaded by the summary's Guid before the editor opens.
                var activity = await BackGroundServicesCaller.GetActivityByGuid(activityWrapperSqlModel.Guid, false);
                if (activity != null)
                {
                    // IsBusy is cleared on each path before navigation or the alert.
                    IsBusy = false;

                    //check if is student and evaluation status is complete then pass the associated activity details
                    if ((App.UserManager.GetCurrentUser()?.UserType == Constant.CommonClass.UserType.Student)
                        && activityWrapperSqlModel.EvaluationStatus == Model.API.EvaluationStatusValue.complete.ToString())
                    {
                        // Only a student's completed activity passes its AssociatedGuid and
                        // whether one is present. Every other case passes false and an empty
                        // string.
                        bool associatedGuidPresent = !string.IsNullOrWhiteSpace(activityWrapperSqlModel.AssociatedGuid) ? true : false;
                        // The push is not awaited, so this method returns while navigation
                        // proceeds.
                        _ = Shell.Current.Navigation.PushAsync(new Views.EditActivityPage
                                                                (new EditActivityViewModel(activity, activityWrapperSqlModel.EvaluationStatusDisplay,
                                                                                            associatedGuidPresent, activityWrapperSqlModel.AssociatedGuid,
                                                                                            isReadOnly: false, isOpenOffline: true,
                                                                                            hideViewAssociatedActivityButton: true, activityWrapperSqlModel.IsDraft),
                                                                Model.API.NLP.ExtractionType.None));
                    }
                    else
                    {
                        _ = Shell.Current.Navigation.PushAsync(new Views.EditActivityPage
                                                        (new EditActivityViewModel(activity, activityWrapperSqlModel.EvaluationStatusDisplay, false, "",
                                                                                    isReadOnly: false, isOpenOffline: true,
                                                                                    hideViewAssociatedActivityButton: true, activityWrapperSqlModel.IsDraft),
                                                        Model.API.NLP.ExtractionType.None));
                    }
                }
                else
                {
                    App.Log(" -> SUMMARIES: Error opening activity for editing: activity not found");

                    IsBusy = false;
                    // A Guid with no stored activity leaves the user on the list with an alert.
                    _ = Shell.Current.DisplayAlert(string.Empty,
                                                            Resx.AppResources.MissingActivityOffline,
                                                            Resx.AppResources.Ok);
                }
            }
            catch (Exception ex)
            {
                App.Log($" -> SUMMARIES: Error opening activity for editing: {ex}");
                IsBusy = false;
            }
        }

        partial void OnDraftsChanged(string? value)
        {
            // The drafts picker text sets showDrafts: empty text means no filter, the localized
            // Show text means true, and any other text means false.
            if (string.IsNullOrEmpty(value))
            {
                showDrafts = null;
                return;
            }
            else if (value == Resx.AppResources.Show)
            {
                showDrafts = true;
            }
            else
            {
                showDrafts = false;
            }
        }

        partial void OnSelectedEvalNameStatusChanged(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                selectedEvaluationsStatus = null;
                return;
            }

            // A name with no matching entry leaves the status filter null.
            selectedEvaluationsStatus = EvaluationStatusList.FirstOrDefault(x => x.Name == value);
        }

        partial void OnIsSyncProcessRunningChanged(bool value)
        {
            // Only a change to true starts the animation, and the loop in RotateImage stops itself
            // when the value turns false.
            if (value) //if true then we need to start the sync animation, false turns it off
                StartRotation();
        }
        #endregion
    }
}
