using UraniumUI.Material.Controls;

namespace Selvaro.Controls.UraniumUI;

/// <summary>The app's TextField: a text field (sign-in, searches, integer fields).</summary>
public class CustomTextField : TextField
{
}
