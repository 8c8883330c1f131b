using CommunityToolkit.Maui.Views;

namespace Selvaro.Views;

/// <summary>
/// Asks which extracted values to bind to fields: a coloured header per section, then a check box
/// per value with the names of the fields it fits (two to a row when paired). OK closes with true,
/// Cancel with false; <see cref="Dismissed"/> reports that result.
/// </summary>
public class BindNlpFieldsPage : Popup
{
    public record CheckboxGroup(string SectionId, List<CheckBox> Checkboxes);

    public BindFieldsGrid DynamicColumn { get; } = new();

    /// <summary>The popup itself: this app shows it without a modal page of its own.</summary>
    public BindNlpFieldsPage PageModal => this;

    public event EventHandler<object?>? Dismissed;

    readonly HashSet<string> sectionsAdded = [];
    readonly List<CheckboxGroup> groups = [];
    View? previousField, lastField;

    public BindNlpFieldsPage()
    {
        Button cancel = new() { Text = AppResources.Cancel }, ok = new() { Text = AppResources.Ok };
        cancel.Clicked += async (_, _) => await DismissAsync(false);
        ok.Clicked += async (_, _) => await DismissAsync(true);
        Grid buttons = new() { ColumnDefinitions = [new(GridLength.Star), new(GridLength.Star)], ColumnSpacing = 10 };
        buttons.Add(cancel, 0);
        buttons.Add(ok, 1);
        Content = new VerticalStackLayout { Padding = 10, Spacing = 10, Children = { new ScrollView { Content = DynamicColumn, MaximumHeightRequest = 500 }, buttons } };
    }

    async Task DismissAsync(bool result)
    {
        await CloseAsync(result);
        Dismissed?.Invoke(this, result);
    }

    // There is no page animation to turn off.
    public void SetDismissWithPopAnimation(bool animate) { }

    public void SetDismissWithDismissAnimation(bool animate) { }

    /// <summary>A light background and a darker border of one hue per section.</summary>
    public (Color bgColor, Color borderColor) GenerateColorForSection(string sectionId)
    {
        float hue = (sectionId ?? string.Empty).Sum(c => c) % 360 / 360f;
        return (Color.FromHsla(hue, 0.5f, 0.8f), Color.FromHsla(hue, 0.5f, 0.4f));
    }

    /// <summary>True once the section's header is there; the first call for a section starts its header row.</summary>
    public bool hasAddedSectionSeparator(string sectionId)
    {
        if (!sectionsAdded.Add(sectionId ?? string.Empty))
            return true;
        DynamicColumn.StartRow();
        return false;
    }

    public void AddGroupedBindField(string fieldNames, string value, List<string> fieldIds, string sectionId, Color bgColor, Color borderColor)
    {
        CheckBox box = new() { IsChecked = true, ClassId = string.Join(",", fieldIds) };
        Border field = new()
        {
            BackgroundColor = bgColor,
            Stroke = borderColor,
            Padding = 5,
            Content = new HorizontalStackLayout { box, new Label { Text = $"{fieldNames}: {value}", TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center } }
        };
        DynamicColumn.StartRow();
        DynamicColumn.Add(field, 0);
        (groups.FirstOrDefault(g => g.SectionId == sectionId) ?? AddGroup(sectionId)).Checkboxes.Add(box);
        (previousField, lastField) = (lastField, field);
    }

    CheckboxGroup AddGroup(string sectionId)
    {
        CheckboxGroup group = new(sectionId, []);
        groups.Add(group);
        return group;
    }

    /// <summary>Moves the last field next to the one before it.</summary>
    public void TryPairLastTwo()
    {
        if (previousField is null || lastField is null || Grid.GetRow(previousField) == Grid.GetRow(lastField))
            return;
        Grid.SetColumnSpan(previousField, 1);
        Grid.SetColumnSpan(lastField, 1);
        Grid.SetColumn(lastField, 1);
        Grid.SetRow(lastField, Grid.GetRow(previousField));
        DynamicColumn.RowDefinitions.RemoveAt(DynamicColumn.RowDefinitions.Count - 1);
    }

    public List<CheckboxGroup> GetCheckboxGroups() => groups;

    /// <summary>Two columns; views are added to the current row, spanning both columns.</summary>
    public class BindFieldsGrid : Grid
    {
        public BindFieldsGrid()
        {
            ColumnDefinitions = [new(GridLength.Star), new(GridLength.Star)];
            ColumnSpacing = 5;
            RowSpacing = 5;
        }

        public void StartRow() => RowDefinitions.Add(new(GridLength.Auto));

        public void Add(View view, int column = 0, int row = 0)
        {
            Grid.SetColumnSpan(view, 2);
            Children.Add(view);
            Grid.SetColumn(view, column);
            Grid.SetRow(view, Math.Max(0, RowDefinitions.Count - 1) + row);
        }
    }
}
