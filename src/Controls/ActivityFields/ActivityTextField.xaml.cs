/*
 * Shows a text activity field with a character countdown, a clear button, voice recording through
 * loadingMicButton and its own validation display. One constructor reads the form id and activity
 * guid from the view model and hands off to the other, which does all the wiring. The validation
 * icon and label are added or removed only when validity flips against lastValidationState, and
 * the countdown and clear handlers also set that state. Dispose releases the mic button and
 * detaches the handlers the constructor added.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Label = Microsoft.Maui.Controls.Label;

namespace Selvaro.Controls.ActivityFields;

public partial class ActivityTextField : IFieldWithTitle, ICanResetColour, IDisposable
{
    /// <summary>
    /// A missing form or activity falls back to empty strings, which are later passed to recording.
    /// </summary>
    public ActivityTextField(ResponseActivitySectionField field, EditActivityViewModel vm)
        : this(field, vm.responseActivity?.form?.Id ?? string.Empty, vm.responseActivity?.guid ?? string.Empty)
    {
    }

    private readonly ResponseActivitySectionField Field;
    private EventHandler<TextChangedEventArgs>? maxLengthHandler;
    public ActivityTextField(ResponseActivitySectionField field, string formId, string guid)
    {
        InitializeComponent();
        Field = field;
        BindingContext = Field;
        // Caps both the control and its inner editor at 250 units high.
        MaximumHeightRequest = 250;
        EditorView.MaximumHeightRequest = 250;

        if (Field.required)
        {
            SemanticProperties.SetHint(this, AppResources.Required);
            // Required fields get a screen-reader hint and a RequiredFieldValidation that
            // CheckAndShowValidations will run.
            Validations.Add(new RequiredFieldValidation(Field));
        }

        // The countdown is wired only when maxLength parses as an integer. A missing or
        // non-numeric value adds no handler, and maxLengthHandler stays null.
        if (int.TryParse(Field.fieldValue?.textValue?.maxLength, out int maxLength))
        {
            var isShowingValidation = false;
            maxLengthHandler = (s, e) =>
            {
                // Shows the countdown once the text is within 10 characters of the limit. With
                // maxLength 100, a 92-character text shows 8 remaining. A null new text compares
                // false and falls into the else branch, which then removes nothing.
                if (maxLength - 10 <= e.NewTextValue?.Length)
                {
                    var remainingChar = maxLength - e.NewTextValue.Length;
                    // The message takes the control's MaxLength property, while the threshold uses
                    // the parsed maxLength.
                    labelValidation.Value.Text = string.Format(AppResources.MaxLengthValidation, remainingChar, MaxLength);
                    // The label is added at row 1 only once, and isShowingValidation records that
                    // the countdown placed it.
                    if (!rootGrid.Contains(labelValidation.Value))
                    {
                        isShowingValidation = true;
                        rootGrid.Add(labelValidation.Value, 0, 1);
                    }
                }
                else if (isShowingValidation)
                {
                    // Going back under the threshold removes the label only for non-empty text.
                    // lastValidationState is set to true, so a later validation pass counts a
                    // failure as a change.
                    if (e.NewTextValue?.Length > 0)
                    {
                        lastValidationState = true;
                        if (rootGrid.Remove(labelValidation.Value))
                        {
                            isShowingValidation = false;
                        }
                    }
                }
            };
            TextChanged += maxLengthHandler;
        }

        if (Field.ReadOnly)
        {
            loadingMicButton.IsVisible = false;
        }
        // Recording is refused with a toast once the text has reached MaxLength.
        loadingMicButton.RecordCommand = new Command(() =>
        {
            if (this.Text?.Length >= this.MaxLength)
            {
                App.DisplayToastAsync(AppResources.MaxLengthReached, ToastDuration.Short);
                return;
            }

            // The continuation runs on the captured UI context, where it sets Text. A longer
            // result is cut to MaxLength: 120 characters with MaxLength 100 keep the first 100.
            loadingMicButton.Record(this.Text, formId, guid).ContinueWith(x =>
            {
                var result = x.Result;
                if (!string.IsNullOrEmpty(result))
                {
                    if (result.Length > this.MaxLength)
                    {
                        this.Text = result[..MaxLength];
                    }
                    else
                    {
                        this.Text = result;
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        });
        BtnClear.Clicked += BtnClear_Clicked;
        TextChanged += ActivityTextField_TextChanged;
    }

    /// <summary>
    /// Validity is all results passing, and an empty result set counts as valid. The layout changes
    /// only when validity differs from lastValidationState. While invalid, the label text is
    /// refreshed on every call with each failing message, joined by newlines.
    /// </summary>
    protected override void CheckAndShowValidations()
    {
        var validationResult = base.ValidationResults().ToArray();
        // Item1 is each result's pass flag and Item2 its message.
        var isValid = validationResult.All(a => a.Item1);
        var isEdited = isValid != lastValidationState;
        lastValidationState = isValid;
        if (isValid)
        {
            if (isEdited)
            {
                endIconsContainer.Remove(iconValidation.Value);
                rootGrid.Remove(labelValidation.Value);
                OnPropertyChanged(nameof(IsValid));
            }
        }
        else
        {
            var concatValidation = string.Join('\n', validationResult.Where(x => !x.Item1).Select(s => s.Item2));
            labelValidation.Value.Text = concatValidation;
            if (isEdited)
            {
                if (!endIconsContainer.Contains(iconValidation.Value))
                {
                    endIconsContainer.Add(iconValidation.Value);
                }
                if (!rootGrid.Contains(labelValidation.Value))
                {
                    rootGrid.Add(labelValidation.Value, 0, 1);
                }
                OnPropertyChanged(nameof(IsValid));
            }
        }
    }

    /// <summary>
    /// Marks the field valid and removes the label before emptying Text, so the TextChanged
    /// handlers that follow run with that state already set.
    /// </summary>
    private void BtnClear_Clicked(object? sender, EventArgs e)
    {
        lastValidationState = true;
        rootGrid.Remove(labelValidation.Value);
        Text = string.Empty;
    }

    /// <summary>
    /// The first text change after CanResetColour is set clears the field's HighlightFFA and turns
    /// the flag off, so this happens once per setting.
    /// </summary>
    private void ActivityTextField_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (CanResetColour)
        {
            Field.HighlightFFA = false;
            CanResetColour = false;
        }
    }

    public Label LabelTitle => labelTitle;

    public bool CanResetColour { get; set; }

    /// <summary>
    /// Removes each handler the constructor added; the countdown handler is removed only if it was
    /// created.
    /// </summary>
    public void Dispose()
    {
        loadingMicButton.Dispose();
        BtnClear.Clicked -= BtnClear_Clicked;
        TextChanged -= ActivityTextField_TextChanged;
        if (maxLengthHandler is not null)
        {
            TextChanged -= maxLengthHandler;
            maxLengthHandler = null;
        }
    }
}
