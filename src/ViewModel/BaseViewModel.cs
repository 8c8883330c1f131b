/*
 * Base view model that holds the service caller, background services and event tracker, either
 * passed in or fetched from the app's service container, and exposes busy, user name and page
 * title as observable properties. Both constructors end by filling UserName from the current user.
 * Each IsBusy change is copied to the current Shell's busy flag and logged.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Selvaro.Interface;
using Selvaro.Services;

namespace Selvaro.ViewModel
{
    public partial class BaseViewModel: ObservableObject
    {
        
        public readonly IServiceCaller ServiceCaller;
        public readonly BackGroundServices BackGroundServicesCaller;
        public readonly IFirebaseEventTracker FirebaseEventTrackerCaller;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string userName = string.Empty;

        [ObservableProperty]
        private string pageTitle = string.Empty;

        [RelayCommand]
        void OpenShellMenu() => Shell.Current.FlyoutIsPresented = true;


        public BaseViewModel(IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller)
        {
            ServiceCaller = serviceCaller;
            BackGroundServicesCaller = backGroundServicesCaller;
            FirebaseEventTrackerCaller = firebaseEventTrackerCaller;
            ResetUserName();
        }

        /// <summary>
        /// Resolves services from the running app's handler context, so it needs
        /// Application.Current and its handler to exist first; GetService returns null for any type
        /// that is not registered.
        /// </summary>
        public BaseViewModel()
        {
            ServiceCaller = Application.Current.Handler.MauiContext.Services.GetService<IServiceCaller>();
            BackGroundServicesCaller = Application.Current.Handler.MauiContext.Services.GetService<BackGroundServices>();
            FirebaseEventTrackerCaller = Application.Current.Handler.MauiContext.Services.GetService<IFirebaseEventTracker>();

            ResetUserName();
        }

        public virtual void ResetUserName()
        {
            var user = App.UserManager?.GetCurrentUser();
            if (user == null)
            {
                UserName = string.Empty;
                return;
            }
            // The display name wins when it is set; an empty or null DisplayUserName falls back to
            // UserName.
            UserName = string.IsNullOrEmpty(user.DisplayUserName) 
                ? user.UserName 
                : user.DisplayUserName;
        }

        /// <summary>
        /// Empty hook that subclasses override to refresh PageTitle.
        /// </summary>
        public virtual void PageTitleRefresh()
        {
        }

        partial void OnIsBusyChanged(bool value)
        {
            // The guard skips the Shell update when no Shell is current, but the log line below
            // still runs.
            if (Shell.Current is not null)
            {
                Shell.Current.IsBusy = value;
            }
            App.Log($" -> SPINNER ({GetType().Name}): IsBusy set to: {value}");
        }

    }
}
