using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvaro.Constant;
using Selvaro.Controls.Popups;

namespace Selvaro.ViewModel;

/// <summary>
/// The login page and its advanced popup: the user name and the server addresses to sign in with.
/// </summary>
public partial class LoginViewModel : BaseViewModel
{
    [ObservableProperty]
    private string discoveryUrl = App.Brand.DiscoveryURL;

    [ObservableProperty]
    private string serverUrl = App.Brand.ServerURL;

    [ObservableProperty]
    private string nlpUrl = App.Brand.NLPUrl;

    [ObservableProperty]
    private bool showAdvancedUrls;

    private LoginAdvancedPopup? advancedPopup;

    /// <summary>
    /// Signs in through the browser with the addresses of the fields. On success the new account
    /// becomes the current one and the login page goes; on failure the page stays as it is.
    /// </summary>
    [RelayCommand]
    public async Task Login()
    {
        if (IsBusy)
            return;

        try
        {
            IsBusy = true;
            // No trailing '/': the display name takes the discovery address's last segment.
            App.SetServerUrls(DiscoveryUrl.Trim().TrimEnd('/'), ServerUrl.Trim(), NlpUrl.Trim().TrimEnd('/'));

            if (!await CommonClass.Login(UserName.Trim(), App.UserManager.IdTokenToLogout))
                return;

            App.UserManager.IdTokenToLogout = null;
            if (Shell.Current.Navigation.ModalStack.LastOrDefault() is Views.LoginPage)
                await Shell.Current.Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            App.Log(" -> LOGIN: Error signing in: " + ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ForgotPassword()
    {
        // The web pages sit beside the web service: the server address without its service segment.
        string site = ServerUrl.Trim().TrimEnd('/');
        if (site.EndsWith(App.Brand.WebURLSuffix, StringComparison.OrdinalIgnoreCase))
            site = site[..^App.Brand.WebURLSuffix.Length];

        await Browser.Default.OpenAsync(string.Format(HostServices.ForgotPassword, site), BrowserLaunchMode.SystemPreferred);
    }

    [RelayCommand]
    private async Task Back()
    {
        // Leaving without signing in: the current user's addresses stay in force.
        var user = App.UserManager.GetCurrentUser();
        if (!string.IsNullOrEmpty(user?.DiscoveryURL))
            App.SetServerUrls(user.DiscoveryURL, user.ServerURL, user.NLPUrl);

        if (Shell.Current.Navigation.ModalStack.LastOrDefault() is Views.LoginPage)
            await Shell.Current.Navigation.PopModalAsync();
    }

    [RelayCommand]
    private async Task AdvancedPopup(View anchor)
    {
        advancedPopup = new LoginAdvancedPopup(this) { Anchor = anchor };
        await Shell.Current.ShowPopupAsync(advancedPopup);
        advancedPopup = null;
    }

    [RelayCommand]
    private async Task ResetURLs(Label icon)
    {
        DiscoveryUrl = App.Brand.DefaultDiscoveryURL;
        ServerUrl = App.Brand.DefaultServerURL;
        NlpUrl = App.Brand.DefaultNLPUrl;

        await icon.RotateTo(360, 400);
        icon.Rotation = 0;
    }

    /// <summary>
    /// The long press: the brand names no test servers, so the address fields are shown to be set
    /// to them by hand.
    /// </summary>
    [RelayCommand]
    private async Task SetURLsToTest()
    {
        ShowAdvancedUrls = true;
        if (advancedPopup != null)
            await advancedPopup.CloseAsync();
    }
}
