/*
 * A header view that exposes its right-hand slot for callers to fill, and a bindable hamburger
 * visibility flag.
 */
using Selvaro.Utilities;

namespace Selvaro.Controls;

public partial class HeaderControl : ContentView
{
    public HeaderControl()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Reads and replaces the content of the RightContent view, so whatever is assigned appears
    /// there.
    /// </summary>
    public View RightContentView
    {
        get => RightContent.Content;
        set => RightContent.Content = value;
    }

    /// <summary>
    /// Defaults to true, and two-way binding pushes changes back to the bound source.
    /// </summary>
    public static readonly BindableProperty IsHamburgerVisibleProperty =
        BindableProperty.Create(nameof(IsHamburgerVisible), typeof(bool), typeof(HeaderControl), defaultValue: true, defaultBindingMode: BindingMode.TwoWay);

    public bool IsHamburgerVisible
    {
        get => (bool)GetValue(IsHamburgerVisibleProperty); set => SetValue(IsHamburgerVisibleProperty, value);
    }
}
