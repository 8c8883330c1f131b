using UraniumUI.Material.Controls;

namespace Selvaro.Controls.UraniumUI;

/// <summary>The app's DatePickerField: a date field (calendar fields of an activity).</summary>
public class CustomDatePickerField : DatePickerField
{
}
