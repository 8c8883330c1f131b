/*
 * Shows one activity field in a CheckityField by making the field the binding context. The view
 * model parameter is accepted only to match the other field constructors.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.ViewModel;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityCheckityField : CheckityField
{
    ResponseActivitySectionField Field;
    public ActivityCheckityField(ResponseActivitySectionField field, EditActivityViewModel _)
    {
        InitializeComponent();
        
        Field = field;
        
        BindingContext = Field;
    }
}
