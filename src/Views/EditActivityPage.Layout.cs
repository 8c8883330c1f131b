using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using MemoryToolkit.Maui;
using Microsoft.Maui.Controls.Xaml;
using Plugin.Firebase.Analytics;
using Plugin.Firebase.Crashlytics;
using Selvaro.Controls;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;

namespace Selvaro.Views;

public partial class EditActivityPage : ContentPage
{
    private Button MoreButton = null!;
    private FormFillEditor formFillEditor = null!;
    private Expander ExpNLP = null!;
    private Button BtnFillForm = null!;
    private ScrollView MainScrollView = null!;
    private VerticalStackLayout MainContent = null!;

    public EditActivityPage()
    {
        try
        {
            InitializeComponent();
            
            CrossFirebaseAnalytics.Current.LogEvent(AppResources.PageLoaded, new Dictionary<string, object>
            {
                { "screen_name", Title! },
                { "screen_class", GetType().Name }
            });
        }
        catch (Exception exInitialization)
        {
            #if RELEASE
            CrossFirebaseCrashlytics.Current.RecordException(exInitialization);
            #endif
            return;
        }
    }

    private void InitializeComponent()
    {
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this, true);
        SetValue(TearDownBehavior.CascadeProperty, true);
        this.SetAppThemeColor(BackgroundColorProperty, (Color)FindResource("White"), (Color)FindResource("Gray900"));
        HideSoftInputOnTapped = true;
        NavigationPage.SetHasNavigationBar(this, false);
        Shell.SetTabBarIsVisible(this, false);

        var header = new HeaderControl();
        header.SetValue(HeaderControl.IsHamburgerVisibleProperty, false);

        var actions = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.End, Spacing = 5 };
        Grid.SetColumn(actions, 1);
        actions.SetBinding(IsVisibleProperty, "IsActionVisible");

        var saveButton = new Button
        {
            FontFamily = "MaterialRoundedFilled",
            Style = (Style)FindResource("IconButton"),
            Text = "\uE161"
        };
        saveButton.SetBinding(Button.CommandProperty, "SaveCommand");
        SemanticProperties.SetDescription(saveButton, AppResources.Save);
        actions.Children.Add(saveButton);

        var newButton = new Button
        {
            Style = (Style)FindResource("IconButton"),
            Text = "\uE147"
        };
        newButton.SetBinding(Button.CommandProperty, "NewCommand");
        SemanticProperties.SetDescription(newButton, AppResources.NewActivity);
        newButton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("IsEvaluation"),
            Value = true,
            Setters = { new Setter { Property = IsVisibleProperty, Value = false } }
        });
        newButton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("IsEvaluation"),
            Value = false,
            Setters = { new Setter { Property = IsVisibleProperty, Value = true } }
        });
        actions.Children.Add(newButton);

        MoreButton = new Button
        {
            Style = (Style)FindResource("IconButton"),
            Text = "\uE5D4"
        };
        MoreButton.SetBinding(Button.CommandProperty, "MoreCommand");
        MoreButton.CommandParameter = MoreButton;
        SemanticProperties.SetDescription(MoreButton, AppResources.MoreMenu);
        actions.Children.Add(MoreButton);

        header.RightContentView = actions;
        Shell.SetTitleView(this, header);

        var infoTextColor = new Setter { Property = Button.TextColorProperty };
        infoTextColor.Value = ThemedValue(infoTextColor, FindResource("Gray900"), FindResource("Gray100"));
        Resources.Add("InfoButton", new Style(typeof(Button))
        {
            BasedOn = (Style)FindResource("OutlinedButton"),
            Setters =
            {
                new Setter { Property = Button.FontFamilyProperty, Value = "MaterialOutlined" },
                new Setter { Property = Button.FontSizeProperty, Value = 25d },
                new Setter { Property = View.MarginProperty, Value = new Thickness(0) },
                new Setter { Property = WidthRequestProperty, Value = 55d },
                new Setter { Property = HeightRequestProperty, Value = 55d },
                infoTextColor,
                new Setter { Property = Button.TextProperty, Value = "\uE88E" },
                new Setter { Property = Button.CommandProperty, Value = new Binding("DictationFAQCommand") }
            }
        });

        var readOnlyTextColor = new Setter { Property = Label.TextColorProperty };
        readOnlyTextColor.Value = ThemedValue(readOnlyTextColor, FindResource("ReadOnlyColor"), FindResource("ReadOnlyColorDark"));
        Resources.Add(new Style(typeof(Label))
        {
            ApplyToDerivedTypes = true,
            CanCascade = true,
            Triggers =
            {
                new Trigger(typeof(Label))
                {
                    Property = IsEnabledProperty,
                    Value = false,
                    Setters = { readOnlyTextColor }
                }
            }
        });

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            RowSpacing = 5
        };

        var evaluationGrid = new Grid
        {
            Margin = new Thickness(0),
            Padding = new Thickness(10, 0),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        evaluationGrid.SetBinding(BackgroundColorProperty, new Binding("EvaluationStatus", converter: new EvaluationColourConverter()));
        evaluationGrid.SetBinding(IsVisibleProperty, "ShowEvaluationStatus");

        var statusSpan = new Span { FontSize = 16, TextColor = Colors.Black };
        statusSpan.SetBinding(Span.TextProperty, "EvaluationStatus");
        var evaluationLabel = new Label
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            FontSize = 16,
            HeightRequest = 40,
            HorizontalOptions = LayoutOptions.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = AppResources.Evaluation, TextColor = Colors.Black },
                    new Span { Text = " " },
                    statusSpan
                }
            }
        };
        evaluationGrid.Children.Add(evaluationLabel);

        var viewEvaluationButton = new Button
        {
            Padding = new Thickness(15, 0),
            BackgroundColor = Colors.Transparent,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            Text = AppResources.View,
            TextColor = Colors.Black
        };
        Grid.SetColumn(viewEvaluationButton, 1);
        viewEvaluationButton.SetBinding(Button.CommandProperty, "ViewEvaluationCommand");
        viewEvaluationButton.SetBinding(IsVisibleProperty, "ShowViewEvaluationButton");
        evaluationGrid.Children.Add(viewEvaluationButton);
        rootGrid.Children.Add(evaluationGrid);

        formFillEditor = new FormFillEditor { Margin = new Thickness(10, 5, 10, 0) };
        Grid.SetRow(formFillEditor, 1);
        formFillEditor.SetValue(FormFillEditor.CanChangeMicVisibilityProperty, true);
        formFillEditor.SetBinding(FormFillEditor.FillFormFromImageCommandProperty, "FillFormFromImageCommand");
        formFillEditor.IsEnabled = true;
        formFillEditor.SetBinding(FormFillEditor.IsMicButtonVisibleProperty, "IsDictationFormFillingVisible");
        formFillEditor.SetBinding(IsVisibleProperty, "IsNLPServiceVisible");
        formFillEditor.SetBinding(FormFillEditor.ReadOnlyProperty, "IsExtraction");
        formFillEditor.SetBinding(FormFillEditor.RecordCommandProperty, "RecordCommand");
        formFillEditor.SetValue(FormFillEditor.RecordCommandParameterProperty, formFillEditor);
        formFillEditor.SetBinding(FormFillEditor.TextProperty, "NoteDictationText");
        formFillEditor.Triggers.Add(new DataTrigger(typeof(FormFillEditor))
        {
            Binding = new Binding("IsExtraction"),
            Value = true,
            Setters =
            {
                new Setter { Property = FormFillEditor.IsMicButtonVisibleProperty, Value = false },
                new Setter { Property = FormFillEditor.CanChangeMicVisibilityProperty, Value = false }
            }
        });

        var attachments = new HorizontalStackLayout { Margin = new Thickness(0, 0, 5, 0), Spacing = 5 };

        var clearButton = new Button
        {
            FontSize = 20,
            HeightRequest = 20,
            Style = (Style)FindResource("IconButton"),
            Text = "\uE14C",
            WidthRequest = 20
        };
        clearButton.SetBinding(Button.CommandProperty, "ClearDictationTextCommand");
        clearButton.SetBinding(IsVisibleProperty, new Binding("IsExtraction", converter: (IValueConverter)FindResource("InverseBoolValueConverter")));
        SemanticProperties.SetDescription(clearButton, AppResources.Clear);
        clearButton.SetAppThemeColor(Button.TextColorProperty, (Color)FindResource("Gray550"), (Color)FindResource("Gray300"));
        attachments.Children.Add(clearButton);

        var dictationInfoButton = new Button
        {
            FontSize = 25,
            HeightRequest = 30,
            Style = (Style)FindResource("IconButton"),
            Text = "\uE88E",
            WidthRequest = 30
        };
        dictationInfoButton.SetBinding(Button.CommandProperty, "DictationFAQCommand");
        SemanticProperties.SetDescription(dictationInfoButton, AppResources.Information);
        attachments.Children.Add(dictationInfoButton);

        var cameraButton = new Button
        {
            FontSize = 25,
            HeightRequest = 30,
            Style = (Style)FindResource("IconButton"),
            Text = "\uE439",
            WidthRequest = 30
        };
        cameraButton.Clicked += RegisterPageForExtraction;
        cameraButton.SetBinding(Button.CommandProperty, "FillFormFromImageCommand");
        cameraButton.CommandParameter = formFillEditor;
        cameraButton.SetBinding(IsEnabledProperty, "IsNLPServiceEnabled");
        cameraButton.SetBinding(IsVisibleProperty, "IsImageFormFillingVisible");
        SemanticProperties.SetDescription(cameraButton, AppResources.Camera);
        attachments.Children.Add(cameraButton);

        formFillEditor.CustomAttachments = attachments;
        rootGrid.Children.Add(formFillEditor);

        ExpNLP = new Expander
        {
            Margin = new Thickness(10, 0),
            Direction = ExpandDirection.Down
        };
        Grid.SetRow(ExpNLP, 2);
        ExpNLP.SetBinding(Expander.IsExpandedProperty, "NoteDictationText.Length");
        ExpNLP.SetBinding(IsVisibleProperty, "IsTextFormFillingVisible");
        ExpNLP.Triggers.Add(new Trigger(typeof(Expander))
        {
            Property = Expander.IsExpandedProperty,
            Value = true,
            Setters = { new Setter { Property = View.MarginProperty, Value = new Thickness(10, 0, 10, 5) } }
        });

        var extractionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 5,
            HeightRequest = 40
        };

        BtnFillForm = new Button
        {
            FontSize = 16,
            HeightRequest = 40,
            IsVisible = true,
            Style = (Style)FindResource("FilledButton"),
            Text = AppResources.FillForm
        };
        Grid.SetColumnSpan(BtnFillForm, 2);
        BtnFillForm.Clicked += RegisterPageForExtraction;
        BtnFillForm.SetBinding(Button.CommandProperty, "FillFormFromTextCommand");
        BtnFillForm.CommandParameter = formFillEditor;
        BtnFillForm.SetBinding(IsEnabledProperty, "IsNLPServiceEnabled");
        BtnFillForm.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("IsExtraction"),
            Value = true,
            Setters =
            {
                new Setter { Property = IsVisibleProperty, Value = false },
                new Setter { Property = IsEnabledProperty, Value = false }
            }
        });
        extractionGrid.Children.Add(BtnFillForm);

        var changeFieldsButton = new Button
        {
            Margin = new Thickness(0),
            FontSize = 16,
            HeightRequest = 40,
            IsEnabled = false,
            IsVisible = false,
            Style = (Style)FindResource("OutlinedButton"),
            Text = AppResources.ChangeFields
        };
        changeFieldsButton.SetBinding(Button.CommandProperty, "OpenControlListCommand");
        changeFieldsButton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("IsExtraction"),
            Value = true,
            Setters =
            {
                new Setter { Property = IsVisibleProperty, Value = true },
                new Setter { Property = IsEnabledProperty, Value = true }
            }
        });
        extractionGrid.Children.Add(changeFieldsButton);

        var confirmButton = new Button
        {
            FontSize = 16,
            HeightRequest = 40,
            IsEnabled = false,
            IsVisible = false,
            Style = (Style)FindResource("FilledButton"),
            Text = AppResources.Confirm
        };
        Grid.SetColumn(confirmButton, 1);
        confirmButton.SetBinding(Button.CommandProperty, "ConfirmFieldsCommand");
        confirmButton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("IsExtraction"),
            Value = true,
            Setters =
            {
                new Setter { Property = IsVisibleProperty, Value = true },
                new Setter { Property = IsEnabledProperty, Value = true }
            }
        });
        extractionGrid.Children.Add(confirmButton);

        ExpNLP.Content = extractionGrid;
        rootGrid.Children.Add(ExpNLP);

        MainContent = new VerticalStackLayout
        {
            Padding = new Thickness(0),
            Spacing = 0
        };
        MainContent.Triggers.Add(new DataTrigger(typeof(VerticalStackLayout))
        {
            Binding = new Binding("IsExtraction"),
            Value = true,
            Setters =
            {
                new Setter { Property = StackBase.SpacingProperty, Value = 10d },
                new Setter { Property = Microsoft.Maui.Controls.Layout.PaddingProperty, Value = new Thickness(10, 0) }
            }
        });

        MainScrollView = new ScrollView { Content = MainContent };
        Grid.SetRow(MainScrollView, 3);
        rootGrid.Children.Add(MainScrollView);

        Content = rootGrid;
    }

    private object FindResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

    private static BindingBase ThemedValue(Setter setter, object light, object dark)
    {
        var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(new SetterValueTarget(setter));
    }

    private sealed class SetterValueTarget(Setter setter) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => setter;

        public object TargetProperty => typeof(Setter).GetProperty(nameof(Setter.Value))!;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }

    private async Task FixAfterKeyboardAsync()
    {
        if (OperatingSystem.IsIOS() == false) return;
        MainContent.Padding = new Thickness(0, 0, 0, 300);
        await MainScrollView.ScrollToAsync(MainContent, ScrollToPosition.End, false);
        await FixAfterKeyboard(MainScrollView, delay: 25);
        MainContent.Padding = new Thickness(0);
    }

    /// <summary>After the keyboard closes, waits and puts the scroll view back at its own position so its layout is redone.</summary>
    private static async Task FixAfterKeyboard(ScrollView scrollView, int delay)
    {
        await Task.Delay(delay);
        await scrollView.ScrollToAsync(scrollView.ScrollX, scrollView.ScrollY, false);
    }
}
