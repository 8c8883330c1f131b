using AndroidX.AppCompat.App;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Handlers;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.CloudMessaging.EventArgs;
using Plugin.Firebase.Crashlytics;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model;
using Selvaro.Model.API;
using Selvaro.Model.API.NLP;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro;

/// <summary>
/// Extends the MAUI maui lifecycle
/// Sets and gets API urls set in settings
/// Controlls theme styling
/// Checks and manages network connection
/// Sets progressbar visibility
/// Starts background process to sync forms/spreadshets with 3T API
/// </summary>

public partial class App : Application
{
    public const string CallbackUri = "com.example.selvaro2";
    public readonly static string CallbackScheme = CallbackUri + "://oauth2redirect";
    public readonly static string SignoutCallbackScheme = CallbackUri + ":/signout-callback-oidc";

    // Firebase Cloud messaging device token - needed for updating 3T API
    public static string DeviceToken = string.Empty;

    // Flag for when app is minimized
    //IsInForeground will be true when the app is opened or resumed
    //IsInForeground will be false when the app is closed or minimized
    public static bool IsInForeground { get; set; } = false;

    // Default font for the App - set in Settings
    // Values are hardcoded in Settings Picker
    // This can not be a SQL setting as it is always accessed from app resources
    // if os is IOS or OSX MAUI will insert a '.ttf' extention
    public static string DefaultFont { get; set; } = "Roboto";

    // Set/Unset progressbar visibility Settings
    //This can not be a SQL setting as it is always accessed from app resources
    public static bool ShowProgressBar { get; set; } = true;

    // Setting 'HighlightRequiredFields' for Settings and Form pages
    //This can not be a SQL setting as it is always accessed from app resources
    public static bool HighlightRequiredFields { get; set; } = false;

    // Setting 'Hide Optional Fields' for Settings and Form pages
    //This can not be a SQL setting as it is always accessed from app resources
    public static bool HideOptionalFields { get; set; } = false;

    // Setting 'High Contrast Section Titles' for Settings and Form pages
    //This can not be a SQL setting as it is always accessed from app resources
    public static bool HighContrastSectionTitles { get; set; } = true;

    // Setting 'ShowEvaluationsOnDashboard' for Settings and Dashboard pages
    //This can not be a SQL setting as it is always accessed from app resources
    public static bool ShowEvaluationsOnDashboard { get; set; } = false;

    // Setting 'IsFFADisabled'
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsFFADisabled { get; set; } = false;

    // Setting 'IsUsingMinimumNLPVersion'
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsUsingMinimumNLPVersion { get; set; } = true;

    // Setting for the displaying the dictation button
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsNLPServiceVisible { get; set; } = true;

    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsNLPServiceAvailable { get; set; } = true;

    // Setting for the displaying the dictation button
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsDictationVisible { get; set; } = true;

    // Setting for the displaying the image form filling button
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsImageFormFillingVisible { get; set; } = false;

    // Setting for the displaying the text form filling button
    // This can not be a SQL setting as it is always accessed from app resources
    public static bool IsTextFormFillingVisible { get; set; } = false;

    // Bus size this is used to send Audio files to 3T-API
    public static int MaxFileSize { get; set; } = Constants.MAX_FILE_SIZE;

    public static int MaxImageDimension { get; set; } = Constants.MAX_IMAGE_DIMENSION;

    public readonly BackGroundServices BackGroundServicesCaller;

    private readonly AppShellViewModel appShellVm;
    public static UserManager UserManager { get; private set; } = null;
    public static IAppBrand Brand { get; private set; } = null;
    public static ResourceDictionary Colours {
        get {
            return Current.Resources.MergedDictionaries.First();
        }
    }

    public static bool IsConnected
    {
        get
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }
    }

    public App(AppShellViewModel _appShellVm,
        UserManager userManager,
        BackGroundServices backgroundServicesCaller,
        IAppBrand appBrand,
        IFirebaseEventTracker firebaseEventTracker)
    {
        InitializeComponent();

        Brand = appBrand;
        UpdateBrandColours();

        UserManager = userManager;
        BackGroundServicesCaller = backgroundServicesCaller;
        appShellVm = _appShellVm;
        GetServerUrls();

        BackGroundServicesCaller.InternetAvailable = IsConnected;

        ReadSettings();
        IsNLPServiceVisible = !string.IsNullOrEmpty(Brand.NLPUrl);

        // Set application theme settings
        UpdateTheme(this, EventArgs.Empty);
        Current.RequestedThemeChanged += UpdateTheme;

        EditHandlers();

        // out of scope exceptions/errors passed to firebase
        AppDomain.CurrentDomain.UnhandledException += (s, e) => {
            if (e.ExceptionObject is Exception ex)
            {
                firebaseEventTracker.SendException(ex);
            }
        };

        // task exceptions/errors passed to firebase
        TaskScheduler.UnobservedTaskException += (s, e) => {
            e.Exception.Handle(ex => {
                firebaseEventTracker.SendException(ex);
                return true;
            });
        };

    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new AppShell(appShellVm));
    }

    private void UpdateTheme(object sender, EventArgs e)
    {
        AppTheme appTheme = AppInfo.RequestedTheme;

        //SET THE THEME OF THE SIDEMENU ITEMS
        AppCompatDelegate.DefaultNightMode = appTheme switch
        {
            AppTheme.Light => AppCompatDelegate.ModeNightNo,
            AppTheme.Dark => AppCompatDelegate.ModeNightYes,
            _ => AppCompatDelegate.ModeNightFollowSystem
        };

        if(appTheme == AppTheme.Light)
        {
            Current.UserAppTheme = AppTheme.Light;
            Log(" -> APP: UpdateTheme: Light");
        }
        else if (appTheme == AppTheme.Dark)
        {
            Current.UserAppTheme = AppTheme.Dark;
            Log(" -> APP: UpdateTheme: Dark");
        }
        else
        {
            Current.UserAppTheme = AppTheme.Unspecified;
            Log(" -> APP: UpdateTheme: Unspecified");
        }

        // Brand colours - treat theme as though it's always light
        UpdateBrandColours();
    }

    protected async override void OnStart()
    {
        try
        {
            IsInForeground = true;

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            CrossFirebaseCloudMessaging.Current.CheckIfValidAsync().Wait();
            CrossFirebaseCloudMessaging.Current.Error += (s, p) => {

                string log = "PushNotification.Error, Message = " + (p?.Message ?? "error");
                Log(log);
                CrossFirebaseCrashlytics.Current.Log(log);
            };
            var fbToken = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();

            if (!string.IsNullOrEmpty(fbToken))
            {
                Log(" -> APP: Device Token: " + fbToken);
                UpdateDeviceToken(fbToken);
            }
            CrossFirebaseCloudMessaging.Current.TokenChanged += (s, p) => {
                Log(" -> APP: Device Token Refreshed: " + p.Token);
                UpdateDeviceToken(p.Token);
            };

            CrossFirebaseCloudMessaging.Current.NotificationReceived += (s, p) => {
                Log(" -> APP: Notification Received");
            };

            CrossFirebaseCloudMessaging.Current.NotificationTapped += (s, p) => {
                Log(" -> APP: Notification Opened");
                BackGroundServicesCaller.GoToActivityFromNotification(p);
            };
        }

        catch (Exception ex)
        {
            Log(ex);
        }
    }

    private void UpdateDeviceToken(string token)
    {
        DeviceToken = token;
    }

    protected override void OnSleep()
    {
        Log(" -> APP: OnSleep");
        IsInForeground = false;
        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        UserManager.StoreUsers();
    }

    protected async override void OnResume()
    {
        Log(" -> APP: OnResume");
        IsInForeground = true;
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

        UpdateTheme(this, EventArgs.Empty);

        var currentUser = UserManager.GetCurrentUser();

        if (currentUser != null && IsConnected && !BackGroundServicesCaller.IsSyncFormsAndLists && Brand.DiscoveryURL == currentUser.DiscoveryURL)
        {
            await BackGroundServicesCaller.LoadFormsFromAPI(currentUser, false);
            BackGroundServicesCaller.ShowProgressBar(false);
        }
    }

    /// <summary>
    /// Reads the settings kept in Preferences (their defaults where none is kept) and applies them.
    /// </summary>
    public static void ReadSettings()
    {
        DefaultFont = Preferences.Default.Get<string>(Constants.DefaultFontKey, "Roboto");
        Current.Resources["DefaultFont"] = DefaultFont;

        ShowProgressBar = Preferences.Default.Get<bool>(Constants.ShowProgressBarKey, true);

        HighlightRequiredFields = Preferences.Default.Get<bool>(Constants.HighlightRequiredFieldsKey, false);
        HideOptionalFields = Preferences.Default.Get<bool>(Constants.HideOptionalFieldsKey, false);
        HighContrastSectionTitles = Preferences.Default.Get<bool>(Constants.HighContrastSectionTitlesKey, true);
        Current.Resources["SectionTitleBackground"] = HighContrastSectionTitles ? Colours["TitleHighlight"] : Colors.Transparent;

        ShowEvaluationsOnDashboard = Preferences.Default.Get<bool>(Constants.ShowEvaluationsOnDashboardKey, false);
        IsFFADisabled = Preferences.Default.Get<bool>(Constants.OptOutFFAKey, false);
    }

    /// <summary>
    /// Resets the app back to factory settings.
    /// </summary>
    /// <returns></returns>
    public async static Task ResetApp()
    {
        if (Current is App app)
        {
            await app.BackGroundServicesCaller.TerminateBackgroundSync();
        }
        SecureStorage.RemoveAll();
        Preferences.Default.Clear();
        await UserManager.RemoveAllAccountDatabases();
        Brand.DiscoveryURL = Brand.DefaultDiscoveryURL;
        Brand.ServerURL = Brand.DefaultServerURL;
        Brand.NLPUrl = Brand.DefaultNLPUrl;
        await ShowLoginPage();
    }

    /// <summary>
    /// Shows the login page as a modal.
    /// </summary>
    /// <returns></returns>
    public async static Task ShowLoginPage()
    {
        if(Current is App app)
        {
            await app.BackGroundServicesCaller.TerminateBackgroundSync();
        }
        await UserManager.SetNoCurrentUser();
        MainThread.BeginInvokeOnMainThread(async () => {
            await Shell.Current.Navigation.PushModalAsync(new LoginPage(new LoginViewModel(), false), false);
        });
    }

    public async static Task ResetToNewUser()
    {
        if (Current is App app)
        {
            await app.BackGroundServicesCaller.TerminateBackgroundSync();
        }
        await MainThread.InvokeOnMainThreadAsync(async () => {
            if (Shell.Current is AppShell shell)
            {
                shell.FlyoutIsPresented = false;
                // reset the shell will cause the app to show the login page.
                await shell.Reset();
            }
        });
    }

    /// <summary>
    /// Sets the server URLs to use for this user and pushes them to the settings
    /// </summary>
    /// <param name="discoveryUrl"></param>
    /// <param name="serverUrl"></param>
    public static void SetServerUrls(string discoveryUrl, string serverUrl, string nlpUrl)
    {
        Brand.DiscoveryURL = discoveryUrl;
        Brand.ServerURL = serverUrl;
        Brand.NLPUrl = nlpUrl;
        if (!string.IsNullOrEmpty(discoveryUrl))
        {
            Preferences.Default.Set(Constants.Discovery_Url, discoveryUrl);
        }
        if (!string.IsNullOrEmpty(serverUrl))
        {
            Preferences.Default.Set(Constants.Server_Url, serverUrl);
        }
        if (!string.IsNullOrEmpty(nlpUrl))
        {
            Preferences.Default.Set(Constants.Nlp_Url, nlpUrl);
        }
    }

    /// <summary>
    /// Gets the server URLs from the settings
    /// </summary>
    public static void GetServerUrls()
    {
        try
        {
            var tempDiscoveryUrl = Preferences.Default.Get(Constants.Discovery_Url, string.Empty);
            if (string.IsNullOrEmpty(tempDiscoveryUrl))
            {
                Brand.DiscoveryURL = Brand.DefaultDiscoveryURL;
            }
            else
            {
                Brand.DiscoveryURL = tempDiscoveryUrl;
            }
            var tempServerUrl = Preferences.Default.Get(Constants.Server_Url, string.Empty);
            if (string.IsNullOrEmpty(tempServerUrl))
            {
                Brand.ServerURL = Brand.DefaultServerURL;
            }
            else
            {
                Brand.ServerURL = tempServerUrl;
            }
            var tempNlpUrl = Preferences.Default.Get(Constants.Nlp_Url, string.Empty);
            if (string.IsNullOrEmpty(tempNlpUrl))
            {
                Brand.NLPUrl = Brand.DefaultNLPUrl;
            }
            else
            {
                Brand.NLPUrl = tempNlpUrl;
            }
        }
        catch (Exception ex) {
            Log(" -> APP: Error getting server urls: " + ex);
        }
    }

    /// <summary>
    /// Callback to alert when connectivity change occurs
    /// triggers processing background events that were added to queue while offline
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        Log(" -> APP: Connectivity_ConnectivityChanged: " + IsConnected.ToString());
        NetworkConnectionChanged(e.NetworkAccess == NetworkAccess.Internet);
    }

    /// <summary>
    /// Continue processing background events that were added to queue while offline
    /// or suspend the background process
    /// </summary>
    /// <param name="isInternetAvailable"></param>
    private void NetworkConnectionChanged(bool isInternetAvailable)
    {
        //already know that it was online - so don't process
        if (BackGroundServicesCaller.InternetAvailable && isInternetAvailable)
        {
            return;
        }

        BackGroundServicesCaller.InternetAvailable = isInternetAvailable;
        Log(" -> APP: NetworkConnectionChanged: " + IsConnected.ToString());

        // No Internet so Suspend process
        if (!IsConnected)
        {
            BackGroundServicesCaller.IsSyncActivityDetails = false;
            BackGroundServicesCaller.TerminateBackgroundSync();
        }
        else // Do a background sync
        {
            var currentUser = UserManager.GetCurrentUser();

            if (currentUser != null && !string.IsNullOrWhiteSpace(currentUser.AccessToken))
            {
                Log(" -> APP: Returning online - start sync process");
                BackGroundServicesCaller.AuthenticateWithNLPServer(currentUser);
                if (!BackGroundServicesCaller.IsSync)
                {
                    // Send all queued offline form data to 3T API
                    BackGroundServicesCaller.LoadActivitySummariesFromAPI(currentUser);
                }
            }
        }
    }

    /// <summary>
    /// Stores the NLP metadata for the current user
    /// </summary>
    /// <param name="flag"></param>
    /// <param name="languageModelMetadata"></param>
    public static async Task ToggleNLPService(bool flag, LanguageModelMetadata languageModelMetadata=null)
    {
        var currentUser = UserManager.GetCurrentUser();
        if (currentUser == null)
        {
            return;
        }
        currentUser.NLPMetaData = languageModelMetadata;
        await UserManager.StoreCurrentUserChanges();
        Log(" -> APP: NLP service status: " + flag);
    }

    public static async Task DisplayToastAsync(string message, ToastDuration duration = ToastDuration.Short)
    {
        await Toast.Make(message, duration, 16).Show();
    }

    /// <summary>
    /// Refreshes the dashboard and the activity/evaluation summary lists
    /// </summary>
    /// <param name="activityWrapper"></param>
    /// <param name="deleteActivity"></param>
    public static async Task RefreshDashboardAndSummaries(ActivityWrapperSqlModel? activityWrapper = null, bool deleteActivity = false)
    {
        if (Shell.Current?.BindingContext is not AppShellViewModel shellViewModel)
        {
            return;
        }

        if (shellViewModel.DashboardTabViewModel != null)
        {
            await shellViewModel.DashboardTabViewModel.UpdateDashboard(activityWrapper, deleteActivity);
        }

        if (activityWrapper != null)
        {
            if (shellViewModel.ActivityTabViewModel != null) {
                if (activityWrapper.EvalRole != formEvalRole.evaluation.ToString())
                {
                    shellViewModel.ActivityTabViewModel.IsSyncProcessRunning = false;
                    await shellViewModel.ActivityTabViewModel.RefreshSummaryList(activityWrapper, deleteActivity);
                }
            }
            if(shellViewModel.EvaluationTabViewModel != null) {
                if (activityWrapper.EvalRole == formEvalRole.evaluation.ToString())
                {
                    shellViewModel.EvaluationTabViewModel.IsSyncProcessRunning = false;
                    await shellViewModel.EvaluationTabViewModel.RefreshSummaryList(activityWrapper, deleteActivity);
                }
            }
        }
        else
        {
            if (shellViewModel.ActivityTabViewModel != null) {
                shellViewModel.ActivityTabViewModel.IsSyncProcessRunning = false;
                await shellViewModel.ActivityTabViewModel.RefreshSummaryList();
            }
            if (shellViewModel.EvaluationTabViewModel != null) {
                shellViewModel.EvaluationTabViewModel.IsSyncProcessRunning = false;
                await shellViewModel.EvaluationTabViewModel.RefreshSummaryList();
            }
        }
    }

    private static void UpdateBrandColours()
    {
        Colours["SelvaroLogoBackgroundColor"] = Brand.LogoBackgroundColor;
    }

    public static async Task<string?> DisplayActionSheet(string title, string? cancel, string? destruction, params string[] buttons)
    {
        return await Shell.Current.DisplayActionSheet(title, cancel, destruction, buttons);
    }

    public static bool IsNLPVersionUpToDate()
    {
        if (IsUsingMinimumNLPVersion) {
            return true;
        }

        Shell.Current.DisplayAlert(string.Empty, AppResources.UpdateAppError, AppResources.Ok);
        return false;
    }

    public static void Log(object value) {
#if DEBUG
        Console.WriteLine(value);
#endif
    }
    public static void Log(string message) {
#if DEBUG
        Console.WriteLine(message);
#endif
    }
    public static void Log(string format, object arg0) {
#if DEBUG
        Console.WriteLine(format, arg0);
#endif
    }
    private void EditHandlers() {
        DatePickerHandler.Mapper.AppendToMapping("Borderless", (handler, view) => {
#if ANDROID
            handler.PlatformView.Background = null;
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
#endif
        });
        TimePickerHandler.Mapper.AppendToMapping("Borderless", (handler, view) => {
#if ANDROID
            handler.PlatformView.Background = null;
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
#endif
        });
    }
}
