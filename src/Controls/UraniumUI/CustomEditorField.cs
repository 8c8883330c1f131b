using UraniumUI.Material.Controls;

namespace Selvaro.Controls.UraniumUI;

/// <summary>The app's EditorField: a multi-line text field (text fields of an activity).</summary>
public class CustomEditorField : EditorField
{
}
