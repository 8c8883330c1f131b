/*
 * A developer view that builds a control for whatever field is assigned to FieldData. The
 * FieldData change callback calls LoadField and stores the resulting view in the bindable
 * ActiveField.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Selvaro.Controls.ActivityFields;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.ViewModel;

namespace Selvaro.Developer;

public partial class ActivityFieldControlPreview : ContentView
{
    public static readonly BindableProperty FieldDataProperty = BindableProperty.Create(nameof(FieldData),
        typeof(ResponseActivitySectionField),
        typeof(ActivityFieldControlPreview), propertyChanged: FieldDataChanged);

    private static void FieldDataChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Null or non-field values leave ActiveField as it was.
        if (newValue is ResponseActivitySectionField field)
        {
            ((ActivityFieldControlPreview)bindable).ActiveField = LoadField(field);
        }
    }

    /// <summary>
    /// Every field gets an ActivityTextField here, whatever its layout or dataType. The view model
    /// is built from an empty dictionary, so its form id and guid fall back to empty strings.
    /// </summary>
    private static View LoadField(ResponseActivitySectionField field)
    {
        return new ActivityTextField(field, new EditActivityViewModel(new Dictionary<string, object>()));
    }
    
    public static readonly BindableProperty ActiveFieldProperty = BindableProperty.Create(nameof(ActiveField),
        typeof(View),
        typeof(ActivityFieldControlPreview));
    
    public ActivityFieldControlPreview()
    {
        InitializeComponent();
    }

    public ResponseActivitySectionField FieldData
    {
        get => (ResponseActivitySectionField) GetValue(FieldDataProperty);
        set => SetValue(FieldDataProperty, value);
    }
    
    public View ActiveField
    {
        get => (View) GetValue(ActiveFieldProperty);
        set => SetValue(ActiveFieldProperty, value);
    }
}
