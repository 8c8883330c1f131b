/*
 * Loads all evaluations from the background services and shows them under a title that carries
 * their count. ShowActivitySummariesAsync fetches the full list, empties the visible one, refills
 * it through LoadMoreActivities and updates the empty-state flag. A language change rebuilds the
 * title and reloads the list, but only for teacher users.
 */
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Firebase.Analytics;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;

namespace Selvaro.ViewModel;

public class EvaluationTabViewModel : BaseListViewModel
{
	public EvaluationTabViewModel(IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
	{
        PageTitle = AppResources.Evaluations;
		ShowEvaluationPicker = true;

        WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(this, async (_, _) =>
        {
            PageTitleRefresh();

			if (App.UserManager.GetCurrentUser()?.UserType == CommonClass.UserType.Teacher)
			{
				await ShowActivitySummariesAsync();
			}
        });
    }

	#region Common Method

	public override void PageTitleRefresh()
	{
		// Counts the visible list while a filter is applied and the full fetched list otherwise,
		// for example "Evaluations (12)".
		PageTitle = AppResources.Evaluations + " (" + (IsFilterApply ? ActivitySummaryList.Count : FullActivitySummaryList.Count) + ")";
	}

	public override async Task ShowActivitySummariesAsync(bool isFromFilter = false)
	{
		IsBusy = true;
		FullActivitySummaryList = await BackGroundServicesCaller.GetEvaluationList();

		// A null result leaves the previous visible list as it was; only the empty-state check
		// runs.
		if (FullActivitySummaryList != null)
		{
			PageTitle = AppResources.Evaluations + " (" + FullActivitySummaryList.Count + ")";
			SystemHelper.PrintTotalMemoryUsage();

			ActivitySummaryList.Clear();

            // Refills the cleared visible list through LoadMoreActivities from the base class.
            LoadMoreActivities();
        }

		UpdateEmptyMessage();

        IsBusy = false;
    }

	#endregion

	#region Private Methods

	public override void UpdateEmptyMessage()
	{
		// The empty state follows the visible list count, not the full fetched list.
		if (ActivitySummaryList.Count == 0)
		{
			NoRecordsFound = true;
		}
		else
		{
			NoRecordsFound = false;
		}
	}

	#endregion
}
