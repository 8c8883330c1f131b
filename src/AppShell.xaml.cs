/*
 * Hosts the app's shell, binding it to its view model and registering three page routes for
 * navigation; Reset returns the shell to a starting state only after handlerInitialized completes.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Localization;
using Selvaro.Services;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro
{
    public partial class AppShell : Shell
    {
        private readonly AppShellViewModel vm;

        /// <summary>
        /// Reset awaits this, so any Reset call stays pending until some caller sets its result.
        /// </summary>
        public TaskCompletionSource<bool> handlerInitialized = new();

        public AppShell(AppShellViewModel _vm)
        {
            InitializeComponent();
            vm = _vm;
            BindingContext = vm;

            Routing.RegisterRoute("FormListView", typeof(FormListView));
            Routing.RegisterRoute("EditActivityPage", typeof(EditActivityPage));
            Routing.RegisterRoute("ListItemPickerPage", typeof(ListItemPickerPage));
        }

        public async Task Reset()
        {
            await handlerInitialized.Task;
            // IsBusy stays true across the awaited view-model reset and is cleared only after it
            // finishes.
            vm.IsBusy = true;
            FlyoutIsPresented = false;
            WeakReferenceMessenger.Default.Send(new SwitchToTabMessage(0));
            await vm.Reset();
            vm.IsBusy = false;
            ServiceCaller.isPopupDisplayed = false;
        }
    }
}
