/*
 * Shows an activity field as a drop-down bound to the field. Opening runs the view model's
 * OpenListCommand with the field and a null second item, the same command the list field uses.
 * Required fields get a screen-reader hint.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityDropDownField : DropDownField
{
    ResponseActivitySectionField Field;
    public ActivityDropDownField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();

        Field = field;
        BindingContext = Field;
        OpenCommand = vm.OpenListCommand;
        OpenCommandParameter = [Field, null];
        if (Field.required)
            SemanticProperties.SetHint(this, AppResources.Required);

    }
    
}
