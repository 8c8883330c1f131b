/*
 * Shows an activity field in a PickerField, with the field as binding context and a hint when it
 * is required. Unlike the button picker and drop-down fields, it wires no open command, and the
 * view model goes unused.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;
using UraniumUI.Material.Controls;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityPickerField : PickerField
{
    ResponseActivitySectionField Field;
    public ActivityPickerField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();

        Field = field;
        BindingContext = Field;
        if (Field.required)
            SemanticProperties.SetHint(this, AppResources.Required);
    }
}
