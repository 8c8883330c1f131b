using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using System.ComponentModel;
using Selvaro.ViewModel;

namespace Selvaro.Views;

public partial class SettingsTabView : ContentView
{
    SettingsTabViewModel viewModel;

    public SettingsTabView(SettingsTabViewModel viewModel)
    {
        InitializeComponent();

        this.viewModel = viewModel;
        BindingContext = viewModel;


        viewModel.PropertyChanged += ViewModelPropertyChanged;

        //Touch
        Expander TouchExpander = (Expander)FindByName("TouchExpander");
        TouchExpander.Animate("show_hide_settings", new Animation(p =>
                {
                    TouchExpander.HeightRequest = 170 * p;
                    TouchExpander.Rotation = 180 * p;
                }, 0, 1), length: 200);

        TouchExpander.ExpandedChanged += async delegate
        {
            if (TouchExpander.IsExpanded)
            {
                await TouchExpander.ScaleYTo(170, 200, Easing.Linear);
                await TouchExpander.RotateTo(180, 200, Easing.Linear);
            }
            else
            {
                await TouchExpander.ScaleYTo(0, 200, Easing.Linear);
                await TouchExpander.RotateTo(0, 200, Easing.Linear);
            }
        };

        //Accessibility
        Expander AccessibilityExpander = (Expander)FindByName("AccessibilityExpander");
        AccessibilityExpander.Animate("show_hide_settings", new Animation(p =>
        {
            AccessibilityExpander.HeightRequest = 210 * p;
            AccessibilityExpander.Rotation = 180 * p;
        }, 0, 1), length: 200);

        AccessibilityExpander.ExpandedChanged += async delegate
        {
            if (AccessibilityExpander.IsExpanded)
            {
                await AccessibilityExpander.ScaleYTo(210, 200, Easing.Linear);
                await AccessibilityExpander.RotateTo(180, 200, Easing.Linear);
            }
            else
            {
                await AccessibilityExpander.ScaleYTo(0, 200, Easing.Linear);
                await AccessibilityExpander.RotateTo(0, 200, Easing.Linear);
            }
        };

        //Training
        Expander TrainingExpander = (Expander)FindByName("TrainingExpander");
        TrainingExpander.Animate("show_hide_settings", new Animation(p =>
        {
            TrainingExpander.HeightRequest = 210 * p;
            TrainingExpander.Rotation = 180 * p;
        }, 0, 1), length: 200);

        TrainingExpander.ExpandedChanged += async delegate
        {
            if (TrainingExpander.IsExpanded)
            {
                await TrainingExpander.ScaleYTo(210, 200, Easing.Linear);
                await TrainingExpander.RotateTo(180, 200, Easing.Linear);
            }
            else
            {
                await TrainingExpander.ScaleYTo(0, 200, Easing.Linear);
                await TrainingExpander.RotateTo(0, 200, Easing.Linear);
            }
        };

        //Information
        Expander InformationExpander = (Expander)FindByName("InformationExpander");
        InformationExpander.Animate("show_hide_settings", new Animation(p =>
        {
            InformationExpander.HeightRequest = 245 * p;
            InformationExpander.Rotation = 180 * p;
        }, 0, 1), length: 200);

        InformationExpander.ExpandedChanged += async delegate
        {
            if (InformationExpander.IsExpanded)
            {
                await InformationExpander.ScaleYTo(245, 200, Easing.Linear);
                await InformationExpander.RotateTo(180, 200, Easing.Linear);
            }
            else
            {
                await InformationExpander.ScaleYTo(0, 200, Easing.Linear);
                await InformationExpander.RotateTo(0, 200, Easing.Linear);
            }
        };

        //Support
        Expander SupportExpander = (Expander)FindByName("SupportExpander");
        SupportExpander.Animate("show_hide_settings", new Animation(p =>
        {
            SupportExpander.HeightRequest = 390 * p;
            SupportExpander.Rotation = 180 * p;
        }, 0, 1), length: 200);

        SupportExpander.ExpandedChanged += async delegate
        {
            if (SupportExpander.IsExpanded)
            {
                viewModel.OpenSupportPageCommand.Execute(SupportExpander);
                await SupportExpander.ScaleYTo(390, 200, Easing.Linear);
                await SupportExpander.RotateTo(180, 200, Easing.Linear);
            }
            else
            {
                await SupportExpander.ScaleYTo(0, 200, Easing.Linear);
                await SupportExpander.RotateTo(0, 200, Easing.Linear);
            }
        };

        //Popup
        viewModel.ContactSupport = viewModel.ContactSupportText;
        viewModel.DefaultFont = global::Selvaro.Resources.Styles.AppFont.Text;
    }

    private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if(e.PropertyName == nameof(SettingsTabViewModel.EmailBody))
        {
            editorEmailBody.Text = viewModel.EmailBody;
        }
    }
}
