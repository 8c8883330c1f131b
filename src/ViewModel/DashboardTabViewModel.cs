/*
 * Runs the dashboard, which shows either recent evaluations or recent activities depending on
 * App.ShowEvaluationsOnDashboard, with a count label and the user's name as the title.
 * UpdateDashboard loads the user if needed and refills the visible list through
 * ShowRecentActivitiesList. It then fetches counts from the background services and, for a
 * deletion, removes one entry and lowers the matching count. PageTitleRefresh reapplies every
 * mode-dependent label from the last stored count, so a language change runs it before a full
 * update.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;

namespace Selvaro.ViewModel;

public partial class DashboardTabViewModel : BaseListViewModel
{
    private readonly IPopupService PopupService;
    /// <summary>
    /// Last count shown, kept so PageTitleRefresh can rebuild the label without fetching again;
    /// UpdateDashboard clamps it so it is never negative.
    /// </summary>
    private int activitiesCount = 0;

    [ObservableProperty]
    private string activityCount = App.ShowEvaluationsOnDashboard ? AppResources.Evaluations : AppResources.Activities;
    [ObservableProperty]
    private string addActivity = App.ShowEvaluationsOnDashboard ? AppResources.AddEvaluation : AppResources.AddActivity;
    [ObservableProperty]
    private string recentActivities = App.ShowEvaluationsOnDashboard ? AppResources.RecentEvaluations : AppResources.RecentActivities;
    [ObservableProperty]
    private bool isShowingEvaluations = App.ShowEvaluationsOnDashboard;
    [ObservableProperty]
    private bool isConfirmPopupVisible;

    public DashboardTabViewModel(IPopupService popupService, IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
        PopupService = popupService;

        PageTitle = UserName;

        // On a language change the labels are rebuilt first and then the list and counts are
        // fetched again.
        WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(this, async (_, _) =>
        {
            PageTitleRefresh();
            await UpdateDashboard();
        });
    }

    [RelayCommand]
    private void GoToActivities()
    {
        // Opens tab 2 when the dashboard shows evaluations and tab 1 otherwise, so the button
        // leads to the list being summarised.
        int tab = App.ShowEvaluationsOnDashboard ? 2 : 1;
        WeakReferenceMessenger.Default.Send(new SwitchToTabMessage(tab));
    }

    [RelayCommand]
    private void OpenProfilePopup()
    {
        try
        {
            // A failure to show the popup is logged instead of thrown, so the command does not
            // break the page.
            PopupService.ShowPopup<ProfilePopupViewModel>();
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
    }

    #region Common Method
    public async Task UpdateDashboard(ActivityWrapperSqlModel activityWrapper = null, bool deleteActivity = false)
    {
        try
        {
            // Loads the current user when none is cached, before any list or count is fetched.
            if (App.UserManager.GetCurrentUser() == null)
            {
                await App.UserManager.LoadCurrentUser();
            }

            await ShowRecentActivitiesList();

            var activityEvaluationCount = await BackGroundServicesCaller.GetActivityCount();

            if (activityEvaluationCount != null)
            {
                // A deletion is applied locally after the list is fetched again. The entry is
                // matched by Guid in the new list and removed if still there, and the count for
                // the current mode drops by one: 3 evaluations become 2, and reaching 0 sets
                // NoRecordsFound.
                if (activityWrapper != null && deleteActivity)
                {
                    activityWrapper = ActivitySummaryList.FirstOrDefault(x => x.Guid == activityWrapper.Guid);
                    if (activityWrapper != null)
                    {
                        ActivitySummaryList.Remove(activityWrapper);
                    }

                    if (App.ShowEvaluationsOnDashboard)
                    {
                        activityEvaluationCount.EvaluationCount--;
                        NoRecordsFound = (activityEvaluationCount.EvaluationCount == 0);
                    }
                    else
                    {
                        activityEvaluationCount.ActivityCount--;
                        NoRecordsFound = (activityEvaluationCount.ActivityCount == 0);
                    }
                }

                // Clamped at zero, so lowering a count that is already 0 shows "0" instead of
                // "-1".
                activitiesCount = Math.Max(0, App.ShowEvaluationsOnDashboard ? activityEvaluationCount.EvaluationCount : activityEvaluationCount.ActivityCount);

                ActivityCount = activitiesCount.ToString() + " " + (App.ShowEvaluationsOnDashboard ? AppResources.Evaluations : AppResources.Activities);
            }
        }
        catch (Exception ex)
        {
            App.Log(" -> DASHBOARD: Error updating dashboard: " + ex);
        }
        finally
        {
            // Cleared in finally, so the refresh request is dropped even when the update failed.
            BackGroundServicesCaller.shouldRefreshDashboard = false;
        }
    }    

    /// <summary>
    /// Fetches the recent list for the current mode and copies it item by item into the bound
    /// collection, which keeps the same collection instance. A null or empty result clears the
    /// list, hides it and shows the empty state.
    /// </summary>
    private async Task ShowRecentActivitiesList()
    {
        if (App.ShowEvaluationsOnDashboard)
        {
            FullActivitySummaryList = await BackGroundServicesCaller.RecentEvaluationsList();
        }
        else
        {
            FullActivitySummaryList = await BackGroundServicesCaller.RecentActivitiesList();
        }

        if (FullActivitySummaryList != null && FullActivitySummaryList.Count > 0)
        {
            ActivitySummaryList.Clear();

            foreach (var item in FullActivitySummaryList)
            {
                ActivitySummaryList.Add(item);
            }

            IsListVisible = true;
            NoRecordsFound = false;
        }
        else
        {
            ActivitySummaryList.Clear();
            IsListVisible = false;
            NoRecordsFound = true;
        }
    }

    public override void PageTitleRefresh()
    {
        PageTitle = UserName;
        // Uses the stored count, so the label changes language or mode without a new fetch.
        ActivityCount = activitiesCount.ToString() + " " + (App.ShowEvaluationsOnDashboard ? AppResources.Evaluations : AppResources.Activities);
        IsShowingEvaluations = App.ShowEvaluationsOnDashboard;
        AddActivity = App.ShowEvaluationsOnDashboard ? AppResources.AddEvaluation : AppResources.AddActivity;
        RecentActivities = App.ShowEvaluationsOnDashboard ? AppResources.RecentEvaluations : AppResources.RecentActivities;
    }

    /// <summary>
    /// Clears the stored user name, then rebuilds the labels so the title shows the reset name.
    /// </summary>
    public void Reset()
    {
        ResetUserName();
        PageTitleRefresh();
    }

    #endregion
}
