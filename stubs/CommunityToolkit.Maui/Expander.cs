// Stand-in for CommunityToolkit.Maui (not served by NuGet here): only the members Selvaro calls.
namespace CommunityToolkit.Maui.Core
{
    /// <summary>
    /// Only Down exists in this stub; the toolkit's enum also has Up.
    /// </summary>
    public enum ExpandDirection { Down }

    public class ExpandedChangedEventArgs(bool isExpanded) : EventArgs
    {
        public bool IsExpanded { get; } = isExpanded;
    }
}

namespace CommunityToolkit.Maui.Views
{
    using CommunityToolkit.Maui.Core;

    // Header always shown; tapping it toggles IsExpanded, which shows or hides Content.
    [ContentProperty(nameof(Content))]
    public class Expander : VerticalStackLayout
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), propertyChanged: Rebuild);
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander), propertyChanged: Rebuild);
        /// <summary>
        /// Direction is kept but never read, so the header always stays above Content, whereas the
        /// toolkit places it by this value.
        /// </summary>
        public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(ExpandDirection), typeof(Expander), ExpandDirection.Down);
        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Expander)b).OnExpandedChanged());

        readonly TapGestureRecognizer headerTap;

        public Expander() => headerTap = new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) };

        public View Header { get => (View)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ExpandDirection Direction { get => (ExpandDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

        public event EventHandler<ExpandedChangedEventArgs> ExpandedChanged;

        static void Rebuild(BindableObject b, object oldValue, object newValue)
        {
            var e = (Expander)b;
            (oldValue as View)?.GestureRecognizers.Remove(e.headerTap);
            e.Children.Clear();
            if (e.Header != null)
            {
                if (!e.Header.GestureRecognizers.Contains(e.headerTap))
                    e.Header.GestureRecognizers.Add(e.headerTap);
                e.Children.Add(e.Header);
            }
            if (e.Content != null)
            {
                e.Content.IsVisible = e.IsExpanded;
                e.Children.Add(e.Content);
            }
        }

        void OnExpandedChanged()
        {
            if (Content != null)
                Content.IsVisible = IsExpanded;
            ExpandedChanged?.Invoke(this, new ExpandedChangedEventArgs(IsExpanded));
        }
    }
}
