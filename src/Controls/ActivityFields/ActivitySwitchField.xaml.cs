/*
 * A grid control that displays one activity section field, set as its binding context, and keeps
 * its inner switch in step with a bindable boolean, whether that value arrives through the
 * property setter or through the bindable property system.
 */
namespace Selvaro.Controls.ActivityFields;

public partial class ActivitySwitchField : Grid {

    public static readonly BindableProperty IsToggledProperty =
            BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(FormFillEditor),
                default(bool),
                BindingMode.OneWay,
                propertyChanged: OnToggledChanged);

    public bool IsToggled
    {
        get => (bool)GetValue(IsToggledProperty);
        set { SetValue(IsToggledProperty, value); ValueSwitch.IsToggled = value; } // also when unchanged here: the switch follows the field
    }

    public ActivitySwitchField(Model.API.FetchActivityDetailApiModel.ResponseActivitySectionField field) {
        InitializeComponent();
        BindingContext = field;
    }

    static void OnToggledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not ActivitySwitchField field) return;
        // Bindings call SetValue directly and skip the property setter, so this callback is what
        // updates the switch in that case.
        field.ValueSwitch.IsToggled = (bool)newValue;
    }
}
