/*
 * Builds and shows a popup for binding NLP-extracted values to form fields, and records a summary
 * of which extracted fields are still unbound. Both methods read the first four sections of the
 * activity and treat every key in fieldUsage as a field already filled, so those fields are left
 * out. The dialog method turns the matching values of vm.Extraction into grouped rows on a
 * BindNlpFieldsPage. It returns a task that finishes when the popup is dismissed, or at once with
 * false when there is nothing to bind.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using Selvaro.Controls;
using Selvaro.Model.API;
using Selvaro.Services;
using Selvaro.ViewModel;
using Plugin.Firebase.Analytics;
using MemoryToolkit.Maui;
using Newtonsoft.Json;
using Selvaro.Model.API.NLP;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.Views;

public partial class EditActivityPage : ContentPage
{
    /// <summary>
    /// Holds the last summary built by UpdateLastNLPNoteState, so an unchanged set of unbound
    /// fields can be recognised.
    /// </summary>
    string? _lastNLPNoteState;

    async Task UpdateLastNLPNoteState(
        ResponseActivity activity,
        Dictionary<string, List<FieldValueModel>> fieldUsage)
    {
        var sections = activity.sections?.Take(4).ToList() ?? [];

        var hasExtractionFields =
            sections.Any(s => s.field?.Length > 0);

        // Those already transferred via FILL: FORM
        var alreadyUsedFieldIds =
            fieldUsage.Keys.ToHashSet();

        // Airing UNUSED Field
        var unbindNLPFieldId =
            (vm.Extraction?.Fields ?? [])
            .Where(x => !alreadyUsedFieldIds.Contains(x.FieldId))
            .Select(x => x.FieldId)
            .ToHashSet();

        // The state is true only when some of the first four sections has fields and at least one
        // extracted field is not yet in fieldUsage.
        var showAddNLPFieldButton =
            hasExtractionFields &&
            unbindNLPFieldId.Count > 0;

        // The current state is used to determine whether a new Dialog needs to be opened
        var currentNoteState =
            $"{showAddNLPFieldButton}_{string.Join(",", unbindNLPFieldId)}";

        // The same button has been opened, no Dialog is being opened repeatedly
        if (currentNoteState == _lastNLPNoteState)
            return;

        // With showAddNLPFieldButton true and unbound ids 3 and 5, the stored state is "True_3,5".
        _lastNLPNoteState = currentNoteState;
    }
    
    Task<bool?> ShowNLPExtractionBindingDialogAsync(
    ResponseActivity activity,
    Dictionary<string, List<FieldValueModel>> fieldUsage)
    {
        // Completes once, either with false when there are no rows or with the popup's dismiss
        // result.
        var tcs = new TaskCompletionSource<bool?>();

        var sections = activity.sections?.Take(4).ToList() ?? [];
        var page = new BindNlpFieldsPage();

        // Keep track of only the values of those that are already marked as FillForm by the sideview on this page
        var alreadyUsedFieldIds =
            fieldUsage.Keys.ToHashSet();

        // Field values from Note
        var noteFieldValues =
            vm.Extraction?.Fields ?? [];
        
        // Sections of type 0 to 3
        foreach (var section in sections)
        {
            // Show only the fields marked as extraction
            var extractionFields = section.field?.ToList() ?? [];

            // Sections without fields add no header and no rows.
            if (!extractionFields.Any())
                continue;

            var extractionFieldIds = extractionFields
                .Select(f => f.id)
                .ToHashSet();

            // Matching values in NLP
            var matchedValues = noteFieldValues
                .Where(v => extractionFieldIds.Contains(v.FieldId))
                // Filtering Field that has been used
                .Where(v => !alreadyUsedFieldIds.Contains(v.FieldId))
                .ToList();

            // A section whose extracted values are all unmatched or already used gets no header
            // either.
            if (!matchedValues.Any())
                continue;

            // group on field value
            var grouped = matchedValues
                .GroupBy(v => v.FieldValue?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);

            // Declared inside the section loop, so the pairing count starts again for each
            // section.
            int groupIndex = 0;

            var color = page.GenerateColorForSection(section.name);

            // Values are grouped case-insensitively, so "Yes" on fields 7 and 9 and "yes" on field
            // 12 form one row covering 7, 9 and 12.
            foreach (var group in grouped)
            {
                var fieldIds = group.Select(v => v.FieldId).ToList();

                // Names follow the section's field order, not the order of the values, and are
                // joined with " / " for the row text.
                var fieldNames = extractionFields.Where(f => fieldIds.Contains(f.id)).Select(f => f.name).ToList();

                // The header is built only when the page has none yet for this section name, so
                // each section gets it once.
                if (!page.hasAddedSectionSeparator(section.name))
                {
                    Label fieldLabel = new Label
                    {
                        Text = section.name,
                        FontSize = 14,
                        TextColor = Colors.White,
                        IsVisible = false,
                        StyleId = $"label{section.name}"
                    };

                    // The label is added hidden; the BoxView behind it and the second label after
                    // it make up the visible header.
                    page.DynamicColumn.Add(fieldLabel, 0);

                    BoxView sectionBackground = new BoxView
                    {
                        Color = color.bgColor,
                        CornerRadius = 10
                    };

                    page.DynamicColumn.Add(sectionBackground, 0, 0);

                    Label sectionHeaderLabel = new Label
                    {
                        Text = section.name,
                        FontSize = 14,
                        TextColor = Colors.White,
                        StyleId = $"label{section.name}"
                    };


                    page.DynamicColumn.Add(sectionHeaderLabel, 0);

                }

                // Create UI
                page.AddGroupedBindField(
                    string.Join(" / ", fieldNames),
                    group.Key,
                    fieldIds,
                    section.name,
                    color.bgColor,
                    color.borderColor);

                // ⭐ Auto pair 2 cols
                if (groupIndex % 2 == 1)
                    page.TryPairLastTwo();

                // After the second and fourth groups (index 1 and 3) the last two rows are paired.
                groupIndex++;
            }
        }

        // No row has a checkbox, so no popup is shown and the task ends with false.
        if (!page.GetCheckboxGroups().Any(g => g.Checkboxes.Count > 0))
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        bool shown = false;

        void TrySetDismissHandler()
        {
            // The shown flag keeps the Dismissed handler from being attached more than once.
            if (shown) return;
            shown = true;

            page.PageModal?.SetDismissWithPopAnimation(false);
            page.PageModal?.SetDismissWithDismissAnimation(false);

            if (page.PageModal != null)
            {
                page.PageModal.Dismissed += async (sender, result) =>
                {
                    // A bool result from the popup is passed on as it is; any other result counts
                    // as false.
                    if (result is bool b)
                        tcs.SetResult(b);
                    else
                        tcs.SetResult(false);
                };
            }
        }

        // Ensure the handler is set up even if ShowPopup begins to block the following code
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The handler is attached before the popup opens, so a dismissal cannot happen before
            // anything is listening for it.
            TrySetDismissHandler();
            await this.ShowPopupAsync(page);
        });

        return tcs.Task;
    }
}
