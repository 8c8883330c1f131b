/*
 * Builds the popup's markup and binds it to the given login view model.
 */
namespace Selvaro.Controls.Popups;

using Selvaro.ViewModel;

public partial class LoginAdvancedPopup
{
	public LoginAdvancedPopup(LoginViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
    }
}
