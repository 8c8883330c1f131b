namespace Selvaro.Controls;

/// <summary>
/// The search panel of the Activities and Evaluations tabs; it binds to their BaseListViewModel.
/// </summary>
public partial class SearchActivitiesControl : ContentView
{
    public SearchActivitiesControl()
    {
        InitializeComponent();
        // "Show" keeps only drafts, "Hide" only the others (BaseListViewModel.Drafts).
        draftsPicker.ItemsSource = new[] { AppResources.Show, AppResources.Hide };
        DeviceDisplay.MainDisplayInfoChanged += (_, _) => OnOrientationChanged();
        OnOrientationChanged();
    }

    public void OnOrientationChanged()
    {
        int columns = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape ? 4 : 2;
        grdFilters.ColumnDefinitions.Clear();
        for (int i = 0; i < columns; i++)
            grdFilters.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        View[] cells = [startDateView, endDateView, draftsView, statusView];
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetRow(cells[i], i / columns);
            Grid.SetColumn(cells[i], i % columns);
        }
    }
}
