/*
 * Hands the sync icon and list item events to the ActivityTabViewModel whenever the binding
 * context changes.
 */
using Selvaro.Utilities;
using Selvaro.ViewModel;

namespace Selvaro.Views;

public partial class ActivityTabView : ContentView
{
    public ActivityTabView()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent, so the named elements already exist when a view
        // model is assigned.
        this.BindingContextChanged += (_, _) =>
        {
            if (BindingContext is ActivityTabViewModel vm)
            {
                vm.SyncIcon = syncIcon;
                activitiesList.ItemAppearing += vm.ItemAppearing;
                searchView.OnOrientationChanged();
            }
        };
    }
}
