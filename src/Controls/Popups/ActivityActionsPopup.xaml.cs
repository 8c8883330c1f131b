/*
 * Activity actions popup whose checkboxes start from app-wide display settings and whose draft
 * button follows the view model's flag.
 */
using CommunityToolkit.Maui.Views;
using Selvaro.Utilities;

namespace Selvaro.Controls.Popups;


public partial class ActivityActionsPopup : Popup
{
	public ActivityActionsPopup(Selvaro.ViewModel.EditActivityViewModel vm)
	{
		// Must run first, because the named controls set below exist only after it.
		InitializeComponent();
		ChkHighlight.IsChecked = App.HighlightRequiredFields;
		ChkOptional.IsChecked = App.HideOptionalFields;
		ChkContrast.IsChecked = App.HighContrastSectionTitles;
		BtnSaveAsDraft.IsVisible = vm.canSaveAsDraft;
		BindingContext = vm;
	}
}
