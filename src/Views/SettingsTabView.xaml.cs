using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Mvvm.Messaging;
using Selvaro.Utilities;

namespace Selvaro.Views;

/// <summary>
/// The Settings tab. Its page is built in code (SettingsTabView.Layout.cs); MainPage sets its BindingContext to the
/// SettingsTabViewModel.
/// </summary>
public partial class SettingsTabView : ContentView {
    public SettingsTabView() {
        InitializeComponent();

        Application.Current!.RequestedThemeChanged += OnRequestedThemeChanged;

        WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(
            this,
            async (_, _) => {
                await Task.Delay(100);
                PckDefaultFont.RefreshBorder();
            });

        if (string.IsNullOrEmpty(App.Brand.FacebookID)) {
            ImgBtnFacebook.IsVisible = false;
            // With no Facebook, only the support email button is displayed so reduce the size of the grid cell
            GrdSupportButtons.ColumnDefinitions[0].Width = new GridLength(0);
        }
        if (string.IsNullOrEmpty(App.Brand.RoadmapURL)) {
            BtnFeatureRequest.IsVisible = false;
        }
        if (string.IsNullOrEmpty(App.Brand.DefaultNLPUrl)) {
            FfaSettings.IsVisible = false;
        }
    }

    private void OnRequestedThemeChanged(object? sender, AppThemeChangedEventArgs e) {
        // Facebook icon needs to be visible on the dark background. The user is typically a dark/light background as
        // it's the opposite of the app theme.
        //
        // N.B. The custom color using AppThemeColor doesn't update the icon.
        if (ImgBtnFacebook.Behaviors.FirstOrDefault() is IconTintColorBehavior b) {
            b.TintColor = e.RequestedTheme == AppTheme.Dark ? Colors.Black : Colors.White;
            return;
        }

        ImgBtnFacebook.Behaviors.Clear();
        IconTintColorBehavior newBehavior = new();
        newBehavior.SetAppThemeColor(IconTintColorBehavior.TintColorProperty, Colors.White, Colors.Black);
        ImgBtnFacebook.Behaviors.Add(newBehavior);
    }
}
