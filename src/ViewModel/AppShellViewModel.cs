/*
 * Drives the app shell: it turns property changes from the background services object into either
 * a plain busy spinner or a first-run progress modal, works out the user's type and loads the
 * dashboard, activity and (for teachers only) evaluation tabs, and backs the flyout commands. None
 * of the tab view model fields are assigned in this class, and each is null-checked before use.
 * After a login, Reset re-reads user settings, refreshes titles, then runs database
 * initialization, tab setup, data loading and device registration in that order. The tabsLoaded
 * flag makes tab setup run once until Reset, NextButton or the end of first-time sync clears it.
 */
namespace Selvaro.ViewModel
{
    public partial class AppShellViewModel : BaseViewModel
    {
        private readonly IPopupService PopupService;
        /// <summary>
        /// Tab setup in GetUserTypeAndSetupTabs is skipped entirely while this is null, and
        /// tabsLoaded then stays false so a later call retries.
        /// </summary>
        public MainViewModel? MainViewModel;

        public DashboardTabViewModel? DashboardTabViewModel;
        public ActivityTabViewModel? ActivityTabViewModel;
        public EvaluationTabViewModel? EvaluationTabViewModel;
        public SettingsTabViewModel? SettingsTabViewModel;
        /// <summary>
        /// Holds the stored user type, replaced by the server's answer when the two differ.
        /// </summary>
        private Constant.CommonClass.UserType currentUserType;
        /// <summary>
        /// Becomes true only after every tab load in GetUserTypeAndSetupTabs has finished without
        /// throwing.
        /// </summary>
        private bool tabsLoaded;
        /// <summary>
        /// Re-entry guard for OpenFFAAgreementPage; it is cleared in the callback's finally block,
        /// or in the outer catch when the request call itself throws.
        /// </summary>
        private bool isNavigating = false;

        /// <summary>
        /// Each change runs OnIsFirstTimeBusyChanged, which pushes or pops the first-run modal.
        /// </summary>
        [ObservableProperty]
        bool isFirstTimeBusy;

        [ObservableProperty]
        bool isNextButtonVisible;

        [ObservableProperty]
        string firstTimeControlTitle = string.Empty;

        [ObservableProperty]
        string firstTimeControlMessage = string.Empty;

        [ObservableProperty]
        string firstTimeControlImage = string.Empty;

        public AppShellViewModel(IPopupService popupService, IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
        {
            PopupService = popupService;
            // The spinner starts on and stays until the background services handler or a command
            // turns it off.
            IsBusy = true;
            BackGroundServicesCaller.PropertyChanged += BackGroundServices_PropertyChanged;
            // The handler reads only the sync flags, not IsConnected, so this call when offline
            // applies the current flag state at once instead of waiting for a change event that
            // may not come.
            if (!App.IsConnected) BackGroundServices_PropertyChanged(this, new PropertyChangedEventArgs("IsConnected"));
            // Background code can update the first-run message text through the messenger without
            // holding a reference to this object.
            WeakReferenceMessenger.Default.Register<UpdateFirstTimeLabelMessage>(this, (sender, message) => { FirstTimeControlMessage = message.Value; });
        }

        ~AppShellViewModel()
        {
            BackGroundServicesCaller.PropertyChanged -= BackGroundServices_PropertyChanged;
            WeakReferenceMessenger.Default.Unregister<UpdateFirstTimeLabelMessage>(this);
        }

        /// <summary>
        /// On true, the indicator is pushed only if none is already on the modal stack and only
        /// when the shell's binding context is an AppShellViewModel, which the indicator is given.
        /// On false, every modal is popped, not just the indicator.
        /// </summary>
        partial void OnIsFirstTimeBusyChanged(bool value)
        {
            // Before the shell exists the property still changes, but no modal is shown and
            // nothing is logged.
            if (Shell.Current == null || Shell.Current.Navigation == null) return;

            if (value)
            {
                if (!Shell.Current.Navigation.ModalStack.Any(x => x is Controls.FirstViewActivityIndicator))
                {
                    if (Shell.Current.BindingContext is AppShellViewModel vm)
                    {
                        // Navigation is marshalled to the main thread because the change can come
                        // from the background services event.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await Shell.Current.Navigation.PushModalAsync(new Controls.FirstViewActivityIndicator(vm), false);
                        });
                    }
                }
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Pops until the stack is empty, so any other open modal closes too.
                    while (Shell.Current.Navigation.ModalStack.Count > 0)
                    {
                        await Shell.Current.Navigation.PopModalAsync(false);
                    }
                });
            }
            App.Log($" -> SPINNER: IsFirstTimeBusy set to: {value}");
        }

        [RelayCommand]
        void OpenProfilePopup()
        {
            try
            {
                PopupService.ShowPopup<ProfilePopupViewModel>();
            }
            catch (Exception ex)
            {
                App.Log(ex);
            }
        }

        [RelayCommand]
        async Task Logout()
        {
            // Cancelling the first alert aborts the logout. In the second, the DeleteData button
            // yields true and KeepData yields false, and that choice is passed on to
            // RemoveAccount.
            if (!await Shell.Current.DisplayAlert(AppResources.ConfirmLogout, string.Format(AppResources.ConfirmRemoveAccount, UserName), AppResources.Logout, AppResources.Cancel)) return;
            bool currentUserDataDelete = await Shell.Current.DisplayAlert(string.Empty, string.Format(AppResources.ConfirmRemoveData, UserName), AppResources.DeleteData, AppResources.KeepData);
            await App.UserManager.RemoveAccount(true, null, currentUserDataDelete);
        }

        [RelayCommand]
        static async Task Help()
        {
            try
            {
                await Browser.OpenAsync(new Uri(App.Brand.HelpURL), BrowserLaunchMode.External);
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error in Help: " + ex);
            }
        }

        [RelayCommand]
        static async Task OpenLicensesPage()
        {
            try
            {
                // The flyout is closed before pushing so the new page is not left behind the open
                // menu.
                Shell.Current.FlyoutIsPresented = false;
                await Shell.Current.Navigation.PushAsync(new LicensesPage());
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error in OpenLicensesPage: " + ex);
            }
        }

        [RelayCommand]
        async Task OpenPrivacyPolicyPage()
        {
            try
            {
                Shell.Current.FlyoutIsPresented = false;
                await Shell.Current.Navigation.PushAsync(new WebViewPage(AppResources.PrivacyPolicy, true, false, ""));
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error in OpenPrivacyPolicyPage: " + ex);
            }
        }

        [RelayCommand]
        async Task OpenFFAAgreementPage()
        {
            try
            {
                if (isNavigating) return;

                // When offline, a toast is shown and neither the spinner nor the guard is set.
                if (!App.IsConnected)
                {
                    await App.DisplayToastAsync(AppResources.OnlyAvailableOnline, ToastDuration.Short);
                    return;
                }

                IsBusy = true;
                isNavigating = true;
                // The answer comes back off the main thread, with or without an agreement: the spinner ends either way.
                BackGroundServicesCaller.ViewUserAgreement((response, Ex) => MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        IsBusy = false;
                        Shell.Current.FlyoutIsPresented = false;
                        // An empty or missing agreement pushes nothing, but the spinner is still
                        // turned off and the guard released.
                        if (!string.IsNullOrEmpty(response?.UserAgreement))
                        {
                            await Shell.Current.Navigation.PushAsync(new WebViewPage(AppResources.FormFillAssistant, false, true, response.UserAgreement));
                            // The guard stays set for half a second after the push, so a quick
                            // second tap cannot push a second copy of the page.
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Log(" -> SHELL: Error showing the agreement: " + ex);
                    }
                    finally
                    {
                        isNavigating = false;
                    }
                }));
            }
            catch (Exception ex)
            {
                // This catch only sees exceptions thrown while starting the request, not those
                // inside the callback.
                IsBusy = false;
                isNavigating = false;
                App.Log(" -> SHELL: Error in OpenFFAAgreementPage: " + ex);
            }
        }

        /// <summary>
        /// Starts from the stored type, or General when there is no user, then asks the background
        /// service for the current one. For example, if General is stored and Teacher comes back,
        /// the user is updated and saved, and the evaluations tab is shown. If no user exists, the
        /// stored type stays General even when the server differs.
        /// </summary>
        async Task GetUserTypeAndSetupTabs()
        {
            try
            {
                App.Log(" -> SHELL: GetUserTypeAndSetupTabs - Starting on Dashboard");
                UserDetail? user = App.UserManager.GetCurrentUser();
                currentUserType = user?.UserType ?? Constant.CommonClass.UserType.General;
                Constant.CommonClass.UserType newUserType = await BackGroundServicesCaller.GetUserType();

                if (currentUserType != newUserType && user != null)
                {
                    App.Log(" -> SHELL: GetUserTypeAndSetupTabs - User type changed from " + currentUserType.ToString() + " to " + newUserType.ToString() + " ***");
                    user.UserType = newUserType;
                    await App.UserManager.StoreCurrentUserChanges();
                    currentUserType = newUserType;
                }

                if (!tabsLoaded && MainViewModel != null)
                {
                    App.Log(" -> SHELL: GetUserTypeAndSetupTabs - Setting up tabs for user type " + currentUserType.ToString() + " ***");
                    // Only the Teacher type shows the evaluations tab; every other type hides it.
                    MainViewModel.ShowEvaluationsTab = currentUserType == Constant.CommonClass.UserType.Teacher;

                    if (DashboardTabViewModel != null)
                    {
                        await DashboardTabViewModel.UpdateDashboard(null, false);
                    }

                    if (ActivityTabViewModel != null)
                    {
                        await ActivityTabViewModel.ShowActivitySummariesAsync(false);
                    }

                    // The evaluation tab's data loads only when that tab is shown.
                    if (MainViewModel.ShowEvaluationsTab && EvaluationTabViewModel != null)
                    {
                        await EvaluationTabViewModel.ShowActivitySummariesAsync(false);
                    }
                    // An exception from any tab load skips this line, so the next call loads all
                    // tabs again.
                    tabsLoaded = true;
                }
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error in GetUserTypeAndSetupTabs: " + ex);
            }
        }

        [RelayCommand]
        async Task NextButton()
        {
            try
            {
                IsFirstTimeBusy = false;
                IsBusy = false;
                tabsLoaded = false;
                await GetUserTypeAndSetupTabs();
                BackGroundServicesCaller.FirstTimeDatabaseCreated = false;
                if (ActivityTabViewModel != null)
                {
                    // Both tabs are marked as syncing with their rotation started, since
                    // background sync continues after the modal closes.
                    ActivityTabViewModel.IsSyncProcessRunning = true;
                    ActivityTabViewModel.StartRotation();
                }
                if (EvaluationTabViewModel != null)
                {
                    EvaluationTabViewModel.IsSyncProcessRunning = true;
                    EvaluationTabViewModel.StartRotation();
                }
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error on first time start next button: " + ex);
            }
        }

        public async Task Reset()
        {
            try
            {
                UserDetail? currentUser = App.UserManager.GetCurrentUser();
                App.Log(" -> SHELL: Reset AppShellViewModel - New User Login with User Name " + currentUser?.UserName + " ***");
                // Only teachers keep the saved dashboard preference, which defaults to false; all
                // other users get false.
                if (currentUser?.UserType == Constant.CommonClass.UserType.Teacher)
                {
                    App.ShowEvaluationsOnDashboard = Preferences.Default.Get<bool>(Constant.Constants.ShowEvaluationsOnDashboardKey, false);
                }
                else
                {
                    App.ShowEvaluationsOnDashboard = false;
                }
                // Cleared so the LoadBackgroundProcess call below reloads the tabs for the newly
                // logged-in user.
                tabsLoaded = false;
                ResetUserName();
                UpdatePageTitles();
                await LoadBackgroundProcess();
            }
            catch (Exception ex)
            {
                App.Log(" -> SHELL: Error in App Reset: " + ex);
            }
        }

        private void UpdatePageTitles()
        {
            DashboardTabViewModel?.Reset();
            ActivityTabViewModel?.PageTitleRefresh();
            EvaluationTabViewModel?.PageTitleRefresh();
            SettingsTabViewModel?.PageTitleRefresh();
        }

        async Task LoadBackgroundProcess()
        {
            // The database is initialized before the user type is read and the tabs query it.
            await BackGroundServicesCaller.InitializeDatabaseAsync();
            await GetUserTypeAndSetupTabs();
            if (SettingsTabViewModel != null) SettingsTabViewModel.SpeechToTextPrompt = App.UserManager.GetCurrentUser()?.SpeechToTextPrompt ?? string.Empty;
            // Called without await, so device registration starts right away while loading
            // continues.
            BackGroundServicesCaller.LoadDataAsync();
            BackGroundServicesCaller.RegisterDevice(App.DeviceToken!, (obj, Ex) =>
            {
                // The result is logged even when an error was reported, so a failure produces two
                // log lines.
                if (Ex != null) App.Log(" -> SHELL: Register Device Token Error: " + Ex);
                App.Log(" -> SHELL: Register Device Token: " + obj?.ToString());
            });
        }

        async void BackGroundServices_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            App.Log(" -> SHELL: BackGroundServices_PropertyChanged: " + e.PropertyName);
            // A pending sync termination takes priority and only turns the spinner on; the
            // first-run state is left unchanged.
            if (BackGroundServicesCaller.SetTerminateBackgroundSync)
            {
                App.Log(" -> SHELL - SPINNER: Waiting for background sync to terminate");
                IsBusy = true;
            }
            else if (BackGroundServicesCaller.FirstTimeDatabaseCreated)
            {
                App.Log($" -> SHELL - SPINNER: First time sync state - IsFirstTimeBusy: {IsFirstTimeBusy} IsSyncFormsAndLists: {BackGroundServicesCaller.IsSyncFormsAndLists}, IsSyncActivitySummaries: {BackGroundServicesCaller.IsSyncActivitySummaries}, IsSyncActivityDetails: {BackGroundServicesCaller.IsSyncActivityDetails}");
                IsBusy = false;
                // Marks the call that opened the modal. On that call the completion branch is
                // skipped, so the modal is never opened and closed by the same event, even if
                // every sync flag is already false.
                bool once = false;
                if (!IsFirstTimeBusy)
                {
                    FirstTimeControlMessage = string.Empty;
                    IsFirstTimeBusy = true;
                    once = true;
                }
                FirstTimeControlTitle = AppResources.GettingStarted;
                FirstTimeControlImage = "\uE2C0";
                IsNextButtonVisible = false;
                // Once forms and lists are synced, an ongoing activity-details sync switches the
                // modal to its finished text and shows Next.
                if (!BackGroundServicesCaller.IsSyncFormsAndLists)
                {
                    if (BackGroundServicesCaller.IsSyncActivityDetails)
                    {
                        FirstTimeControlTitle = AppResources.AllSetup;
                        FirstTimeControlMessage = AppResources.ContinueActivities;
                        IsNextButtonVisible = true;
                        FirstTimeControlImage = "\uE2BF";
                    }
                    // When nothing is syncing any more and this is not the call that opened the
                    // modal, first-run mode ends, the tabs are reloaded and both the spinner and
                    // the modal close without the user tapping Next.
                    if (!once && !BackGroundServicesCaller.IsSyncActivitySummaries && !BackGroundServicesCaller.IsSyncActivityDetails)
                    {
                        BackGroundServicesCaller.FirstTimeDatabaseCreated = false;
                        App.Log(" -> SHELL: BackGroundServices_PropertyChanged - Finished loading tabs");
                        tabsLoaded = false;
                        await GetUserTypeAndSetupTabs();
                        IsBusy = false;
                        IsFirstTimeBusy = false;
                    }
                }
            }
        }
    }
}
