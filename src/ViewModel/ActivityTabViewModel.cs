/*
 * Runs the activities tab, and on each language-change message it rebuilds the title and reloads
 * the list. ShowActivitySummariesAsync fetches the full list from the background services and
 * clears the visible list. The base class then pages items back in through LoadMoreActivities, and
 * the empty flag is set from what ended up visible.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;

namespace Selvaro.ViewModel;

public class ActivityTabViewModel : BaseListViewModel
{
    public ActivityTabViewModel(Interface.IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, Interface.IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
        // Title must be initiliazed this way since it must be updated in different languages
        PageTitle = AppResources.Activities;
        ShowEvaluationPicker = false;

        WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(this, async (_, _) =>
        {
            PageTitleRefresh();
            await ShowActivitySummariesAsync(false);
        });
    }

    public override void PageTitleRefresh()
    {
        // The count comes from the filtered visible list when a filter is applied, otherwise from
        // the full fetched list; for example, 40 fetched with 5 matching the filter gives the
        // localized title followed by " (5)".
        PageTitle = AppResources.Activities + " (" + ((IsFilterApply) ? ActivitySummaryList.Count : FullActivitySummaryList.Count) + ")";
    }

    public override async Task ShowActivitySummariesAsync(bool isFromFilter = false)
    {
        IsBusy = true;

        FullActivitySummaryList = await BackGroundServicesCaller.GetActivitiesList();
        PageTitle = AppResources.Activities + " (" + FullActivitySummaryList.Count + ")";
        SystemHelper.PrintTotalMemoryUsage();
        ActivitySummaryList.Clear();

        LoadMoreActivities();
        UpdateEmptyMessage();
        IsBusy = false;
    }

    public override void UpdateEmptyMessage()
    {
        if (ActivitySummaryList.Count == 0)
        {
            NoRecordsFound = true;
            return;
        }

        NoRecordsFound = false;
    }
}
