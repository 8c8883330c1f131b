/*
 * Shows one activity field as a checkbox by making the field the binding context. The view model
 * argument is accepted but not used.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.ViewModel;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityCheckBoxField : CheckBoxField
{
    ResponseActivitySectionField Field;
    public ActivityCheckBoxField(ResponseActivitySectionField field, EditActivityViewModel _)
    {
        InitializeComponent();

        Field = field;

        BindingContext = Field;
    }
}
