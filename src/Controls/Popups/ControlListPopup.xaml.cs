/*
 * Shows form field mappings in a popup sized to the screen, filters them by name as search text
 * changes, and closes with the whole list when the button is clicked. Filtering only toggles each
 * item's Show flag and never removes items, so the close result includes hidden ones.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using System.Collections.ObjectModel;
using Selvaro.Utilities;

namespace Selvaro.Controls.Popups;

public partial class ControlListPopup : Popup
{
    public static readonly BindableProperty ItemsProperty = BindableProperty.Create(nameof(Items), typeof(ObservableCollection<FormFieldMap>), typeof(ControlListPopup));

    public ObservableCollection<FormFieldMap> Items
    {
        get => (ObservableCollection<FormFieldMap>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public ControlListPopup(List<FormFieldMap> fields)
    {
        InitializeComponent();

        BindingContext = this;

        var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
        // Dividing pixels by density gives device-independent units; for example, 1080 px at
        // density 2.75 is about 392.7, so the width becomes about 333.8.
        Size = new Size(0.85 * (mainDisplayInfo.Width / mainDisplayInfo.Density), 0.8 * (mainDisplayInfo.Height / mainDisplayInfo.Density));
        
        Items = new ObservableCollection<FormFieldMap>(fields);
    }

    private void Button_Clicked(object sender, EventArgs e)
    {
        Close(Items.ToList());
    }

    private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        foreach (var item in Items)
        {
            // Empty search text matches every name, so clearing the box shows all items again.
            item.Show = item.Name.Contains(e.NewTextValue, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
