/*
 * Shows caller-supplied HTML in a popup sized to the whole screen, closing with true on accept and
 * false on decline.
 */
using CommunityToolkit.Maui.Views;

namespace Selvaro.Controls.Popups;

public partial class NLPUserAgreementPopup : Popup
{
    public NLPUserAgreementPopup(string html)
    {
        InitializeComponent();
        webview.Source = new HtmlWebViewSource() { Html = html };

        // Converts pixels to device-independent units, e.g. 1080 px at density 2.75 gives about
        // 393.
        Size = new(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density,
            DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density);
    }

    private async void Decline_Clicked(object sender, EventArgs e)
    {
        await CloseAsync(false);
    }
    private async void Accept_Clicked(object sender, EventArgs e)
    {
        await CloseAsync(true);
    }
}
