/*
 * Gates app startup: ExecuteChecks does a root or jailbreak check on the main thread, and a
 * failing device is left on a blank page with an error alert. A passing device goes to
 * PrivacyPolicyCheck, which first runs one-time migrations of legacy properties and secure
 * storage. It then either shows the privacy page modally, bound to this view model, or starts the
 * app. Accept on that page stores the acceptance literal, starts the app and pops the modal.
 */
using banditoth.MAUI.JailbreakDetector.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using MigrationHelpers;
using System.Collections.Generic;
using Selvaro.Interface;
using static Selvaro.Constant.FirebaseAnalytics;
using Preferences = Microsoft.Maui.Storage.Preferences;
using SecureStorage = Microsoft.Maui.Storage.SecureStorage;

namespace Selvaro.ViewModel;

public partial class MainViewModel : BaseViewModel
{
    private readonly IJailbreakDetector JailbreakDetector;

    [ObservableProperty]
    bool showEvaluationsTab = false;

    public MainViewModel(IServiceCaller serviceCaller, Services.BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller, IJailbreakDetector jailbreakDetector)
        : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
        JailbreakDetector = jailbreakDetector;
    }

    [RelayCommand]
    async Task Accept()
    {
        try
        {
            // PrivacyPolicyCheck compares against this same literal, so changing it here alone
            // would show the privacy page on every launch.
            await SecureStorage.SetAsync("PrivacyPolicyCheck", "b2e308be-17fd-4be9-aeef-9057644ddd16");

            await StartMainApp();

            if (Shell.Current.Navigation.ModalStack.Count == 1 && Shell.Current.Navigation.ModalStack[^1] is Views.PrivacyPage)
                await Shell.Current.Navigation.PopModalAsync(false);
        }
        catch (Exception ex)
        {
            App.Log(ex?.Message);
        }
    }

    private async Task StartMainApp()
    {
        try
        {
            // Each load awaits the previous one, so SwitchAccount runs with a null user only after
            // the user list and current user are in memory.
            await App.UserManager.LoadAllUsers();
            await App.UserManager.LoadCurrentUser();
            await App.UserManager.InitializeDisplayName();
            await App.UserManager.SwitchAccount(null, false);

            // The alert appears only when the app has run before and this version is new, so a
            // fresh install gets no alert.
            if (!VersionTracking.IsFirstLaunchEver && VersionTracking.IsFirstLaunchForCurrentVersion)
                Application.Current?.Windows[0].Page?.DisplayAlert(Resx.AppResources.NewUpdate, Resx.AppResources.NewUpdateMessage, Resx.AppResources.Ok);
        }
        catch (Exception ex)
        {
            App.Log("Error in StartMainApp" + ex?.ToString());
        }
    }

    async Task PrivacyPolicyCheck()
    {
        try
        {
            // The migrations run before the secure-storage read, so an acceptance value held in
            // legacy secure storage is moved over first and the user is not asked again.
            TryToMigrateProperties();
            await TryToMigrateSecureStorage();

            string value = await SecureStorage.GetAsync("PrivacyPolicyCheck");

            if (string.IsNullOrEmpty(value) || value != "b2e308be-17fd-4be9-aeef-9057644ddd16")
                await Shell.Current.Navigation.PushModalAsync(new Views.PrivacyPage { BindingContext = this }, animated: false);
            else
                await StartMainApp();
        }
        catch (Exception ex)
        {
            App.Log(" ex " + ex?.ToString());
        }
    }

    public async Task ExecuteChecks()
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Starts as true so that a check that throws leaves the device treated as failing.
            bool isRooted = true;

            try
            {
                // When the detector is unsupported, only a physical device passes, and emulators
                // and other device types count as failed.
                if (JailbreakDetector.IsSupported())
                    isRooted = await JailbreakDetector.IsRootedOrJailbrokenAsync();
                else
                    isRooted = DeviceInfo.DeviceType != DeviceType.Physical;
            }
            catch (Exception ex)
            {
                App.Log(ex?.Message);
                FirebaseEventTrackerCaller.SendEvent(EVENT_ROOT_CHECK_FAILED, GetFireBasePreData(false, ex), ex);
            }

            if (!isRooted)
            {
                await PrivacyPolicyCheck();
            }
            else
            {
                var ex = new Exception("Device failed the root check");
                FirebaseEventTrackerCaller.SendEvent(EVENT_ROOT_CHECK_FAILED, GetFireBasePreData(false, ex), ex);
                Application.Current.MainPage = new ContentPage();
                Application.Current.MainPage.DisplayAlert(Resx.AppResources.Error, Resx.AppResources.RootedMessage, Resx.AppResources.Ok);
            }
        });
    }

    void TryToMigrateProperties()
    {
        try
        {
            // The stored success flag makes the copy run only once; on failure the flag is not
            // set, so the copy is tried again on the next launch.
            if (Preferences.Default.Get(Constant.Constants.PropertiesMigrationSuccessful, false))
            {
                return;
            }

            foreach (var property in LegacyApplication.Current.Properties)
            {
                if (LegacyApplication.Current.Properties.TryGetValue(property.Key, out object? value))
                {
                    // Every legacy value is stored as its string form, and a null value becomes an
                    // empty string.
                    string strValue = value?.ToString() ?? string.Empty;
                    Preferences.Default.Set(property.Key, strValue);
                }
            }
            App.GetServerUrls();
            Preferences.Default.Set(Constant.Constants.PropertiesMigrationSuccessful, true);
        }
        catch (Exception ex)
        {
            // Server URLs are loaded on both paths, so they are set up even when the copy throws.
            App.GetServerUrls();
            App.Log(ex);
            FirebaseEventTrackerCaller.SendException(ex);
        }
    }

    async Task TryToMigrateSecureStorage()
    {
        try
        {
            if (Preferences.Default.Get(Constant.Constants.SecureStorageMigrationSuccessful, false))
            {
                return;
            }

            // Keys in the first list are only dropped from legacy storage, while keys in the
            // second are copied into current SecureStorage before removal; empty or missing values
            // are skipped in both.
            string[] keysToRemove = { "DISCOVERYURL", "SERVERURL", "NLPURL", "CanUserNLPService" };
            string[] keysToReplace = { "PrivacyPolicyCheck", "CurrentUser", "UserList" };

            foreach (var key in keysToRemove)
            {
                var value = await LegacySecureStorage.GetAsync(key);
                if (!string.IsNullOrEmpty(value))
                {
                    LegacySecureStorage.Remove(key);
                }
            }

            foreach (var key in keysToReplace)
            {
                var value = await LegacySecureStorage.GetAsync(key);
                if (!string.IsNullOrEmpty(value))
                {
                    await SecureStorage.SetAsync(key, value);
                    LegacySecureStorage.Remove(key);
                }
            }

            Preferences.Default.Set(Constant.Constants.SecureStorageMigrationSuccessful, true);
        }
        catch (Exception ex)
        {
            App.Log(ex);
            FirebaseEventTrackerCaller.SendException(ex);
        }
    }
}
