/*
 * Shows a photo field bound to the activity field. While the view-image button is held, thumbnails
 * are turned off in the photos view, and releasing the button turns them back on. Each change to
 * the photos collection updates the list source and value, reruns validation and resets the
 * colour. Dispose removes that collection handler, while the pressed and released lambdas stay
 * attached.
 */
using CommunityToolkit.Maui.Core.Views;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using System.Collections.Specialized;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityPhotoField : PhotoField
{
    ResponseActivitySectionField Field;
    public ActivityPhotoField(ResponseActivitySectionField field, EditActivityViewModel _)
    {
        InitializeComponent();
        Field = field;
        BindingContext = Field;
        if (Field.required)
        {
            SemanticProperties.SetHint(this, AppResources.Required);
        };

        viewImageButton.Pressed += (_, _) =>
        {
            photos.SetShowThumbnail(false);
        };
        
        viewImageButton.Released += (_, _) =>
        {
            photos.SetShowThumbnail(true);
        };
        
        photos.Photos.CollectionChanged += Photos_CollectionChanged;
    }
    
    /// <summary>
    /// Runs on every add, remove or reset of the photos collection, so validity follows each
    /// change.
    /// </summary>
    private void Photos_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateListSourceAndValue();
        CheckAndShowValidations();
        ResetColour();
    }
    
    

    public override void Dispose()
    {
        base.Dispose();
        photos.Photos.CollectionChanged -= Photos_CollectionChanged;
    }
}
