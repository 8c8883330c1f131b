/*
 * Shows a profile popup bound to its view model and sizes it to part of the device screen.
 */
namespace Selvaro.Controls.Popups;

using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Selvaro.ViewModel;

public partial class ProfilePopup : Popup
{
    public ProfilePopup(ProfilePopupViewModel vm)
	{
		InitializeComponent();
        // Setting the binding context runs OnBindingContextChanged, which sets the popup size.
        BindingContext = vm;
        vm.popup = this;
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Pixels divided by density give device-independent units; for example, 1080 px at density
        // 2.5 is 432, so the width is 388.8.
        Size = new Size(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density * 0.9,
                        DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density * 0.8);
    }
}
