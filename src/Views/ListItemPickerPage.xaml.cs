/*
 * Binds the page to its view model and passes it the list control.
 */
using MemoryToolkit.Maui;
using Selvaro.ViewModel;


namespace Selvaro.Views;
public partial class ListItemPickerPage : ContentPage
{
	public ListItemPickerPage(ListItemPickerViewModel vm)
	{
		InitializeComponent();
        BindingContext = vm;
		// InitializeComponent sets listView, so this must come after it.
		vm.listView = listView;
    }
}
