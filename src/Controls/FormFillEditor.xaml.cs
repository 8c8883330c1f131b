using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Handlers;
using System.Windows.Input;
using UraniumUI.Material.Controls;

namespace Selvaro.Controls
{
    public partial class FormFillEditor : InputField
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text),
           typeof(string), typeof(FormFillEditor), defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty RecordCommandProperty = BindableProperty.Create(nameof(RecordCommand),
           typeof(ICommand), typeof(FormFillEditor));

        public static readonly BindableProperty RecordCommandParameterProperty = BindableProperty.Create(nameof(RecordCommandParameter),
           typeof(object), typeof(FormFillEditor));

        public static readonly BindableProperty FillFormFromImageCommandProperty = BindableProperty.Create(nameof(FillFormFromImageCommand),
           typeof(ICommand), typeof(FormFillEditor));

        public static readonly BindableProperty FieldHeightRequestProperty = BindableProperty.Create(
            nameof(FieldHeightRequest), typeof(double), typeof(FormFillEditor), 40.0);

        public static readonly BindableProperty CanChangeMicVisibilityProperty = BindableProperty.Create(
            nameof(CanChangeMicVisibility), typeof(bool), typeof(LoadingMicButton), true);

        public static readonly BindableProperty IsMicButtonVisibleProperty = BindableProperty.Create(
            nameof(IsMicButtonVisible), typeof(bool), typeof(FormFillEditor), false);

        public static readonly BindableProperty IsImageFormFillingVisibleProperty = BindableProperty.Create(
            nameof(IsImageFormFillingVisible), typeof(bool), typeof(FormFillEditor), false);

        public static readonly BindableProperty ReadOnlyProperty = BindableProperty.Create(nameof(ReadOnly),
           typeof(bool), typeof(FormFillEditor), false);

        public Microsoft.Maui.Controls.View CustomAttachments
        {
            get => CustomAttachmentsView.Content;
            set => CustomAttachmentsView.Content = value;
        }

        public LoadingMicButton LoadingMicButton => loadingMicButton;

        public new string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public ICommand RecordCommand
        {
            get => (ICommand)GetValue(RecordCommandProperty);
            set => SetValue(RecordCommandProperty, value);
        }

        public object RecordCommandParameter
        {
            get => GetValue(RecordCommandParameterProperty);
            set => SetValue(RecordCommandParameterProperty, value);
        }

        public ICommand FillFormFromImageCommand
        {
            get => (ICommand)GetValue(FillFormFromImageCommandProperty);
            set => SetValue(FillFormFromImageCommandProperty, value);
        }

        public double FieldHeightRequest
        {
            get => (double)GetValue(FieldHeightRequestProperty);
            set => SetValue(FieldHeightRequestProperty, value);
        }

        public bool CanChangeMicVisibility
        {
            get => (bool)GetValue(CanChangeMicVisibilityProperty);
            set => SetValue(CanChangeMicVisibilityProperty, value);
        }

        public bool IsMicButtonVisible
        {
            get => (bool)GetValue(IsMicButtonVisibleProperty);
            set => SetValue(IsMicButtonVisibleProperty, value);
        }

        public bool IsImageFormFillingVisible
        {
            get => (bool)GetValue(IsImageFormFillingVisibleProperty);
            set => SetValue(IsImageFormFillingVisibleProperty, value);
        }

        public bool ReadOnly
        {
            get => (bool)GetValue(ReadOnlyProperty);
            set => SetValue(ReadOnlyProperty, value);
        }

        public FormFillEditor()
        {
            InitializeComponent();
#if ANDROID
            editor.HandlerChanged += (s, e) =>
            {
                if (editor.Handler is EditorHandler handler)
                {
                    handler.PlatformView.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
                }
            };
#endif
        }

        public void DisposeRecorder()
        {
            LoadingMicButton.Dispose();
        }
    }
}
