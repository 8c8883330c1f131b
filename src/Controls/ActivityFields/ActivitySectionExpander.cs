/*
 * A collapsible activity section built on the toolkit's Expander. The constructor places a
 * two-column Grid in Header, with the chevron in the Auto column, and a padded vertical stack in
 * Content. Callers then add the title with AddTitle, which goes into the Star column, and add
 * fields with AddContent. The chevron glyph follows IsExpanded: it is set once at construction and
 * again on each later change.
 */
using CommunityToolkit.Maui.Views;

namespace Selvaro.Controls.ActivityFields;

/// <summary>A section of the activity: its title in the header (a Grid, highlighted with high-contrast titles), its fields below.</summary>
public class ActivitySectionExpander : Expander
{
    readonly Grid header = new() { ColumnDefinitions = [new(GridLength.Star), new(GridLength.Auto)], Padding = new Thickness(10, 8) };
    readonly Label chevron = new() { FontFamily = "MaterialSharpFilled", FontSize = 24, VerticalOptions = LayoutOptions.Center };
    readonly VerticalStackLayout content = new() { Padding = new Thickness(10, 5, 10, 10), Spacing = 10 };

    public ActivitySectionExpander()
    {
        // The setting is read once, when the section is built, so this header keeps whichever
        // background it got here.
        header.BackgroundColor = App.HighContrastSectionTitles ? (Color)App.Colours["TitleHighlight"] : Colors.Transparent;
        header.Add(chevron, 1);
        Header = header;
        Content = content;
        // OnPropertyChanged only reacts to later changes, so the starting glyph has to be set
        // here.
        chevron.Text = IsExpanded ? "\uE5CE" : "\uE5CF";
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(IsExpanded))
            chevron.Text = IsExpanded ? "\uE5CE" : "\uE5CF"; // expand_less, expand_more
    }

    public void AddTitle(string title)
    {
        Label label = new() { Text = title, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        // A dynamic resource lets the title's size follow later changes to TitleFontSize.
        label.SetDynamicResource(Label.FontSizeProperty, "TitleFontSize");
        label.SetDynamicResource(Label.FontFamilyProperty, "DefaultFont");
        SemanticProperties.SetHeadingLevel(label, SemanticHeadingLevel.Level2);
        header.Add(label, 0);
    }

    public void AddContent(View view) => content.Add(view);
}
