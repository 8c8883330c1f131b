/*
 * A scale field: a slider whose positions 0 to count−1 stand for the items of the field's list,
 * with the chosen item's hint shown below it. The constructor binds the title and hint to the
 * field, then starts LoadAsync without awaiting it. LoadAsync fetches the item count and the
 * chosen item's position, then sets the range and value on the main thread. Only after that does
 * it hook the view model's SliderValueChanged, so placing the initial value does not raise that
 * handler.
 */
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.ViewModel;

namespace Selvaro.Controls.ActivityFields;

/// <summary>A scale: a slider over the items of the field's list (in whole steps), the chosen item's name below it.</summary>
public class ActivitySliderField : VerticalStackLayout, IFieldWithTitle
{
    /// <summary>
    /// Maximum 1 is a placeholder until LoadAsync sets the real range.
    /// </summary>
    readonly Slider slider = new() { Minimum = 0, Maximum = 1 };

    public Label LabelTitle { get; } = new();

    public ActivitySliderField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        BindingContext = field;
        field.fieldValue?.listValue?.AddSelectPlaceholderIfNeeded();
        LabelTitle.SetBinding(Label.TextProperty, nameof(field.name));
        LabelTitle.SetDynamicResource(Label.FontSizeProperty, "TitleFontSize");
        SemanticProperties.SetDescription(slider, field.name);
        Label itemName = new() { HorizontalOptions = LayoutOptions.Center };
        itemName.SetBinding(Label.TextProperty, "fieldValue.listValue.value[0].hint");
        Add(LabelTitle);
        Add(slider);
        Add(itemName);
        // The task is discarded; LoadAsync catches and logs its own exceptions.
        _ = LoadAsync(field, vm);
    }

    async Task LoadAsync(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        try
        {
            string formId = vm.responseActivity?.form?.Id ?? string.Empty;
            // Missing form or list ids become empty strings rather than nulls for the view model
            // calls.
            string listId = field.fieldValue?.listValue?.listRef?.id ?? string.Empty;
            double max = await vm.GetSliderMaxValueAsync(formId, listId);
            string? chosenId = field.fieldValue?.listValue?.value.FirstOrDefault()?.id;
            int index = (await vm.BackGroundServicesCaller.GetAllListItems(formId, listId)).FindIndex(x => x.ItemID == chosenId);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Positions run from 0 to count−1, so 5 items give Maximum 4; with 0 or 1 item,
                // max−1 drops to 0 or below, and Max keeps Maximum at 1, above Minimum 0.
                slider.Maximum = Math.Max(1, max - 1); // the last item's position
                // FindIndex returns −1 when nothing is chosen or the id is not in the list; in
                // that case the slider rests on position 0.
                slider.Value = Math.Max(0, index);
                slider.ValueChanged += vm.SliderValueChanged;
            });
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    public void SetValue(double value) => slider.Value = value;
}
