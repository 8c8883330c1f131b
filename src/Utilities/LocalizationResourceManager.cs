using System.ComponentModel;
using System.Globalization;
using Selvaro.Resx;

namespace Selvaro.Utilities;

/// <summary>
/// Serves AppResources by name in the current culture. SetCulture raises PropertyChanged for the
/// indexer, so every binding made by TranslateExtension reads its text again.
/// </summary>
public class LocalizationResourceManager : INotifyPropertyChanged
{
    public static LocalizationResourceManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string name] => AppResources.ResourceManager.GetString(name, AppResources.Culture) ?? name;

    public void SetCulture(CultureInfo culture)
    {
        AppResources.Culture = culture;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}

/// <summary>
/// {utilities:Translate Name=Key}: a one-way binding to the key's text that follows language changes.
/// </summary>
[ContentProperty(nameof(Name))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Name { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Name}]", BindingMode.OneWay, source: LocalizationResourceManager.Instance);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
