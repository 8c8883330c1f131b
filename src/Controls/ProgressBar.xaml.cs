namespace Selvaro.Controls;

/// <summary>
/// The sync progress of the tab views: ShowProgressBar, ProgressBar (0 to 1) and ProgressBarLabel
/// of their BaseListViewModel.
/// </summary>
public partial class ProgressBar : ContentView
{
    public ProgressBar()
    {
        InitializeComponent();
    }
}
