/*
 * Hosts the app's main tabbed page. The constructor binds the injected MainViewModel, sets the
 * brand logo, and subscribes to messages that switch tabs and refresh tab headers. On first
 * appearance the page awaits the view model's checks, then hides the start-up grid. When the page
 * gets a handler, it resolves each tab's view model from the handler's services, hands them to the
 * shell's view model and binds each tab's content. It then completes the shell's
 * handlerInitialized task, so later handler changes skip this wiring.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Maui.Toolkit.TabView;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;

namespace Selvaro.Views
{
    public partial class MainPage : ContentPage
    {
        private readonly MainViewModel vm;
        /// <summary>
        /// Set only after ExecuteChecks finishes, so an appearance while the checks are still
        /// awaited runs them again.
        /// </summary>
        private bool isInitialized;

        public MainPage(MainViewModel _vm)
        {
            InitializeComponent();

            vm = _vm;
            BindingContext = vm;

            imgLogo.Source = App.Brand.LogoFileName;

            // WeakReferenceMessenger keeps only a weak reference to this page, so the registration
            // does not keep the page alive.
            WeakReferenceMessenger.Default.Register<SwitchToTabMessage>(
                this,
                (_, m) => SwitchToTab(m.Value));

            HandlerChanged += HandlerChangedHandler;

            WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(
                this,
                (_, _) => UpdateHeaders());
        }

        private void UpdateHeaders()
        {
            DashboardTabItem.Header = AppResources.Home;
            ActivitiesTabItem.Header = AppResources.Activities;
            EvaluationsTabItem.Header = AppResources.Evaluations;
            SettingsTabItem.Header = AppResources.Settings;
        }

        public void SwitchToTab(int tabIndex)
        {
            // Posting to the dispatcher lets messages sent from background threads change the
            // selected tab on the UI thread.
            Dispatcher.Dispatch(() =>
            {
                TabView.SelectedIndex = tabIndex;
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (isInitialized)
            {
                return;
            }

            await vm.ExecuteChecks();

            GrdStartUp.IsVisible = false;
            isInitialized = true;
        }

        private void HandlerChangedHandler(object? sender, EventArgs e)
        {
            if (Shell.Current is not AppShell shell)
            {
                return;
            }

            // Skips the wiring when it has already run or when the handler's service provider is
            // not available yet.
            if (shell.handlerInitialized.Task.IsCompleted || Handler?.MauiContext?.Services == null)
            {
                return;
            }

            var shellVm = shell.BindingContext as AppShellViewModel;

            if (shellVm is not null)
            {
                shellVm.MainViewModel = vm;
                shellVm.DashboardTabViewModel = Handler.MauiContext.Services.GetService<DashboardTabViewModel>();
                shellVm.ActivityTabViewModel = Handler.MauiContext.Services.GetService<ActivityTabViewModel>();
                shellVm.EvaluationTabViewModel = Handler.MauiContext.Services.GetService<EvaluationTabViewModel>();
                shellVm.SettingsTabViewModel = Handler.MauiContext.Services.GetService<SettingsTabViewModel>();

                DashboardTabContent.BindingContext = shellVm.DashboardTabViewModel;
                ActivitiesTabContent.BindingContext = shellVm.ActivityTabViewModel;
                EvaluationsTabContent.BindingContext = shellVm.EvaluationTabViewModel;
                SettingsTabContent.BindingContext = shellVm.SettingsTabViewModel;

                // Attached only once, because the completed task stops later calls before this
                // point.
                TabView.SelectionChanged += (s, e) =>
                {
                    if (e.NewIndex == 3)
                    {
                        shellVm.SettingsTabViewModel?.UpdateSettings();
                    }
                };
            }

            // Completed even when the shell has no AppShellViewModel, so the wiring is not
            // retried.
            shell.handlerInitialized.TrySetResult(true);
        }
    }
}
