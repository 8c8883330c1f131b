/*
 * Builds the MAUI application. CreateMauiApp chains private extension methods that register the
 * brand, pages, view models, services and localization in the dependency container. The same chain
 * adds the toolkit and UI libraries, fonts, jailbreak detection and version tracking, then builds
 * the app. The three registration methods only add container entries, so nothing they register is
 * constructed until something resolves it.
 */
using banditoth.MAUI.JailbreakDetector;
using CommunityToolkit.Maui;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Maui.Toolkit.Hosting;
using Selvaro.Brands;
using Selvaro.Controls.Popups;
using Selvaro.Interface;
using Selvaro.Services;
using Selvaro.ViewModel;
using Selvaro.Views;
using UraniumUI;
using UraniumUI.Icons.MaterialSymbols;

namespace Selvaro;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        // Every call in this chain returns the same builder, so all registrations land in one
        // service collection before Build freezes it.
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureSyncfusionToolkit()
            .RegisterBrand()
            .RegisterPages()
            .RegisterServices()
            .RegisterMisc()
            .UseUraniumUI()
            .UseUraniumUIMaterial()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that styles and XAML use as the font family,
                // for example "RobotoBold" for Roboto-Bold.ttf.
                fonts.AddFont("Roboto-Regular.ttf", "Roboto");
                fonts.AddFont("Roboto-Bold.ttf", "RobotoBold");
                fonts.AddFont("SylexiadSansMedium.ttf", "Sylexiad");
                fonts.AddFont("SylexiadSansMedium-Bold.ttf", "SylexiadBold");
                fonts.AddFont("PTSerif-Regular.ttf", "PT Serif");
                fonts.AddFont("PTSerif-Bold.ttf", "PT Serif Bold");
                fonts.AddMaterialSymbolsFonts();
            })
            .ConfigureJailbreakProtection(config =>
            {
                // These three values are handed to the jailbreak detector library as its limits
                // and its permission to throw.
                config.MaximumPossibilityPercentage = 20;
                config.MaximumWarningCount = 1;
                config.CanThrowException = true;
            })
            .ConfigureEssentials(essentials =>
            {
                // Turns on the Essentials VersionTracking feature.
                essentials.UseVersionTracking();
            });

        return builder.Build();
    }

    // Registering Service and key components
    static MauiAppBuilder RegisterBrand(this MauiAppBuilder builder)
    {
        // A single SelvaroAppBrand is shared, so a URL changed at runtime through DiscoveryURL,
        // ServerURL or NLPUrl is seen by every consumer.
        builder.Services.AddSingleton<IAppBrand, SelvaroAppBrand>();

        return builder;
    }

    static MauiAppBuilder RegisterServices(this MauiAppBuilder builder)
    {
        // Singletons live for the whole app, so any state held by these services is shared between
        // all pages.
        builder.Services.AddSingleton<UserManager>();
        builder.Services.AddSingleton<BackGroundServices>();
        builder.Services.AddSingleton<SQLServices>();
        builder.Services.AddSingleton<IApiServices, ApiServices>();
        builder.Services.AddSingleton<IServiceCaller, ServiceCaller>();
        builder.Services.AddSingleton<IFirebaseEventTracker, FirebaseEventTracker>();

        // Transient, so each resolution gets a new RecordAudioService with its own recorder state.
        builder.Services.AddTransient<IRecordAudioService, RecordAudioService>();

        return builder;
    }

    static MauiAppBuilder RegisterPages(this MauiAppBuilder builder)
    {
        // The shell and its view model are created once and reused.
        builder.Services.AddSingleton<AppShell>();
        builder.Services.AddSingleton<AppShellViewModel>();

        builder.Services.AddTransient<BaseViewModel>();
        builder.Services.AddTransient<BaseListViewModel>();

        // The main page and the tab views are built once and reused. Their view models are
        // transient, so each resolution of a view model type yields a new instance.
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddTransient<MainViewModel>();

        builder.Services.AddSingleton<DashboardTabView>();
        builder.Services.AddTransient<DashboardTabViewModel>();

        builder.Services.AddSingleton<ActivityTabView>();
        builder.Services.AddTransient<ActivityTabViewModel>();

        builder.Services.AddSingleton<EvaluationTabView>();
        builder.Services.AddTransient<EvaluationTabViewModel>();

        builder.Services.AddSingleton<SettingsTabView>();
        builder.Services.AddTransient<SettingsTabViewModel>();

        // These pages are transient, so every resolution creates a fresh page and view model.
        builder.Services.AddTransient<EditActivityPage>();
        builder.Services.AddTransient<EditActivityViewModel>();

        builder.Services.AddTransient<FormListView>();
        builder.Services.AddTransient<FormListViewModel>();

        builder.Services.AddTransient<ListItemPickerPage>();
        builder.Services.AddTransient<ListItemPickerViewModel>();

        // Registers the popup together with its view model through the Community Toolkit popup
        // extension.
        builder.Services.AddTransientPopup<ProfilePopup, ProfilePopupViewModel>();

        return builder;
    }

    static MauiAppBuilder RegisterMisc(this MauiAppBuilder builder)
    {
        // Adds the IStringLocalizer services used for localized strings.
        builder.Services.AddLocalization();

        return builder;
    }
}
