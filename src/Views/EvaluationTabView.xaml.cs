/*
 * Code-behind that wires the evaluations tab to its bound view model, passing it the sync icon and
 * the list's item-appearing events.
 */
using Microsoft.Extensions.Localization;
using Selvaro.ViewModel;

namespace Selvaro.Views;
public partial class EvaluationTabView : ContentView
{
    public EvaluationTabView()
    {
        InitializeComponent();
        // Runs on every context change, but wires only an EvaluationTabViewModel context and
        // ignores any other.
        this.BindingContextChanged += (sender, e) =>
        {
            if (this.BindingContext is EvaluationTabViewModel viewModel)
            {
                viewModel.SyncIcon = syncIcon;
                evaluationsList.ItemAppearing += viewModel.ItemAppearing;
                searchView.OnOrientationChanged();
            }
        };
    }
}
