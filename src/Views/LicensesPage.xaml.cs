/*
 * Shows package license entries read from a bundled packages.json file, reloading them on each
 * appearance, and opens a given URL through the system launcher.
 */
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
        using var stream = await FileSystem.OpenAppPackageFileAsync("packages.json");
        using var reader = new StreamReader(stream);

        var contents = reader.ReadToEnd();

        // An empty file returns early, so the list keeps whatever source it already had.
        if (string.IsNullOrEmpty(contents))
            return;

        // A JSON literal null deserializes to null, which becomes an empty list.
        var packages = JsonConvert.DeserializeObject<List<Package>>(contents) ?? [];

        LicenseListView.ItemsSource = packages;
    }

    /// <summary>
    /// The toolkit generates an OpenURLCommand property from this method for bindings to invoke.
    /// </summary>
    [RelayCommand]
    private async Task OpenURL(string url)
    {
        if (!string.IsNullOrEmpty(url))
            await Launcher.OpenAsync(url);
    }
}
