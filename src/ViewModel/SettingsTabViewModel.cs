/*
 * Backs the Settings tab. UpdateSettings copies the settings in force into observable properties.
 * Each toggle compares its property with App's static copy and, when they differ, writes App,
 * Preferences and, for some settings, application resources, the dashboard or the NLP visibility
 * message. The class also switches culture and broadcasts ChangeLanguageMessage, resets all app
 * data, sends NLP opt-out and training requests through BackGroundServicesCaller, and reaches
 * support by browser, phone or email with a typed or dictated body.
 */
using System.Globalization;
using CommunityToolkit.Maui.Views;
using Selvaro.Constant;
using Selvaro.Controls;

namespace Selvaro.ViewModel;

/// <summary>
/// The Settings tab. Each setting is kept in Preferences under the key App reads at start and applied at once.
/// A checkbox or picker may run its command before or after its two-way binding has written the property, so
/// both the command and the property's change apply the setting, and applying the value already in force does nothing.
/// </summary>
public partial class SettingsTabViewModel : BaseViewModel
{
    /// <summary>The cultures whose AppResources ship with the app (code, name shown).</summary>
    public static readonly (string Code, string Name)[] Languages = [("en", "English"), ("fr", "Français")];

    /// <summary>
    /// Whether the support panel is open. It decides whether the button reads Close or the contact
    /// text.
    /// </summary>
    private bool supportOpen;
    /// <summary>
    /// True while an opt-out request is pending. OptOutFFA ignores every change to the box until
    /// the callback clears this flag, so only one request is in flight at a time.
    /// </summary>
    private bool optingOut;

    [ObservableProperty] private string contactSupport = string.Empty;
    /// <summary>
    /// Starts equal to App.DefaultFont, so ChangeDefaultFont has nothing to apply until a different
    /// font is picked.
    /// </summary>
    [ObservableProperty] private string defaultFont = App.DefaultFont;
    [ObservableProperty] private double titleFontSize;
    [ObservableProperty] private bool showProgressBar;
    [ObservableProperty] private bool highlightRequiredFields;
    [ObservableProperty] private bool hideOptionalFields;
    [ObservableProperty] private bool highContrastSectionTitles;
    [ObservableProperty] private bool showEvaluationsOnDashboard;
    [ObservableProperty] private bool isShowEvaluationsOnDashboardVisible;
    [ObservableProperty] private bool isFFADisabled;
    [ObservableProperty] private bool isNLPServiceVisible;
    [ObservableProperty] private string speechToTextPrompt = string.Empty;
    [ObservableProperty] private string emailBody = string.Empty;

    /// <summary>
    /// Computed from AppResources, so its change is raised by hand in PageTitleRefresh after a
    /// language change.
    /// </summary>
    public string ContactSupportText => AppResources.ContactSupport;

    public string Version => $"{App.Brand.BrandName} {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

    public SettingsTabViewModel(IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller)
        : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
        // The assignments fire the OnXChanged handlers, but each one finds its value equal to
        // App's and returns, so building the tab writes nothing.
        UpdateSettings();
        PageTitleRefresh();
        // The messenger holds this recipient weakly, and every language change re-reads the title
        // and button text in the new culture.
        WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(this, (_, _) => PageTitleRefresh());
    }

    public override void PageTitleRefresh()
    {
        PageTitle = AppResources.Settings;
        // An open panel keeps its Close label across a language change.
        ContactSupport = supportOpen ? AppResources.Close : ContactSupportText;
        OnPropertyChanged(nameof(ContactSupportText));
    }

    /// <summary>Reads the settings in force (App, the current user, the brand) into the page.</summary>
    public void UpdateSettings()
    {
        // A null user manager or no signed-in user leaves the user-dependent options hidden and
        // the prompt empty.
        var user = App.UserManager?.GetCurrentUser();
        DefaultFont = App.DefaultFont;
        // Falls back to 14 when the resource is missing or is not a double.
        TitleFontSize = Application.Current?.Resources.TryGetValue(Constants.TitleFontSizeKey, out var size) == true && size is double d ? d : 14;
        ShowProgressBar = App.ShowProgressBar;
        HighlightRequiredFields = App.HighlightRequiredFields;
        HideOptionalFields = App.HideOptionalFields;
        HighContrastSectionTitles = App.HighContrastSectionTitles;
        ShowEvaluationsOnDashboard = App.ShowEvaluationsOnDashboard;
        // Only teachers see the dashboard evaluations option.
        IsShowEvaluationsOnDashboardVisible = user?.UserType == CommonClass.UserType.Teacher;
        IsFFADisabled = App.IsFFADisabled;
        // All four must hold: App's flag, no opt-out, an NLP address in the brand, and a user
        // allowed to use the service.
        IsNLPServiceVisible = App.IsNLPServiceVisible && !App.IsFFADisabled && !string.IsNullOrEmpty(App.Brand.NLPUrl)
            && (user?.NLPMetaData?.CanUseNLPService ?? false);
        SpeechToTextPrompt = user?.SpeechToTextPrompt ?? string.Empty;
    }

    partial void OnDefaultFontChanged(string value) => ChangeDefaultFont(null);
    partial void OnShowProgressBarChanged(bool value) => ToggleProgressBarVisibility();
    partial void OnHighlightRequiredFieldsChanged(bool value) => ToggleHighlightRequiredFields();
    partial void OnHideOptionalFieldsChanged(bool value) => ToggleHideOptionalFields();
    partial void OnHighContrastSectionTitlesChanged(bool value) => ToggleHighContrastSectionTitles();
    partial void OnShowEvaluationsOnDashboardChanged(bool value) => _ = ToggleShowEvaluationsOnDashboard();
    partial void OnIsFFADisabledChanged(bool value) => OptOutFFA();

    [RelayCommand]
    void ChangeDefaultFont(object? selected)
    {
        // A picker passes the chosen font. Assigning it re-enters this method with null through
        // the property change, and that second call does the applying, so returning here avoids
        // applying the font twice.
        if (selected is string font && font != DefaultFont)
        {
            DefaultFont = font; // applies through OnDefaultFontChanged
            return;
        }
        // An empty font, or the font already in force, is never applied.
        if (string.IsNullOrEmpty(DefaultFont) || DefaultFont == App.DefaultFont) return;
        App.DefaultFont = DefaultFont;
        // The application resource is replaced so the font changes at once, and Preferences keeps
        // it for the next start.
        Application.Current!.Resources[Constants.DefaultFontKey] = DefaultFont;
        Preferences.Default.Set(Constants.DefaultFontKey, DefaultFont);
    }

    [RelayCommand]
    void ToggleProgressBarVisibility()
    {
        if (ShowProgressBar == App.ShowProgressBar) return;
        App.ShowProgressBar = ShowProgressBar;
        Preferences.Default.Set(Constants.ShowProgressBarKey, ShowProgressBar);
        // Re-evaluates the progress bar with the current sync state, so the new setting shows
        // during a sync already running.
        BackGroundServicesCaller.ShowProgressBar(BackGroundServicesCaller.IsSync);
    }

    [RelayCommand]
    void ToggleHighlightRequiredFields()
    {
        if (HighlightRequiredFields == App.HighlightRequiredFields) return;
        App.HighlightRequiredFields = HighlightRequiredFields;
        Preferences.Default.Set(Constants.HighlightRequiredFieldsKey, HighlightRequiredFields);
    }

    [RelayCommand]
    void ToggleHideOptionalFields()
    {
        if (HideOptionalFields == App.HideOptionalFields) return;
        App.HideOptionalFields = HideOptionalFields;
        Preferences.Default.Set(Constants.HideOptionalFieldsKey, HideOptionalFields);
    }

    [RelayCommand]
    void ToggleHighContrastSectionTitles()
    {
        if (HighContrastSectionTitles == App.HighContrastSectionTitles) return;
        App.HighContrastSectionTitles = HighContrastSectionTitles;
        Preferences.Default.Set(Constants.HighContrastSectionTitlesKey, HighContrastSectionTitles);
        // Checked uses App's TitleHighlight colour as the section title background; unchecked
        // makes it transparent.
        Application.Current!.Resources["SectionTitleBackground"] = HighContrastSectionTitles ? App.Colours["TitleHighlight"] : Colors.Transparent;
    }

    [RelayCommand]
    async Task ToggleShowEvaluationsOnDashboard()
    {
        if (ShowEvaluationsOnDashboard == App.ShowEvaluationsOnDashboard) return;
        App.ShowEvaluationsOnDashboard = ShowEvaluationsOnDashboard;
        Preferences.Default.Set(Constants.ShowEvaluationsOnDashboardKey, ShowEvaluationsOnDashboard);
        // Only when the shell's context is an AppShellViewModel with a dashboard does the
        // dashboard refresh at once; otherwise the setting is only stored.
        if (Shell.Current?.BindingContext is AppShellViewModel { DashboardTabViewModel: { } dashboard })
        {
            dashboard.PageTitleRefresh();
            await dashboard.UpdateDashboard();
        }
    }

    /// <summary>Checked: asks the NLP server to opt the user out (online only); unchecked: the assistant shows again.</summary>
    [RelayCommand]
    void OptOutFFA()
    {
        // Also stops the re-entry caused when this method resets IsFFADisabled itself, since the
        // box then matches App again.
        if (optingOut || IsFFADisabled == App.IsFFADisabled) return;
        // Unchecking turns the assistant back on locally, with no server call.
        if (!IsFFADisabled)
        {
            SetFFADisabled(false);
            return;
        }
        // Offline, the box is unchecked again. That re-enters here and returns at once, because it
        // now matches App.
        if (!App.IsConnected)
        {
            _ = App.DisplayToastAsync(AppResources.OnlyAvailableOnline);
            IsFFADisabled = false;
            return;
        }
        optingOut = true;
        // The callback is moved to the UI thread before it touches the bound property.
        BackGroundServicesCaller.OptOutFFA((response, ex) => MainThread.BeginInvokeOnMainThread(() =>
        {
            optingOut = false;
            // A null or unsuccessful response, or an error, unchecks the box; only success stores
            // the opt-out.
            if (response?.Success == true) SetFFADisabled(true);
            else IsFFADisabled = false;
        }));
    }

    private void SetFFADisabled(bool disabled)
    {
        App.IsFFADisabled = disabled;
        Preferences.Default.Set(Constants.OptOutFFAKey, disabled);
        // The message asks for NLP controls only when the assistant is on and dictation is
        // visible.
        WeakReferenceMessenger.Default.Send(new UpdateNLPVisibilityMessage(!disabled && App.IsDictationVisible));
        // Refreshes IsNLPServiceVisible and the other page values from the new state.
        UpdateSettings();
    }

    [RelayCommand]
    async Task ResetTrainingDataInfo() =>
        await Shell.Current.DisplayAlert(AppResources.Information, AppResources.ResetTrainingDataInfo, AppResources.Ok);

    [RelayCommand]
    async Task ResetTrainingData()
    {
        if (!App.IsConnected)
        {
            await App.DisplayToastAsync(AppResources.OnlyAvailableOnline);
            return;
        }
        // The request is started without awaiting it here.
        BackGroundServicesCaller.ResetTrainingData();
    }

    [RelayCommand]
    async Task UpdateSpeechToTextPrompt()
    {
        if (!App.IsConnected)
        {
            await App.DisplayToastAsync(AppResources.OnlyAvailableOnline);
            return;
        }
        // The prompt is sent trimmed, and a null prompt is sent as an empty string.
        BackGroundServicesCaller.UpdateSpeechToTextPrompt(SpeechToTextPrompt?.Trim() ?? string.Empty);
    }

    /// <summary>Offers the cultures that ship; the choice is kept on the user and applied to every translated text.</summary>
    [RelayCommand]
    async Task ChangeLanguage()
    {
        // The sheet lists the display names; cancelling returns a value that matches none of them.
        string? choice = await App.DisplayActionSheet(AppResources.ChangeLanguage, AppResources.Cancel, null, Languages.Select(l => l.Name).ToArray());
        // With no matching name, FirstOrDefault yields the default tuple, whose Code is null.
        string? code = Languages.FirstOrDefault(l => l.Name == choice).Code;
        if (code == null) return;
        var user = App.UserManager.GetCurrentUser();
        if (user != null)
        {
            user.Language = code;
            // The choice is stored on the user before the culture switches, so it is kept for that
            // account.
            await App.UserManager.StoreCurrentUserChanges();
        }
        SetCulture(code);
    }

    private static void SetCulture(string code)
    {
        var culture = new CultureInfo(code);
        // The two defaults cover threads started later; the two current values cover this thread.
        // The resource manager and the message then refresh the texts already shown.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        LocalizationResourceManager.Instance.SetCulture(culture);
        WeakReferenceMessenger.Default.Send(new ChangeLanguageMessage(true));
    }

    /// <summary>Clears everything (accounts, data, preferences) after confirmation and puts the settings back to their defaults.</summary>
    [RelayCommand]
    async Task ResetApp()
    {
        // Declining leaves everything as it is.
        if (!await Shell.Current.DisplayAlert(AppResources.ResetAppData, AppResources.ResetAppConfirm, AppResources.Yes, AppResources.No)) return;
        try
        {
            await App.ResetApp();
            // Preferences are now empty: the settings go back to their defaults.
            App.ReadSettings();
            // The body is not a preference, so it is cleared by hand.
            EmailBody = string.Empty;
            // Resets the culture to English, the first of the shipped cultures.
            SetCulture("en");
            // Properties now take the default values, and each toggle finds them equal to App's
            // and writes nothing.
            UpdateSettings();
        }
        catch (Exception ex)
        {
            // A failure part way leaves whatever was already cleared; the error is only logged.
            App.Log(" -> SETTINGS: Error resetting the app: " + ex);
        }
    }

    [RelayCommand]
    async Task OpenRoadmap() => await OpenBrowser(App.Brand.RoadmapURL);

    [RelayCommand]
    async Task OpenHelpPage() => await OpenBrowser(App.Brand.HelpURL);

    [RelayCommand]
    async Task OpenFacebook() => await OpenBrowser($"https://www.facebook.com/{App.Brand.FacebookID}");

    private static async Task OpenBrowser(string url)
    {
        try
        {
            // An empty address opens nothing. A malformed one makes the Uri constructor throw, and
            // that is logged.
            if (!string.IsNullOrEmpty(url)) await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.External);
        }
        catch (Exception ex)
        {
            App.Log(" -> SETTINGS: Error opening " + url + ": " + ex);
        }
    }

    /// <summary>Opens or closes the support panel (the expander the button passes).</summary>
    [RelayCommand]
    void OpenSupportPage(Expander? expander)
    {
        // With an expander, its IsExpanded flips and the new state becomes supportOpen; without
        // one, only the flag flips.
        supportOpen = expander != null ? (expander.IsExpanded = !expander.IsExpanded) : !supportOpen;
        ContactSupport = supportOpen ? AppResources.Close : ContactSupportText;
    }

    [RelayCommand]
    void DialPhoneNumber()
    {
        try
        {
            // A device that cannot dial throws here, and the error is only logged.
            PhoneDialer.Default.Open(App.Brand.SupportPhoneNumber);
        }
        catch (Exception ex)
        {
            App.Log(" -> SETTINGS: Error dialing support: " + ex);
        }
    }

    /// <summary>The feedback email to support: the brand's subject line and the typed or dictated body.</summary>
    [RelayCommand]
    async Task SendEmail()
    {
        try
        {
            // The subject is the brand's support line followed by the version and build numbers.
            await Email.Default.ComposeAsync(new EmailMessage
            {
                Subject = $"{App.Brand.SupportSubjectLine} {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})",
                Body = EmailBody,
                To = [App.Brand.SupportEmail]
            });
        }
        catch (Exception ex)
        {
            App.Log(" -> SETTINGS: Error composing the email: " + ex);
        }
    }

    [RelayCommand]
    void Record(LoadingMicButton loadingMicButton)
    {
        // Recording starts from the current body. A non-empty result replaces EmailBody on the UI
        // thread; an empty one keeps the old text.
        _ = loadingMicButton.Record(EmailBody).ContinueWith(x =>
        {
            if (!string.IsNullOrEmpty(x.Result)) MainThread.BeginInvokeOnMainThread(() => EmailBody = x.Result);
        });
    }

    [RelayCommand]
    void ClearEmailBody() => EmailBody = string.Empty;
}
