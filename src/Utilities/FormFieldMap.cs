namespace Selvaro.Utilities;

/// <summary>A field of the open activity in the "change fields" popup: shown or hidden, and matched by its search.</summary>
public partial class FormFieldMap(string id, string name, bool isVisible) : ObservableObject
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    [ObservableProperty]
    bool isVisible = isVisible;

    [ObservableProperty]
    bool show = true;
}
