/*
 * Shows a list field whose selected items live in the field's listValue collection. The
 * constructor wires the view model's OpenListCommand, adds a placeholder row to an empty list,
 * registers a ListValidation and subscribes to the collection. Each later change refreshes
 * separators, reruns validation and resets the colour. Dispose unsubscribes from that same
 * collection.
 */
using System.Collections.Specialized;
using InputKit.Shared.Validations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityListField : ListField, IFieldWithTitle
{
    private ResponseActivitySectionField Field;
    public ActivityListField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();
        Field = field;
        OpenListCommand = vm.OpenListCommand;
        OpenListCommandParameter = [Field, null];
        BindingContext = Field;
        if (Field.required)
            SemanticProperties.SetHint(this, AppResources.Required);

        // An empty list gets one placeholder row with id "-1", so the list never starts with zero
        // items.
        Field.fieldValue?.listValue?.AddSelectPlaceholderIfNeeded();
        
        inputField.Validations.Add(new ListValidation(Field));
        
        // Subscribes only when a list value exists; Dispose checks the same condition before
        // unsubscribing.
        if (Field.fieldValue?.listValue != null)
            Field.fieldValue.listValue.value.CollectionChanged += Value_CollectionChanged;
    }

    private void Value_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        Field.fieldValue?.listValue?.UpdateSeparatorVisibility();

        CheckAndShowValidations();
        ResetColour();
    }


    public Label LabelTitle => labelTitle;

    /// <summary>
    /// Validators receive the item collection itself rather than a string, or null when the field
    /// has no list value.
    /// </summary>
    protected override object GetValueForValidator()
    {
        return Field.fieldValue?.listValue?.value;
    }

    public override void Dispose()
    {
        base.Dispose();
        
        if (Field.fieldValue?.listValue != null)
            Field.fieldValue.listValue.value.CollectionChanged -= Value_CollectionChanged;
    }
}
