// Stand-in for UraniumUI.Material (not served by NuGet here): only the members Selvaro calls.
using System.Collections.ObjectModel;
using InputKit.Shared.Validations;

[assembly: XmlnsDefinition("http://schemas.enisn-projects.io/dotnet/maui/uraniumui/material", "UraniumUI.Material.Controls")]

namespace UraniumUI
{
    public static class UraniumHostingExtensions
    {
        // The real library registers handlers for its platform looks; here the controls are plain MAUI views.
        public static MauiAppBuilder UseUraniumUI(this MauiAppBuilder builder) => builder;
        public static MauiAppBuilder UseUraniumUIMaterial(this MauiAppBuilder builder) => builder;
    }
}

namespace UraniumUI.Material.Controls
{
    // A titled, bordered box: [icon | title over Content | attachments, clear, validation icon],
    // with the failed validations' messages in a second row.
    [ContentProperty(nameof(Content))]
    public class InputField : Grid
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(InputField));
        public static readonly BindableProperty TitleColorProperty = BindableProperty.Create(nameof(TitleColor), typeof(Color), typeof(InputField));
        public static readonly BindableProperty TitleFontSizeProperty = BindableProperty.Create(nameof(TitleFontSize), typeof(double), typeof(InputField), 12d);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(InputField));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(InputField), 14d);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(InputField));
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(InputField));
        public static readonly BindableProperty InputBackgroundColorProperty = BindableProperty.Create(nameof(InputBackgroundColor), typeof(Color), typeof(InputField));
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(InputField),
            propertyChanged: (b, o, n) => { if (n != null) ((InputField)b).imageIcon.Value.Source = (ImageSource)n; });
        public static readonly BindableProperty HasValueProperty = BindableProperty.Create(nameof(HasValue), typeof(bool), typeof(InputField));
        public static readonly BindableProperty AllowClearProperty = BindableProperty.Create(nameof(AllowClear), typeof(bool), typeof(InputField), false);

        protected Grid rootGrid;
        protected Border border;
        protected Label labelTitle;
        protected HorizontalStackLayout endIconsContainer;
        protected Label iconClear;
        protected Lazy<Image> imageIcon;
        protected Lazy<Label> iconValidation;
        protected Lazy<Label> labelValidation;
        protected bool lastValidationState = true;
        readonly ContentView contentHost = new();

        public InputField()
        {
            rootGrid = this;
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto));
            // The title here is a fixed label stacked above the content. In UraniumUI's Material
            // InputField, the title sits inside the border as a placeholder and moves up when the
            // field gains focus or a value.
            labelTitle = new Label();
            Bind(labelTitle, Label.TextProperty, nameof(Title));
            Bind(labelTitle, Label.TextColorProperty, nameof(TitleColor));
            Bind(labelTitle, Label.FontSizeProperty, nameof(TitleFontSize));
            Bind(labelTitle, Label.FontFamilyProperty, nameof(FontFamily));
            iconClear = new Label { Text = "\u2715", VerticalOptions = LayoutOptions.Center };
            Bind(iconClear, IsVisibleProperty, nameof(AllowClear));
            iconClear.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnClearTapped) });
            endIconsContainer = new HorizontalStackLayout { Spacing = 2, Children = { iconClear } };
            var inner = new Grid { ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)) };
            inner.Add(new VerticalStackLayout { Children = { labelTitle, contentHost } }, 1, 0);
            inner.Add(endIconsContainer, 2, 0);
            border = new Border { Content = inner };
            Bind(border, Border.StrokeProperty, nameof(BorderColor));
            Bind(border, BackgroundColorProperty, nameof(InputBackgroundColor));
            this.Add(border, 0, 0);
            imageIcon = new(() => { var i = new Image { WidthRequest = 20, HeightRequest = 20 }; inner.Add(i, 0, 0); return i; });
            iconValidation = new(() => new Label { Text = "!", TextColor = Colors.Red, VerticalOptions = LayoutOptions.Center });
            labelValidation = new(() => new Label { TextColor = Colors.Red, FontSize = 12 });
            Attachments.CollectionChanged += (s, e) =>
            {
                foreach (View v in e.OldItems ?? Array.Empty<View>()) endIconsContainer.Remove(v);
                foreach (View v in e.NewItems ?? Array.Empty<View>()) endIconsContainer.Insert(endIconsContainer.Count - 1, v);
            };
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TitleColor { get => (Color)GetValue(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
        public double TitleFontSize { get => (double)GetValue(TitleFontSizeProperty); set => SetValue(TitleFontSizeProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public Color InputBackgroundColor { get => (Color)GetValue(InputBackgroundColorProperty); set => SetValue(InputBackgroundColorProperty, value); }
        public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public virtual bool HasValue { get => (bool)GetValue(HasValueProperty); set => SetValue(HasValueProperty, value); }
        public bool AllowClear { get => (bool)GetValue(AllowClearProperty); set => SetValue(AllowClearProperty, value); }

        public virtual View Content { get => contentHost.Content; set => contentHost.Content = value; }
        public ObservableCollection<View> Attachments { get; } = new();
        public List<IValidation> Validations { get; } = new();

        public bool IsValid => ValidationResults().All(r => r.Item1);

        protected virtual object GetValueForValidator() => null;

        protected IEnumerable<Tuple<bool, string>> ValidationResults()
        {
            var value = GetValueForValidator();
            return Validations.Select(v => Tuple.Create(v.Validate(value), v.Message)).ToList();
        }

        public void DisplayValidation() => CheckAndShowValidations();

        protected virtual void CheckAndShowValidations()
        {
            var failed = ValidationResults().Where(r => !r.Item1).Select(r => r.Item2).ToList();
            var isValid = failed.Count == 0;
            labelValidation.Value.Text = string.Join('\n', failed);
            if (isValid)
            {
                endIconsContainer.Remove(iconValidation.Value);
                rootGrid.Remove(labelValidation.Value);
            }
            else
            {
                if (!endIconsContainer.Contains(iconValidation.Value)) endIconsContainer.Add(iconValidation.Value);
                if (!rootGrid.Contains(labelValidation.Value)) rootGrid.Add(labelValidation.Value, 0, 1);
            }
            if (isValid != lastValidationState)
            {
                lastValidationState = isValid;
                OnPropertyChanged(nameof(IsValid));
            }
        }

        // Called when the field's value changes: shows or clears the validation messages.
        protected void ValueChanged()
        {
            if (Validations.Count > 0) CheckAndShowValidations();
        }

        protected virtual void OnClearTapped() { }

        protected void Bind(BindableObject target, BindableProperty property, string path, BindingMode mode = BindingMode.OneWay)
            => target.SetBinding(property, new Binding(path, mode, source: this));
    }
}
