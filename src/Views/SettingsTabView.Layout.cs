/*
 * Builds the settings tab's view tree in code: a header row, a scrolling list of settings buttons,
 * a font picker and check boxes, and a bottom expander holding a feedback form and support
 * buttons. Nearly every control binds its command, value or text to paths on the view's binding
 * context, and visible labels come from Translate bindings. Small helpers create the styled
 * buttons, two-way check boxes and themed separators. The fields are assigned only inside
 * InitializeComponent, so it must run before any handler touches them.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Selvaro.Controls;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using InputField = UraniumUI.Material.Controls.InputField;
using PickerField = UraniumUI.Material.Controls.PickerField;
using MaterialCheckBox = UraniumUI.Material.Controls.CheckBox;
using InputKitCheckBox = InputKit.Shared.Controls.CheckBox;

namespace Selvaro.Views;

public partial class SettingsTabView : ContentView
{
	private Button BtnFeatureRequest;
	private Selvaro.Controls.UraniumUI.CustomPickerField PckDefaultFont;
	private MaterialCheckBox ChkHighlightRequired;
	private MaterialCheckBox ChkHideOptional;
	private MaterialCheckBox ChkSectionTitles;
	private VerticalStackLayout FfaSettings;
	private Expander HelpExpander;
	private LoadingMicButton loadingMicButton;
	private Grid GrdSupportButtons;
	private Image ImgBtnFacebook;

	/// <summary>
	/// Sets the panel's hint. On iOS (only) the microphone needs to be refreshed when the panel opens, else it
	/// shows as "transparent".
	/// </summary>
	private void HelpExpander_ExpandedChanged(object? sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
	{
		if (sender is Expander expander)
		{
			string tooltip = expander.IsExpanded ? AppResources.CollapseHelp : AppResources.ExpandHelp;
			SemanticProperties.SetHint(expander, tooltip);
		}
		if (DeviceInfo.Platform == DevicePlatform.iOS)
		{
			// Moving the margin away and back starts a layout pass while leaving the final margin
			// at zero.
			loadingMicButton.Margin = 1;
			loadingMicButton.Margin = 0;
		}
	}

	/// <summary>
	/// Lets the compiler treat these ten fields as non-null after this call; each one is assigned
	/// unconditionally below.
	/// </summary>
	[MemberNotNull(nameof(BtnFeatureRequest), nameof(PckDefaultFont), nameof(ChkHighlightRequired),
		nameof(ChkHideOptional), nameof(ChkSectionTitles), nameof(FfaSettings), nameof(HelpExpander),
		nameof(loadingMicButton), nameof(GrdSupportButtons), nameof(ImgBtnFacebook))]
	private void InitializeComponent()
	{
		var lengthToVisibilityConverter = new LengthToVisibilityConverter();
		Resources.Add("LengthToVisibilityConverter", lengthToVisibilityConverter);

		HelpExpander = new Expander();

		// Settings list
		var settingsButtonStyle = new Style(typeof(Button))
		{
			BasedOn = Resource("OutlinedButton") as Style,
			Setters =
			{
				new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 5) },
				new Setter { Property = Button.LineBreakModeProperty, Value = LineBreakMode.WordWrap },
				new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center }
			}
		};

		var settingsStack = new VerticalStackLayout { Padding = new Thickness(20), Spacing = 10 };
		settingsStack.Resources.Add("SettingsButton", settingsButtonStyle);

		settingsStack.Children.Add(CreateSettingsButton(settingsButtonStyle, "ResetAppCommand", "ResetAppData"));
		settingsStack.Children.Add(CreateSettingsButton(settingsButtonStyle, "ChangeLanguageCommand", "ChangeLanguage"));

		BtnFeatureRequest = CreateSettingsButton(settingsButtonStyle, "OpenRoadmapCommand", "FeatureRequest");
		settingsStack.Children.Add(BtnFeatureRequest);

		var contactSupportButton = new Button { Style = settingsButtonStyle, CommandParameter = HelpExpander };
		contactSupportButton.SetBinding(Button.CommandProperty, "OpenSupportPageCommand");
		contactSupportButton.SetBinding(Button.TextProperty, "ContactSupport");
		settingsStack.Children.Add(contactSupportButton);

		settingsStack.Children.Add(CreateSeparator());

		PckDefaultFont = new Selvaro.Controls.UraniumUI.CustomPickerField();
		PckDefaultFont.SetBinding(InputField.TitleProperty, Translate("DefaultFont"));
		PckDefaultFont.SetValue(PickerField.AllowClearProperty, false);
		PckDefaultFont.SetBinding(InputField.FontFamilyProperty, "DefaultFont");
		PckDefaultFont.SetBinding(PickerField.SelectedItemProperty, "DefaultFont", BindingMode.TwoWay);
		PckDefaultFont.SetBinding(PickerField.SelectedValueChangedCommandProperty, "ChangeDefaultFontCommand");
		PckDefaultFont.SetBinding(SemanticProperties.DescriptionProperty, Translate("DefaultFont"));
		PckDefaultFont.SetAppThemeColor(InputField.TitleColorProperty, ThemeColor("Black"), ThemeColor("White"));
		PckDefaultFont.SetBinding(InputField.TitleFontSizeProperty, "TitleFontSize");
		PckDefaultFont.Items.Add("Roboto");
		PckDefaultFont.Items.Add("Sylexiad");
		PckDefaultFont.Items.Add("PT Serif");
		settingsStack.Children.Add(PckDefaultFont);

		var showProgressBarCheckBox = CreateCheckBox("ToggleProgressBarVisibilityCommand", "ShowProgressBar", "ShowProgressBar");
		showProgressBarCheckBox.Margin = new Thickness(0, 10, 0, 0);
		settingsStack.Children.Add(showProgressBarCheckBox);

		ChkHighlightRequired = CreateCheckBox("ToggleHighlightRequiredFieldsCommand", "HighlightRequiredFields", "HighlightRequiredFields");
		settingsStack.Children.Add(ChkHighlightRequired);

		ChkHideOptional = CreateCheckBox("ToggleHideOptionalFieldsCommand", "HideOptionalFields", "HideOptionalFields");
		settingsStack.Children.Add(ChkHideOptional);

		ChkSectionTitles = CreateCheckBox("ToggleHighContrastSectionTitlesCommand", "HighContrastSectionTitles", "HighContrastSectionTitles");
		settingsStack.Children.Add(ChkSectionTitles);

		var evaluationsCheckBox = CreateCheckBox("ToggleShowEvaluationsOnDashboardCommand", "ShowEvaluationsOnDashboard", "ShowEvaluationsOnDashboard");
		evaluationsCheckBox.SetBinding(VisualElement.IsVisibleProperty, "IsShowEvaluationsOnDashboardVisible");
		settingsStack.Children.Add(evaluationsCheckBox);

		FfaSettings = new VerticalStackLayout { Margin = new Thickness(0, 10, 0, 0), Spacing = 10 };
		FfaSettings.Children.Add(CreateSeparator());
		FfaSettings.Children.Add(CreateCheckBox("OptOutFFACommand", "IsFFADisabled", "OptOutFFA"));

		var trainingDataGrid = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
			ColumnSpacing = 5
		};
		trainingDataGrid.SetBinding(VisualElement.IsVisibleProperty, "IsNLPServiceVisible");

		var trainingDataInfoButton = new Button
		{
			FontFamily = "MaterialOutlined",
			Style = Resource("IconButton") as Style,
			Text = "\uE88E"
		};
		trainingDataInfoButton.SetBinding(Button.CommandProperty, "ResetTrainingDataInfoCommand");
		trainingDataInfoButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("Information"));
		trainingDataInfoButton.SetAppThemeColor(Button.TextColorProperty, ThemeColor("Black"), ThemeColor("White"));
		trainingDataGrid.Children.Add(trainingDataInfoButton);

		var resetTrainingDataButton = new Button { Style = Resource("OutlinedButton") as Style };
		Grid.SetColumn(resetTrainingDataButton, 1);
		resetTrainingDataButton.SetBinding(Button.CommandProperty, "ResetTrainingDataCommand");
		resetTrainingDataButton.SetBinding(Button.TextProperty, Translate("ResetTrainingData"));
		trainingDataGrid.Children.Add(resetTrainingDataButton);

		FfaSettings.Children.Add(trainingDataGrid);

		// The speech prompt the NLP server uses for this user's dictation.
		var speechPromptEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, MaxLength = Constant.Constants.EditorMaxLength };
		speechPromptEditor.SetBinding(VisualElement.IsVisibleProperty, "IsNLPServiceVisible");
		speechPromptEditor.SetBinding(Editor.PlaceholderProperty, Translate("SpeechToTextPrompt"));
		speechPromptEditor.SetBinding(SemanticProperties.DescriptionProperty, Translate("SpeechToTextPrompt"));
		speechPromptEditor.SetBinding(Editor.TextProperty, "SpeechToTextPrompt", BindingMode.TwoWay);
		speechPromptEditor.SetAppThemeColor(Editor.TextColorProperty, ThemeColor("Black"), ThemeColor("White"));
		FfaSettings.Children.Add(speechPromptEditor);
		var speechPromptButton = CreateSettingsButton(settingsButtonStyle, "UpdateSpeechToTextPromptCommand", "Save");
		speechPromptButton.SetBinding(VisualElement.IsVisibleProperty, "IsNLPServiceVisible");
		FfaSettings.Children.Add(speechPromptButton);
		settingsStack.Children.Add(FfaSettings);

		settingsStack.Children.Add(CreateSeparator());

		var versionLabel = new Label { Margin = new Thickness(0, 0, 0, 20), HorizontalOptions = LayoutOptions.Center };
		versionLabel.SetBinding(Label.TextProperty, "Version", BindingMode.OneTime);
		settingsStack.Children.Add(versionLabel);

		var scrollView = new ScrollView { Content = settingsStack };
		Grid.SetRow(scrollView, 1);

		// Help and feedback panel
		Grid.SetRow(HelpExpander, 2);
		HelpExpander.SetAppThemeColor(VisualElement.BackgroundColorProperty, ThemeColor("Gray50"), ThemeColor("Gray950"));
		HelpExpander.Direction = ExpandDirection.Down;
		HelpExpander.ExpandedChanged += HelpExpander_ExpandedChanged;
		HelpExpander.VerticalOptions = LayoutOptions.End;

		var handleBar = new BoxView { Margin = new Thickness(8), HeightRequest = 2, WidthRequest = 50 };
		handleBar.SetAppThemeColor(VisualElement.BackgroundColorProperty, ThemeColor("Black"), ThemeColor("White"));
		handleBar.SetBinding(SemanticProperties.DescriptionProperty, "ContactSupport");
		HelpExpander.Header = new ContentView { Content = handleBar };

		var helpGrid = new Grid
		{
			Padding = new Thickness(10, 5, 10, 10),
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(new GridLength(120)),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			},
			RowSpacing = 5
		};

		var feedbackTitle = new Label
		{
			FontSize = 20,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		SemanticProperties.SetHeadingLevel(feedbackTitle, SemanticHeadingLevel.Level1);
		feedbackTitle.SetBinding(Label.TextProperty, Translate("SendFeedback"));
		feedbackTitle.SetAppThemeColor(Label.TextColorProperty, ThemeColor("Blue400"), ThemeColor("White"));
		helpGrid.Children.Add(feedbackTitle);

		var messageBorder = new Border
		{
			Padding = new Thickness(5),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
			StrokeThickness = 1
		};
		Grid.SetRow(messageBorder, 1);
		messageBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, ThemeColor("White"), ThemeColor("Gray700"));
		messageBorder.SetAppTheme<Brush>(Border.StrokeProperty, new SolidColorBrush(ThemeColor("Gray700")), new SolidColorBrush(ThemeColor("Gray300")));

		var messageGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			}
		};

		loadingMicButton = new LoadingMicButton { Margin = new Thickness(0) };
		loadingMicButton.SetBinding(LoadingMicButton.RecordCommandProperty, "RecordCommand");
		loadingMicButton.SetValue(LoadingMicButton.RecordCommandParameterProperty, loadingMicButton);
		messageGrid.Children.Add(loadingMicButton);

		var messageEditor = new Editor { AutoSize = EditorAutoSizeOption.Disabled, HeightRequest = 110 };
		Grid.SetColumn(messageEditor, 1);
		messageEditor.SetBinding(Editor.PlaceholderProperty, Translate("EnterMessageHere"));
		messageEditor.SetAppThemeColor(Editor.PlaceholderColorProperty, ThemeColor("Gray700"), ThemeColor("Gray300"));
		messageEditor.SetBinding(Editor.TextProperty, "EmailBody");
		messageEditor.SetAppThemeColor(Editor.TextColorProperty, ThemeColor("Black"), ThemeColor("White"));
		messageGrid.Children.Add(messageEditor);

		var clearMessageButton = new Button
		{
			FontSize = 20,
			HeightRequest = 20,
			Style = Resource("IconButton") as Style,
			Text = "\uE14C",
			WidthRequest = 20
		};
		Grid.SetColumn(clearMessageButton, 2);
		clearMessageButton.SetBinding(Button.CommandProperty, "ClearEmailBodyCommand");
		clearMessageButton.SetBinding(VisualElement.IsVisibleProperty, "EmailBody", converter: lengthToVisibilityConverter);
		clearMessageButton.SetAppThemeColor(Button.TextColorProperty, ThemeColor("Gray550"), ThemeColor("Gray300"));
		messageGrid.Children.Add(clearMessageButton);

		messageBorder.Content = messageGrid;
		helpGrid.Children.Add(messageBorder);

		var helpCenterNote = new Label
		{
			FontSize = 14,
			HorizontalTextAlignment = TextAlignment.Start,
			VerticalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(helpCenterNote, 2);
		helpCenterNote.SetBinding(Label.TextProperty, Translate("HelpCenterNote"));
		helpGrid.Children.Add(helpCenterNote);

		GrdSupportButtons = new Grid
		{
			Margin = new Thickness(-10, 5, 0, 5),
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)
			},
			ColumnSpacing = 10
		};
		Grid.SetRow(GrdSupportButtons, 3);

		var facebookBorder = new Border
		{
			Margin = new Thickness(10, 0, 0, 0),
			Padding = new Thickness(5),
			StrokeThickness = 1.2,
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
		};
		SemanticProperties.SetDescription(facebookBorder, "Facebook");
		facebookBorder.SetBinding(SemanticProperties.HintProperty, Translate("Button"));
		facebookBorder.SetAppTheme<Brush>(Border.StrokeProperty, new SolidColorBrush(ThemeColor("Black")), new SolidColorBrush(ThemeColor("Gray300")));

		ImgBtnFacebook = new Image { Source = ImageSource.FromFile("facebook") };
		var facebookTint = new IconTintColorBehavior();
		facebookTint.SetAppThemeColor(IconTintColorBehavior.TintColorProperty, Colors.Black, Colors.White);
		ImgBtnFacebook.Behaviors.Add(facebookTint);
		var facebookTap = new TapGestureRecognizer();
		facebookTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenFacebookCommand");
		ImgBtnFacebook.GestureRecognizers.Add(facebookTap);
		facebookBorder.Content = ImgBtnFacebook;
		GrdSupportButtons.Children.Add(facebookBorder);

		var phoneButton = new Button
		{
			Margin = new Thickness(0),
			FontAutoScalingEnabled = false,
			FontFamily = "MaterialSharpFilled",
			FontSize = 30,
			Style = Resource("OutlinedButton") as Style,
			Text = "\uE0B0"
		};
		Grid.SetColumn(phoneButton, 1);
		phoneButton.SetBinding(Button.CommandProperty, "DialPhoneNumberCommand");
		phoneButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("Phone"));
		GrdSupportButtons.Children.Add(phoneButton);

		var helpButton = new Button { Margin = new Thickness(0), Style = Resource("OutlinedButton") as Style };
		Grid.SetColumn(helpButton, 2);
		helpButton.SetBinding(Button.CommandProperty, "OpenHelpPageCommand");
		helpButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("Help"));
		helpButton.SetBinding(Button.TextProperty, Translate("Help"));
		GrdSupportButtons.Children.Add(helpButton);

		var sendButton = new Button { Margin = new Thickness(0), Style = Resource("FilledButton") as Style };
		Grid.SetColumn(sendButton, 3);
		sendButton.SetBinding(Button.CommandProperty, "SendEmailCommand");
		sendButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("SendEmail"));
		sendButton.SetBinding(Button.TextProperty, Translate("Send"));
		GrdSupportButtons.Children.Add(sendButton);

		helpGrid.Children.Add(GrdSupportButtons);
		HelpExpander.Content = helpGrid;

		var root = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(new GridLength(50)),
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto)
			}
		};
		root.Children.Add(new HeaderControl());
		root.Children.Add(scrollView);
		root.Children.Add(HelpExpander);

		Content = root;
	}

	private static Button CreateSettingsButton(Style style, string commandPath, string textName)
	{
		var button = new Button { Style = style };
		button.SetBinding(Button.CommandProperty, commandPath);
		button.SetBinding(Button.TextProperty, Translate(textName));
		return button;
	}

	/// <summary>
	/// IsChecked binds two-way to isCheckedPath while the command binding fires on each check
	/// change.
	/// </summary>
	private static MaterialCheckBox CreateCheckBox(string commandPath, string isCheckedPath, string textName)
	{
		var checkBox = new MaterialCheckBox();
		checkBox.SetBinding(InputKitCheckBox.CheckChangedCommandProperty, commandPath);
		checkBox.SetBinding(InputKitCheckBox.IsCheckedProperty, isCheckedPath, BindingMode.TwoWay);
		checkBox.SetBinding(InputKitCheckBox.TextProperty, Translate(textName));
		return checkBox;
	}

	private static BoxView CreateSeparator()
	{
		var separator = new BoxView { Margin = new Thickness(10), HeightRequest = 1 };
		separator.SetAppThemeColor(BoxView.ColorProperty, ThemeColor("Gray500"), ThemeColor("Gray400"));
		return separator;
	}

	/// <summary>
	/// Runs the translate markup extension directly with a null service provider, so code gets the
	/// same localized-text binding.
	/// </summary>
	private static BindingBase Translate(string name) =>
		((IMarkupExtension<BindingBase>)new TranslateExtension { Name = name }).ProvideValue(null!);

	/// <summary>
	/// Returns null when there is no current application or the key is absent; ThemeColor casts
	/// without a check, so a missing key yields a null color.
	/// </summary>
	private static object? Resource(string key) =>
		Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

	private static Color ThemeColor(string key) => (Color)Resource(key)!;
}
