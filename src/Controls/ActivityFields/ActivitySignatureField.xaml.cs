/*
 * Shows a signature field that opens through the view model's SignatureFieldCommand. The parameter
 * pairs the field with this control itself, where the other fields pass null, so the command
 * receives the control. The view model is also kept in _vm.
 */
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivitySignatureField : SignatureField
{
    private ResponseActivitySectionField Field;
    private EditActivityViewModel _vm;
    public ActivitySignatureField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();
        
        Field = field;
        _vm = vm;
        BindingContext = Field;
        OpenCommand = vm.SignatureFieldCommand;
        OpenCommandParameter = [Field, this];
        if (Field.required)
        {
            SemanticProperties.SetHint(this, AppResources.Required);
        };
    }

}
