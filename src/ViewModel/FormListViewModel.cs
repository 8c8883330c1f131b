/*
 * Holds the form templates passed in by navigation and opens an editor for the one the user picks.
 * ApplyQueryAttributes fills FormWrapperList from the "FormList" query entry. SelectForm
 * deserializes the chosen template's XML into an activity, gives it a new guid, passes it through
 * HelperFormDateSetToday, and pushes an EditActivityPage for the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model.API;
using FetchActivityDetailApiModel = Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.SQL;
using Selvaro.Services;
using Selvaro.Utilities;
using Selvaro.Views;
using Microsoft.Maui.Controls;

namespace Selvaro.ViewModel
{
    public partial class FormListViewModel : BaseViewModel, IQueryAttributable
    {
        [ObservableProperty]
        private ObservableCollection<FormWrapperSqlModel> formWrapperList = [];

        public FormListViewModel(IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller) : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
        {
            PageTitle = Resx.AppResources.ChooseForm;
        }
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // A null or empty query leaves the current list untouched.
            if (query == null || query.Count == 0)
            {
                return;
            }
            // A non-empty query must contain "FormList", since the indexer is read directly; a
            // value of any other type falls back to an empty list.
            FormWrapperList = new ObservableCollection<FormWrapperSqlModel>(query["FormList"] as List<FormWrapperSqlModel> ?? []);  
        }

        [RelayCommand]
        public static void SelectForm(FormWrapperSqlModel form)
        {
            {
                try
                {
                    if (form == null)
                        return;
                    var activityInfo = CommonClass.Deserialize<FetchActivityDetailApiModel.ResponseActivity>(form.WrappedTemplateXml);
                    if (activityInfo == null)
                        return;

                    // A fresh guid per selection keeps activities started from the same template
                    // distinct.
                    activityInfo.guid = Guid.NewGuid().ToString();
                    activityInfo = HelperFormDateSetToday.SetTodayDate(activityInfo);

                    Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(activityInfo)));
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, so no page is pushed.
                    App.Log(ex.Message);
                }
            }
        }
    }
}
