using UraniumUI.Material.Controls;

namespace Selvaro.Controls.UraniumUI;

/// <summary>The app's TimePickerField: a time field (timespan fields of an activity).</summary>
public class CustomTimePickerField : TimePickerField
{
}
