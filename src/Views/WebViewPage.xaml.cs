/*
 * Shows either a bundled privacy policy file or caller-supplied HTML in a web view, setting the
 * source through PageLoader each time the page appears. Taps on links leading away from that local
 * content are cancelled and sent to the phone dialer, an email composer or the external browser.
 */
using System.Diagnostics.CodeAnalysis;
using Selvaro.Utilities;

namespace Selvaro.Views;

public partial class WebViewPage : ContentPage
{
    /// <summary>
    /// If both flags are false, LoadSource sets no source.
    /// </summary>
    bool PrivacyPolicy, FFA;
    private string Html = "";
    public WebViewPage(string title, bool privacyPolicy = false, bool ffa = false, string html = "")
    {
        InitializeComponent();
        Title = title;
        PrivacyPolicy = privacyPolicy;
        FFA = ffa;
        Html = html;
    }
    protected async override void OnAppearing()
    {
        base.OnAppearing();
        await PageLoader.Load(LoadSource);
    }
    private void LoadSource()
    {
        if (PrivacyPolicy)
            webView.Source = "LatestPrivacyPolicy.html";
        else if (FFA)
        {
            webView.Source = new HtmlWebViewSource()
            {
                Html = Html,
            };
        }
    }
    private async void webView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        try
        {
            // Returning before Cancel lets local, blank and policy pages load inside the view.
            if (string.IsNullOrWhiteSpace(e.Url) ||
                e.Url.Contains("file:///") ||
                e.Url.Contains("about:blank") ||
                e.Url.Contains("LatestPrivacyPolicy.html"))
                return;
            e.Cancel = true;
            if (e.Url.Contains("tel:"))
                PhoneDialer.Open(e.Url.Substring(e.Url.IndexOf("tel:") + "tel:".Length));
            else if (e.Url.Contains("mailto:"))
            {
                var message = new EmailMessage
                {
                    To = new List<string> { e.Url.Substring(e.Url.IndexOf("mailto:") + "mailto:".Length).Split('?')[0] }
                };
                await Email.Default.ComposeAsync(message);
            }
            else
                await Browser.OpenAsync(new Uri(e.Url), BrowserLaunchMode.External);
        }
        catch (Exception ex)
        {
            // Errors from a malformed URI, dialer or email are logged, not thrown.
            App.Log("error at URL" + ex.ToString());
        }
    }
}
