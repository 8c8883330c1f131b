/*
 * Backs the profile popup, which lists stored accounts and adds, switches or removes them through
 * App.UserManager. The user list is loaded off the UI thread in the constructor and assigned as a
 * new collection. Every command first closes the popup through Close, whose canClose flag lets the
 * close run once per view model.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using Selvaro.Constant;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Services;

namespace Selvaro.ViewModel;

public partial class ProfilePopupViewModel : BaseViewModel
{
    [ObservableProperty]
    ObservableCollection<UserDetail> userDetailsList = new();

    /// <summary>
    /// Static, so a switch in progress blocks SwitchAccount on every instance until the finally
    /// block resets it.
    /// </summary>
    public static bool isSwitching = false;
    /// <summary>
    /// Must be assigned before any command runs, because Close calls CloseAsync on it.
    /// </summary>
    public Controls.Popups.ProfilePopup popup;
    private bool canClose = true;

    public ProfilePopupViewModel(Interface.IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, Interface.IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
        _ = Task.Run(async () =>
        {
            var users = await App.UserManager.LoadAllUsers();
            UserDetailsList = new ObservableCollection<UserDetail>(users);
        });
    }

    [RelayCommand]
    private async Task AddAccount()
    {
        await Close();

        // Reaching the limit counts as well: with a limit of 3 and 3 users stored, the warning
        // shows and the event is sent with false instead of a login starting.
        if (App.UserManager.GetUserCount() >= Constants.Multiple_Account_Limit)
        {
            string warning = string.Format(AppResources.MultipleAccountWarning, Constants.Multiple_Account_Limit);

            Shell.Current.DisplayAlert(string.Empty, warning, AppResources.Ok);
            FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_ADDED, FirebaseAnalytics.GetFireBasePreData(false));
            return;
        }

        // Records the current user's IdToken, or null when no user is current, before the new
        // login begins.
        App.UserManager.IdTokenToLogout = App.UserManager.GetCurrentUser()?.IdToken;
        LoginViewModel loginViewModel = new LoginViewModel() { UserName = string.Empty };
        await loginViewModel.Login();

        FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_MOBILE_ACCOUNT_ADDED, FirebaseAnalytics.GetFireBasePreData(true));
    }

    [RelayCommand]
    private async Task AddAccountFromLoginPage()
    {
        await Close();

        LoginViewModel loginViewModel = new LoginViewModel() { UserName = string.Empty };
        await Shell.Current.Navigation.PushModalAsync(new Views.LoginPage(loginViewModel, _allowBackButton: true));
    }

    [RelayCommand]
    private async Task SwitchAccount(UserDetail userDetail)
    {
        if (isSwitching)
            return;

        try
        {
            isSwitching = true;
            await Close();

            if (Shell.Current is not AppShell appShell)
                return;

            appShell.FlyoutIsPresented = false;
            // Both tabs reset their search parameters before the switch, so neither keeps the
            // previous account's search settings.
            if (appShell.BindingContext is AppShellViewModel model)
            {
                model.ActivityTabViewModel?.ResetSearchParameters();
                model.EvaluationTabViewModel?.ResetSearchParameters();
            }

            await App.UserManager.SwitchAccount(userDetail, false);
            GC.Collect();
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
        finally
        {
            isSwitching = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAccount(UserDetail userDetail)
    {
        await Close();

        // Cancelling this first dialog ends the removal; the second dialog only decides whether
        // the account's data is deleted along with it.
        if (!await Shell.Current.DisplayAlert(AppResources.ConfirmLogout, string.Format(AppResources.ConfirmRemoveAccount, userDetail.UserName), AppResources.Logout, AppResources.Cancel))
            return;

        bool deleteData = await Shell.Current.DisplayAlert(string.Empty, string.Format(AppResources.ConfirmRemoveData, userDetail.UserName), AppResources.DeleteData, AppResources.KeepData);

        await App.UserManager.RemoveAccount(true, userDetail, deleteData);
    }

    [RelayCommand]
    private async Task Close()
    {
        if (!canClose)
            return;

        await popup.CloseAsync();

        canClose = false;
    }
}
