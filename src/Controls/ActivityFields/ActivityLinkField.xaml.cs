/*
 * Shows a link field as a text field with an open button, whose label comes from resources. Both
 * the button click and the pre-save check pass the entered text to
 * Utility.CheckLinkAndOpenConfirm.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using UraniumUI.Material.Controls;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityLinkField : TextField
{
    private ResponseActivitySectionField Field;
    public ActivityLinkField(ResponseActivitySectionField field, EditActivityViewModel vm)
    {
        InitializeComponent();
        
        Field = field;
        BindingContext = Field;

        LinkOpen.Text = AppResources.LinkOpen;
    }
    
    /// <summary>
    /// Returns true at once when the text is null or empty. Otherwise the result of the link check
    /// decides the returned value.
    /// </summary>
    public async Task<bool> PreActivitySave()
    {
        var text = GetValueForValidator();

        if (string.IsNullOrEmpty(text as string) == false)
        {
            return await Utility.CheckLinkAndOpenConfirm((string) text);
        }

        return true;
    }

    private async void LinkOpen_OnClicked(object sender, EventArgs e)
    {
        var text = GetValueForValidator();

        // Only null stops here; an empty string still goes on to the link check, unlike in
        // PreActivitySave.
        if (text == null)
            return;
            
        await Utility.CheckLinkAndOpenConfirm((string) text);
    }
}
