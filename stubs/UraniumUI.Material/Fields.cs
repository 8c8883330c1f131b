// Stand-in for UraniumUI.Material (not served by NuGet here): only the members Selvaro calls.
using System.Windows.Input;

namespace UraniumUI.Material.Controls
{
    // Each field wraps a plain MAUI control whose value is bound two ways to the field's own.
    public class TextField : InputField
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextField), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((TextField)b).OnTextChanged((string)o, (string)n));
        public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(TextField), Keyboard.Default);
        public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(TextField), int.MaxValue);
        public static readonly BindableProperty ReturnTypeProperty = BindableProperty.Create(nameof(ReturnType), typeof(ReturnType), typeof(TextField), ReturnType.Default);

        readonly Entry entryView = new();

        public TextField()
        {
            Bind(entryView, Entry.TextProperty, nameof(Text), BindingMode.TwoWay);
            Bind(entryView, Entry.KeyboardProperty, nameof(Keyboard));
            Bind(entryView, Entry.MaxLengthProperty, nameof(MaxLength));
            Bind(entryView, Entry.ReturnTypeProperty, nameof(ReturnType));
            Bind(entryView, Entry.TextColorProperty, nameof(TextColor));
            Bind(entryView, Entry.FontSizeProperty, nameof(FontSize));
            Bind(entryView, Entry.FontFamilyProperty, nameof(FontFamily));
            Content = entryView;
        }

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public ReturnType ReturnType { get => (ReturnType)GetValue(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public override bool HasValue { get => !string.IsNullOrEmpty(Text); set { } }

        protected virtual void OnTextChanged(string oldValue, string newValue)
        {
            TextChanged?.Invoke(this, new TextChangedEventArgs(oldValue, newValue));
            ValueChanged();
        }

        protected override object GetValueForValidator() => Text;
        protected override void OnClearTapped() => Text = string.Empty;
    }

    public class EditorField : InputField
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(EditorField), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((EditorField)b).OnTextChanged((string)o, (string)n));
        public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(EditorField), int.MaxValue);

        public Editor EditorView { get; } = new() { AutoSize = EditorAutoSizeOption.TextChanges };

        public EditorField()
        {
            Bind(EditorView, Editor.TextProperty, nameof(Text), BindingMode.TwoWay);
            Bind(EditorView, Editor.MaxLengthProperty, nameof(MaxLength));
            Bind(EditorView, Editor.TextColorProperty, nameof(TextColor));
            Bind(EditorView, Editor.FontSizeProperty, nameof(FontSize));
            Bind(EditorView, Editor.FontFamilyProperty, nameof(FontFamily));
            Content = EditorView;
        }

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public override bool HasValue { get => !string.IsNullOrEmpty(Text); set { } }

        protected virtual void OnTextChanged(string oldValue, string newValue)
        {
            TextChanged?.Invoke(this, new TextChangedEventArgs(oldValue, newValue));
            ValueChanged();
        }

        protected override object GetValueForValidator() => Text;
        protected override void OnClearTapped() => Text = string.Empty;
    }

    public class DatePickerField : InputField
    {
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatePickerField), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((DatePickerField)b).OnDateChanged());
        public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(string), typeof(DatePickerField), "d");

        readonly DatePicker datePickerView = new();

        public DatePickerField()
        {
            Bind(datePickerView, DatePicker.DateProperty, nameof(Date), BindingMode.TwoWay);
            Bind(datePickerView, DatePicker.FormatProperty, nameof(Format));
            Bind(datePickerView, DatePicker.TextColorProperty, nameof(TextColor));
            Bind(datePickerView, DatePicker.FontSizeProperty, nameof(FontSize));
            Bind(datePickerView, DatePicker.FontFamilyProperty, nameof(FontFamily));
            Content = datePickerView;
        }

        public DateTime? Date { get => (DateTime?)GetValue(DateProperty); set => SetValue(DateProperty, value); }
        public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }

        public override bool HasValue { get => Date != null; set { } }

        protected virtual void OnDateChanged() => ValueChanged();
        protected override object GetValueForValidator() => Date;
        protected override void OnClearTapped() => Date = null;
    }

    public class TimePickerField : InputField
    {
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan?), typeof(TimePickerField), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((TimePickerField)b).OnTimeChanged());
        public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(string), typeof(TimePickerField), "t");

        readonly TimePicker timePickerView = new();

        public TimePickerField()
        {
            Bind(timePickerView, TimePicker.TimeProperty, nameof(Time), BindingMode.TwoWay);
            Bind(timePickerView, TimePicker.FormatProperty, nameof(Format));
            Bind(timePickerView, TimePicker.TextColorProperty, nameof(TextColor));
            Bind(timePickerView, TimePicker.FontSizeProperty, nameof(FontSize));
            Bind(timePickerView, TimePicker.FontFamilyProperty, nameof(FontFamily));
            Content = timePickerView;
        }

        public TimeSpan? Time { get => (TimeSpan?)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }
        public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }

        public override bool HasValue { get => Time != null; set { } }

        protected virtual void OnTimeChanged() => ValueChanged();
        protected override object GetValueForValidator() => Time;
        protected override void OnClearTapped() => Time = null;
    }

    // SelectedItem is the field's own; the Picker's index follows it, and a choice made on the
    // Picker sets it and runs SelectedValueChangedCommand with the new item.
    public class PickerField : InputField
    {
        /// <summary>
        /// UraniumUI's PickerField takes its choices from ItemsSource. Here the choices are the
        /// inner Picker's own strings, and SelectedItem is matched to them by its ToString text. So
        /// a non-null SelectedItem whose text is not among Items leaves the Picker's index where it
        /// was, while null clears the index to -1.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(PickerField), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((PickerField)b).OnSelectedItemChanged());
        public static readonly BindableProperty SelectedValueChangedCommandProperty = BindableProperty.Create("SelectedValueChangedCommand", typeof(ICommand), typeof(PickerField));

        public Picker PickerView { get; } = new();

        public PickerField()
        {
            Bind(PickerView, Picker.TextColorProperty, nameof(TextColor));
            Bind(PickerView, Picker.FontSizeProperty, nameof(FontSize));
            Bind(PickerView, Picker.FontFamilyProperty, nameof(FontFamily));
            PickerView.SelectedIndexChanged += (s, e) =>
            {
                if (PickerView.SelectedIndex >= 0)
                    SelectedItem = Items[PickerView.SelectedIndex];
            };
            ((System.Collections.Specialized.INotifyCollectionChanged)PickerView.Items).CollectionChanged += (s, e) => SyncIndex();
            Content = PickerView;
        }

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IList<string> Items => PickerView.Items;

        public override bool HasValue { get => SelectedItem != null; set { } }

        void SyncIndex()
        {
            var index = SelectedItem == null ? -1 : Items.IndexOf(SelectedItem.ToString());
            if (index >= 0 || SelectedItem == null)
                PickerView.SelectedIndex = index;
        }

        void OnSelectedItemChanged()
        {
            SyncIndex();
            ValueChanged();
            if (GetValue(SelectedValueChangedCommandProperty) is ICommand command && command.CanExecute(SelectedItem))
                command.Execute(SelectedItem);
        }

        protected override object GetValueForValidator() => SelectedItem;
        protected override void OnClearTapped() => SelectedItem = null;
    }

    public class CheckBox : InputKit.Shared.Controls.CheckBox { }

    // A bordered, tappable box around any content.
    public class ButtonView : Border
    {
        public static readonly BindableProperty TappedCommandProperty = BindableProperty.Create(nameof(TappedCommand), typeof(ICommand), typeof(ButtonView));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ButtonView));

        public ButtonView() => GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            if (TappedCommand?.CanExecute(CommandParameter) == true) TappedCommand.Execute(CommandParameter);
        }) });

        public ICommand TappedCommand { get => (ICommand)GetValue(TappedCommandProperty); set => SetValue(TappedCommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    }
}
