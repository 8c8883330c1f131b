/*
 * Content page whose XAML binds to the shell view model passed in.
 */
using Microsoft.Maui.Controls;

namespace Selvaro.Controls;

public partial class FirstViewActivityIndicator : ContentPage
{
    public FirstViewActivityIndicator(ViewModel.AppShellViewModel vm)
    {
        InitializeComponent();

        BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        // Skips the base handling and reports the back press as unhandled.
        return false;
    }
}
