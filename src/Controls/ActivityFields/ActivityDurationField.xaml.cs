/*
 * Edits one activity section field's duration with a time picker, binding to that field and
 * validating it, and clears the field's highlight on the first time change after a caller sets
 * CanResetColour.
 */
using CommunityToolkit.Maui.Views;
using Selvaro.Controls.UraniumUI;
using Selvaro.Model.API;
using FetchActivityDetailApiModel = Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using UraniumUI.Material.Controls;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityDurationField : CustomTimePickerField, IFieldWithTitle, ICanResetColour
{
	private readonly FetchActivityDetailApiModel.ResponseActivitySectionField Field;

    public ActivityDurationField(FetchActivityDetailApiModel.ResponseActivitySectionField field)
    {
		InitializeComponent();

        Field = field;
        // XAML bindings resolve against the field model itself.
        BindingContext = Field;

        if (Field.required)
        {
            SemanticProperties.SetHint(this, AppResources.Required);

            Validations.Add(new RequiredFieldValidation(Field));
        }

        // Applied to the inner input whether or not the field is required.
        inputField.Validations.Add(new IntValidation(Field));

        SemanticProperties.SetDescription(iconClear, AppResources.Clear);
    }

    public Label LabelTitle => labelTitle;

    /// <summary>
    /// Starts false, so time changes leave the highlight untouched until set.
    /// </summary>
    public bool CanResetColour { get; set; } = false;

    #region Overrides
    protected override void OnTimeChanged()
    {
        base.OnTimeChanged();

        //reset highlight
        if (CanResetColour)
        {
            Field.HighlightFFA = false;
            // One-shot: later changes won't touch HighlightFFA until re-armed.
            CanResetColour = false;
        }
    }
    #endregion
}
