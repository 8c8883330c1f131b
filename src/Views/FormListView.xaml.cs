/*
 * Builds the form list page and binds it to the supplied view model.
 */
using Selvaro.ViewModel;

namespace Selvaro.Views;

public partial class FormListView : ContentPage
{
    public FormListView(FormListViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
