// Stand-in for MemoryToolkit.Maui (not served by NuGet here): only the members Selvaro calls.
// The library only frees memory of pages that leave; here the settings are just kept.
namespace MemoryToolkit.Maui;

public static class TearDownBehavior
{
    public static readonly BindableProperty CascadeProperty = BindableProperty.CreateAttached("Cascade", typeof(bool), typeof(TearDownBehavior), false);
    public static readonly BindableProperty SuppressProperty = BindableProperty.CreateAttached("Suppress", typeof(bool), typeof(TearDownBehavior), false);

    public static bool GetCascade(BindableObject view) => (bool)view.GetValue(CascadeProperty);
    public static void SetCascade(BindableObject view, bool value) => view.SetValue(CascadeProperty, value);
    public static bool GetSuppress(BindableObject view) => (bool)view.GetValue(SuppressProperty);
    public static void SetSuppress(BindableObject view, bool value) => view.SetValue(SuppressProperty, value);
}
