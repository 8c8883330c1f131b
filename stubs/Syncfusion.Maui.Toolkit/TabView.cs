// Stand-in for Syncfusion.Maui.Toolkit (not served by NuGet here): only the members Selvaro calls.
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.Toolkit.Hosting
{
    public static class SyncfusionHostingExtensions
    {
        /// <summary>
        /// Syncfusion's ConfigureSyncfusionToolkit registers the toolkit's handlers. This stub
        /// returns the builder unchanged, and the tab controls below are made only of plain MAUI
        /// views.
        /// </summary>
        public static MauiAppBuilder ConfigureSyncfusionToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace Syncfusion.Maui.Toolkit.TabView
{
    /// <summary>
    /// Syncfusion's TabBarPlacement also has Bottom; this enum has only Top.
    /// </summary>
    public enum TabBarPlacement { Top }

    public class TabSelectionChangedEventArgs : EventArgs
    {
        public int NewIndex { get; init; }
    }

    // A tab header: a button showing Header and ImageSource; tapping it selects the tab.
    // Its Content is shown by the SfTabView while the tab is selected.
    [ContentProperty(nameof(Content))]
    public class SfTabItem : Button
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(string), typeof(SfTabItem),
            propertyChanged: (b, o, n) => ((SfTabItem)b).Text = (string)n);
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(SfTabItem),
            propertyChanged: (b, o, n) => ((SfTabItem)b).Owner?.Rebuild());
        /// <summary>
        /// ImageTextSpacing is stored but never applied here, so it does not change the gap between
        /// the button's image and text, whereas in Syncfusion it sets the space between a tab's
        /// image and header.
        /// </summary>
        public static readonly BindableProperty ImageTextSpacingProperty = BindableProperty.Create(nameof(ImageTextSpacing), typeof(double), typeof(SfTabItem), 10d);

        public SfTabItem() => Clicked += (s, e) => { if (Owner != null) Owner.SelectedIndex = Owner.Items.IndexOf(this); };

        public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public double ImageTextSpacing { get => (double)GetValue(ImageTextSpacingProperty); set => SetValue(ImageTextSpacingProperty, value); }
        internal bool IsSelected { get; set; }
        internal SfTabView Owner { get; set; }

        // Keeps the "Selected" visual state over the button's own Normal/Focused states.
        protected override void ChangeVisualState()
        {
            base.ChangeVisualState();
            if (IsSelected)
                VisualStateManager.GoToState(this, "Selected");
        }
    }

    // Tab bar on top and every tab's Content below it, only the selected one visible.
    [ContentProperty(nameof(Items))]
    public class SfTabView : ContentView
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfTabView), 0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfTabView)b).OnSelectedIndexChanged((int)n));
        /// <summary>
        /// TabBarPlacement, IndicatorBackground, ContentTransitionDuration and
        /// FontAutoScalingEnabled are stored but never read in this stub. The bar always sits on
        /// top, no selection indicator is drawn, and content switches at once. Syncfusion's
        /// SfTabView instead draws an indicator in IndicatorBackground and animates the change over
        /// ContentTransitionDuration.
        /// </summary>
        public static readonly BindableProperty TabBarPlacementProperty = BindableProperty.Create(nameof(TabBarPlacement), typeof(TabBarPlacement), typeof(SfTabView), TabBarPlacement.Top);
        public static readonly BindableProperty TabBarHeightProperty = BindableProperty.Create(nameof(TabBarHeight), typeof(double), typeof(SfTabView), 48d);
        public static readonly BindableProperty IndicatorBackgroundProperty = BindableProperty.Create(nameof(IndicatorBackground), typeof(Brush), typeof(SfTabView));
        public static readonly BindableProperty ContentTransitionDurationProperty = BindableProperty.Create(nameof(ContentTransitionDuration), typeof(double), typeof(SfTabView), 100d);
        public static readonly BindableProperty FontAutoScalingEnabledProperty = BindableProperty.Create(nameof(FontAutoScalingEnabled), typeof(bool), typeof(SfTabView), false);

        readonly HorizontalStackLayout bar = new();
        readonly Grid body = new();

        public SfTabView()
        {
            bar.SetBinding(HeightRequestProperty, new Binding(nameof(TabBarHeight), source: this));
            Content = new Grid { RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)), Children = { bar, body } };
            Grid.SetRow(body, 1);
            Items.CollectionChanged += (s, e) => Rebuild();
        }

        public ObservableCollection<SfTabItem> Items { get; } = new();
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public TabBarPlacement TabBarPlacement { get => (TabBarPlacement)GetValue(TabBarPlacementProperty); set => SetValue(TabBarPlacementProperty, value); }
        public double TabBarHeight { get => (double)GetValue(TabBarHeightProperty); set => SetValue(TabBarHeightProperty, value); }
        public Brush IndicatorBackground { get => (Brush)GetValue(IndicatorBackgroundProperty); set => SetValue(IndicatorBackgroundProperty, value); }
        public double ContentTransitionDuration { get => (double)GetValue(ContentTransitionDurationProperty); set => SetValue(ContentTransitionDurationProperty, value); }
        public bool FontAutoScalingEnabled { get => (bool)GetValue(FontAutoScalingEnabledProperty); set => SetValue(FontAutoScalingEnabledProperty, value); }

        public event EventHandler<TabSelectionChangedEventArgs> SelectionChanged;

        internal void Rebuild()
        {
            bar.Clear();
            body.Clear();
            foreach (var item in Items)
            {
                item.Owner = this;
                bar.Add(item);
                if (item.Content != null)
                    body.Add(item.Content);
            }
            ShowSelected();
        }

        void ShowSelected()
        {
            for (var i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                item.IsSelected = i == SelectedIndex;
                if (item.Content != null)
                    item.Content.IsVisible = item.IsSelected;
                VisualStateManager.GoToState(item, item.IsSelected ? "Selected" : "Normal");
            }
        }

        void OnSelectedIndexChanged(int newIndex)
        {
            ShowSelected();
            SelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs { NewIndex = newIndex });
        }
    }
}

// These namespaces only exist because src has `using` lines for them; nothing in them is used.
namespace Syncfusion.Maui.Toolkit.Carousel { internal static class Anchor { } }
namespace Syncfusion.Maui.Toolkit.Graphics.Internals { internal static class Anchor { } }
namespace Syncfusion.Maui.Toolkit.Popup { internal static class Anchor { } }
