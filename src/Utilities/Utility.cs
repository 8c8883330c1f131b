namespace Selvaro.Utilities;

public static class Utility
{
    /// <summary>
    /// An address that is not a web link is refused with an alert (false); otherwise the user is
    /// asked whether to open it in the browser (true either way).
    /// </summary>
    public static async Task<bool> CheckLinkAndOpenConfirm(string link)
    {
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            await Shell.Current.DisplayAlert(AppResources.Error, AppResources.InvalidLink, AppResources.Ok);
            return false;
        }
        if (await Shell.Current.DisplayAlert(AppResources.LinkOpen, uri.ToString(), AppResources.Yes, AppResources.No))
            await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        return true;
    }
}
