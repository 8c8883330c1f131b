/*
 * Hides the activity button grid on non-tablet devices in landscape and shows it otherwise,
 * re-evaluating whenever the main display info changes.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace Selvaro.Views;

public partial class DashboardTabView : ContentView
{
	public DashboardTabView()
	{
		InitializeComponent();
		// Sets the initial visibility here, because the handler below runs only when the display
		// info later changes.
		OnOrientationChanged();
		DeviceDisplay.MainDisplayInfoChanged += (sender, e) => OnOrientationChanged();
	}

	private void OnOrientationChanged()
	{
		if (DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape
			&& DeviceInfo.Idiom != DeviceIdiom.Tablet)
			grdActivityButtons.IsVisible = false;
		else
			grdActivityButtons.IsVisible = true;
	}
}
