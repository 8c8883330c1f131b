// Stand-in for InputKit.Maui (not served by NuGet here): only the members Selvaro calls.
using System.Windows.Input;

namespace InputKit.Shared.Validations
{
    public interface IValidation
    {
        string Message { get; }
        bool Validate(object value);
    }

    public class MinValueValidation : IValidation
    {
        public double MinValue { get; set; }
        public string Message { get; set; } = "The value is too small.";
        public bool Validate(object value) => value == null || !double.TryParse(value.ToString(), out var d) || d >= MinValue;
    }

    public class MaxValueValidation : IValidation
    {
        public double MaxValue { get; set; } = double.MaxValue;
        public string Message { get; set; } = "The value is too big.";
        public bool Validate(object value) => value == null || !double.TryParse(value.ToString(), out var d) || d <= MaxValue;
    }
}

namespace InputKit.Shared.Controls
{
    // A MAUI CheckBox and its text. A tap on the control, or the user ticking the box, toggles
    // IsChecked and runs CheckChangedCommand; setting IsChecked from code or a binding runs nothing.
    public class CheckBox : ContentView
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CheckBox));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(CheckBox));
        public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create(nameof(TextFontSize), typeof(double), typeof(CheckBox), 14d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(CheckBox));
        public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(CheckBox), LineBreakMode.WordWrap);
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBox));
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(CheckBox));
        public static readonly BindableProperty CheckChangedCommandProperty = BindableProperty.Create(nameof(CheckChangedCommand), typeof(ICommand), typeof(CheckBox));

        public CheckBox()
        {
            var box = new Microsoft.Maui.Controls.CheckBox();
            box.SetBinding(Microsoft.Maui.Controls.CheckBox.IsCheckedProperty, new Binding(nameof(IsChecked), BindingMode.OneWay, source: this));
            box.SetBinding(Microsoft.Maui.Controls.CheckBox.ColorProperty, new Binding(nameof(Color), source: this));
            box.CheckedChanged += (s, e) => { if (e.Value != IsChecked) Toggle(); };
            var label = new Label { VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            label.SetBinding(Label.TextColorProperty, new Binding(nameof(TextColor), source: this));
            label.SetBinding(Label.FontSizeProperty, new Binding(nameof(TextFontSize), source: this));
            label.SetBinding(Label.FontFamilyProperty, new Binding(nameof(FontFamily), source: this));
            label.SetBinding(Label.LineBreakModeProperty, new Binding(nameof(LineBreakMode), source: this));
            Content = new HorizontalStackLayout { Spacing = 5, Children = { box, label } };
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(Toggle) });
        }

        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double TextFontSize { get => (double)GetValue(TextFontSizeProperty); set => SetValue(TextFontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public ICommand CheckChangedCommand { get => (ICommand)GetValue(CheckChangedCommandProperty); set => SetValue(CheckChangedCommandProperty, value); }

        void Toggle()
        {
            if (!IsEnabled)
                return;
            IsChecked = !IsChecked;
            if (CheckChangedCommand?.CanExecute(IsChecked) == true)
                CheckChangedCommand.Execute(IsChecked);
        }
    }
}
