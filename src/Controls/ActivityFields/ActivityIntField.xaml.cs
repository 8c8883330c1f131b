/*
 * Binds one activity section field to an integer input: the constructor adds a required check only
 * for required fields, always adds an integer check, and subscribes to text changes. Dispose
 * detaches that handler, so call it when discarding the control.
 */
using InputKit.Shared.Validations;
using System;
using Selvaro.Model.API;
using FetchActivityDetailApiModel = Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityIntField : IFieldWithTitle, ICanResetColour, IDisposable
{
    private FetchActivityDetailApiModel.ResponseActivitySectionField Field;

    public ActivityIntField(FetchActivityDetailApiModel.ResponseActivitySectionField field)
    {
        InitializeComponent();
        Field = field;
        BindingContext = Field;

        if (Field.required)
        {
            SemanticProperties.SetHint(this, Selvaro.Resx.AppResources.Required);
            Validations.Add(new RequiredFieldValidation(Field));
        }

        inputField.Validations.Add(new IntValidation(Field));

        TextChanged += ActivityIntField_TextChanged;
    }

    private void ActivityIntField_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Clears the highlight once per arming: a caller sets CanResetColour, and the first edit
        // after that turns HighlightFFA off and disarms it.
        if (CanResetColour)
        {
            Field.HighlightFFA = false;
            CanResetColour = false;
        }
    }

    public Label LabelTitle => labelTitle;
    public bool CanResetColour { get; set; }

    public void Dispose()
    {
        TextChanged -= ActivityIntField_TextChanged;
    }
}
