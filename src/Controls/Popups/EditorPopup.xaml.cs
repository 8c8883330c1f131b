/*
 * Hosts a text editor in a popup, seeded with starting text and fillable by voice recording, which
 * closes with the edited text on confirm or with no result on close. Both starting and recorded
 * text are cut to the editor's maximum length.
 */
using CommunityToolkit.Maui.Core;
using Selvaro.Resx;

namespace Selvaro.Controls.Popups;

public partial class EditorPopup
{
    public EditorPopup (string startingText)
    {
        InitializeComponent();
        BindingContext = this;
        // Width is 80% of the screen width in device-independent units: 1080 px at density 2.75
        // gives about 314.
        Size = new Size(0.8 * (DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density), 200);
        
        if(startingText.Length > editor.MaxLength)
            editor.Text = startingText.Substring(0, editor.MaxLength);
        else
            editor.Text = startingText;

        editor.TextChanged += (s, e) =>
        {
            if(e.NewTextValue.Length >= Constant.Constants.EditorMaxLength)
                App.DisplayToastAsync(string.Format(AppResources.TextTooLong, Constant.Constants.EditorMaxLength), ToastDuration.Short);
        };

        loadingMicButton.RecordCommand = new Command(() =>
        {
            // A null Text makes this comparison false, so recording still starts.
            if(editor.Text?.Length >= editor.MaxLength)
            {
                App.DisplayToastAsync(AppResources.MaxLengthReached, ToastDuration.Short);
            }
            else
            {
                // The continuation may run off the UI thread, so editor updates are marshalled to
                // the main thread.
                loadingMicButton.Record(editor.Text, "", "").ContinueWith(x =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        var result = x.Result;

                        // An empty or null recording leaves the current text unchanged.
                        if(!string.IsNullOrEmpty(result))
                        {
                            if(result.Length > editor.MaxLength)
                                editor.Text = result.Substring(0, editor.MaxLength);
                            else
                                editor.Text = result;
                        }
                    });
                });
            }
        });
    }

    private void BtnClear_Clicked(object sender, EventArgs e)
    {
        editor.Text = string.Empty;
    }

    private async void BtnClose_Clicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void BtnConfirm_Clicked(object sender, EventArgs e)
    {
        await CloseAsync(editor.Text);
    }
}
