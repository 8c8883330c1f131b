// Stand-in for CommunityToolkit.Maui (not served by NuGet here): only the members Selvaro calls.
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors
{
    // Nothing is drawn on this device, so the tint is only kept.
    public class IconTintColorBehavior : Behavior<View>
    {
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(IconTintColorBehavior));
        public Color TintColor { get => (Color)GetValue(TintColorProperty); set => SetValue(TintColorProperty, value); }
    }

    // A tap on the element runs Command; a host presses long by running LongPressCommand.
    public class TouchBehavior : Behavior<View>
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TouchBehavior));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TouchBehavior));
        public static readonly BindableProperty LongPressCommandProperty = BindableProperty.Create(nameof(LongPressCommand), typeof(ICommand), typeof(TouchBehavior));
        /// <summary>
        /// LongPressDuration is only stored in this stub and nothing here reads it, unlike the
        /// toolkit's TouchBehavior, which times a press with it before running LongPressCommand.
        /// </summary>
        public static readonly BindableProperty LongPressDurationProperty = BindableProperty.Create(nameof(LongPressDuration), typeof(int), typeof(TouchBehavior), 500);
        TapGestureRecognizer tap;

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ICommand LongPressCommand { get => (ICommand)GetValue(LongPressCommandProperty); set => SetValue(LongPressCommandProperty, value); }
        public int LongPressDuration { get => (int)GetValue(LongPressDurationProperty); set => SetValue(LongPressDurationProperty, value); }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            // Only a tap reaches Command here; the toolkit's behavior follows the touch itself,
            // with pressed and hover states.
            tap = new TapGestureRecognizer { Command = new Command(() => { if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter); }) };
            bindable.GestureRecognizers.Add(tap);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            bindable.GestureRecognizers.Remove(tap);
            base.OnDetachingFrom(bindable);
        }
    }
}
