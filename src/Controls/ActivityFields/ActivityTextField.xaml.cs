using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityTextField : TextField
{
    private ResponseActivitySectionField Field;
    public ActivityTextField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();
        
        Field = field;
        BindingContext = Field;
        if (Field.required)
            SemanticProperties.SetHint(this, AppResources.Required);

    }

}
