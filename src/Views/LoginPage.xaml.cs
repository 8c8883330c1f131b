/*
 * Login page code-behind: binds the view model, shows the brand logo, and handles the back button
 * per a constructor flag.
 */
namespace Selvaro.Views;

public partial class LoginPage
{
    bool allowBackButton;

    public LoginPage(ViewModel.LoginViewModel vm, bool _allowBackButton = false)
    {
        InitializeComponent();
        BindingContext = vm;
        allowBackButton = _allowBackButton;
        btnBack.IsVisible = allowBackButton;

        imgLogo.Source = App.Brand.LogoFileName;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true marks the back press as handled, so it is ignored unless back is allowed.
        return !allowBackButton || base.OnBackButtonPressed();
    }
}
