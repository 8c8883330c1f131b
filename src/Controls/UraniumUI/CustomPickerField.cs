using UraniumUI.Material.Controls;

namespace Selvaro.Controls.UraniumUI;

/// <summary>The app's PickerField (the settings' font picker).</summary>
public class CustomPickerField : PickerField
{
    /// <summary>Lays the field out again, so its outline fits a title whose text has changed (a new language).</summary>
    public void RefreshBorder() => InvalidateMeasure();
}
