using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Selvaro.Model.SQL;
using Selvaro.Utilities;

namespace Selvaro.Views;

public partial class LicensesPage : ContentPage
{
    public LicensesPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await PageLoader.LoadAsync(LoadLicenses);
    }

    private async Task LoadLicenses()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("packages.json");
            using var reader = new StreamReader(stream);

            var contents = await reader.ReadToEndAsync();

            // A JSON "null" deserializes to null, so fall back to an empty list.
            LicenseListView.ItemsSource = string.IsNullOrEmpty(contents) ? [] : JsonConvert.DeserializeObject<List<Package>>(contents) ?? [];
        }
        catch (Exception ex)
        {
            // A missing or unreadable file must not leave the spinner running.
            App.Log(" -> LICENSES: Error reading packages.json: " + ex);
        }
    }

    /// <summary>
    /// Generates OpenURLCommand, which the XAML tap gestures bind to by name; renaming this method
    /// breaks those bindings.
    /// </summary>
    [RelayCommand]
    private async Task OpenURL(string url)
    {
        if (!string.IsNullOrEmpty(url))
            await Launcher.OpenAsync(url);
    }
}
