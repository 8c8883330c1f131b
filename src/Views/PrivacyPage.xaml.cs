namespace Selvaro.Views;

public partial class PrivacyPage : ContentPage
{
    public PrivacyPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Back button do not do anything
    /// </summary>
    /// <remarks>
    /// Back hardware button or gesture will logout the user, so we need to block it
    /// </remarks>
	protected override bool OnBackButtonPressed()
	{
		return true;
	}

    private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        // The handler is async void, so an exception escaping it would be rethrown on the UI
        // thread; everything is caught and logged here instead.
        try
        {
            // check if the application navigate for the first time 
            if (string.IsNullOrWhiteSpace(e.Url) || e.Url.Contains("LatestPrivacyPolicy.html")) return;

            // Cancel must be set before the first await, because the WebView reads it as soon as
            // the handler returns at that await. Setting it later would not stop the navigation.
            e.Cancel = true;
            // check if the user clicked on a phone number, and then open a dialog, so the user can call the number manually
            if (e.Url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                PhoneDialer.Open(e.Url.Substring("tel:".Length));
                return;
            }
            // check if the user clicked on a email, and then open a dialog, so the user can email the email address manually
            else if (e.Url.Contains("mailto:"))
            {
                await Email.ComposeAsync(new EmailMessage
                {
                    To = new List<string> { e.Url.Substring(e.Url.IndexOf("mailto:") + "mailto:".Length).Split('?')[0] }
                });
                return;
            }

            // If it is another page navigation, open the page on the browser
            await Browser.OpenAsync(new Uri(e.Url), BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception exception)
        {
            App.Log("error at URL" + exception.ToString());
        }

    }
}
