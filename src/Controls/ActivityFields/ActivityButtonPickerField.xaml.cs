/*
 * Wraps a ButtonPickerField around one activity field. The field becomes the binding context, and
 * opening runs the view model's ButtonPickerFieldCommand with the field and a null second item.
 * Required fields get a screen-reader hint.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityButtonPickerField : ButtonPickerField
{
    ResponseActivitySectionField Field;
    public ActivityButtonPickerField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();

        Field = field;
        BindingContext = Field;
        OpenCommand = vm.ButtonPickerFieldCommand;
        OpenCommandParameter = [Field, null];
        if (Field.required)
        {
            SemanticProperties.SetHint(this, AppResources.Required);
        };
    }
}
