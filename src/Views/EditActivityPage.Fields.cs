/*
 * Builds the activity editing form and fills its list fields from extracted values.
 * FillPagePopulated walks the activity's sections and creates one view per field from its layout.
 * The views go into collapsible section expanders, or straight into MainContent in extraction
 * mode. Each is registered with the view model, then the form is snapshotted with SetOldObject and
 * fillPageDone is completed. PopulateListFields applies one extracted list value, either to a
 * slider or through SetListValue, highlights the matched row, and in extraction mode lets the user
 * choose another of the scored hits.
 */
using CommunityToolkit.Maui.Core;
using Selvaro.Controls.ActivityFields;
using Selvaro.Model.API.NLP;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.SQL;
using Selvaro.ViewModel;
using Selvaro.Resx;
using Microsoft.Maui.Layouts;
using Selvaro.Model.API;
using Microsoft.Extensions.Localization;
using Microsoft.Maui;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Views;

namespace Selvaro.Views;

public partial class EditActivityPage : ContentPage
{

    /// <summary>
    /// An async void event handler: every exception is caught here. fillPageDone is completed in
    /// finally, so anything awaiting it is released even when building fails.
    /// </summary>
    async void FillPagePopulated(object sender, EventArgs e)
    {
        try
        {
            await Task.Delay(50);

            // The saved expanded state of this form's sections, keyed by section name.
            Dictionary<string, bool> SectionExpandDict = await vm.BackGroundServicesCaller.GetSectionsStateForFormAsDict(vm.responseActivity?.form?.Id);

            // With no activity or no sections, nothing is built, and the snapshot and completion
            // still happen.
            foreach (var section in vm.responseActivity?.sections ?? new System.Collections.ObjectModel.ObservableCollection<Model.API.FetchActivityDetailApiModel.ResponseActivitySection>())
            {
                if(section.field == null) continue;

                ActivitySectionExpander? sectionView = null;
                // Extraction mode builds no expanders; its fields go flat into MainContent.
                if (!vm.IsExtraction)
                {
                    // A section without a saved state starts expanded. E.g. no entry gives true,
                    // and a saved false gives a collapsed section.
                    sectionView = new ActivitySectionExpander()
                    {
                        BindingContext = section,
                        IsExpanded = !SectionExpandDict.TryGetValue(section.name ?? string.Empty, out bool isExpanded) || isExpanded
                    };
                    sectionView.ExpandedChanged += OnIsExpandedChanged;
                    sectionView.AddTitle(section.name ?? string.Empty);
                    MainContent.Add(sectionView);
                }

                // The ids of fields the extraction filled. In extraction mode only these fields
                // stay visible.
                var ids = vm.Extraction?.Fields?.Select(x => x.FieldId) ?? [];
                bool hasVisibleField = false;
                foreach (var fieldToMap in section.field)
                {
                    View? fieldView = null;
                    // The layout string picks the view type; any other layout gives no view, and
                    // the field is neither shown nor registered.
                    switch (fieldToMap.layout)
                    {
                        case "calendar":
                            fieldView = new ActivityDateField(fieldToMap);
                            break;
                        case "text":
                            fieldView = new ActivityTextField(fieldToMap, vm.responseActivity?.form?.Id ?? string.Empty, vm.responseActivity?.guid ?? string.Empty);
                            break;
                        case "integer":
                            fieldView = new ActivityIntField(fieldToMap);
                            break;
                        case "timespan":
                            fieldView = new ActivityDurationField(fieldToMap);
                            break;
                        case "checkbox":
                            fieldView = new ActivitySwitchField(fieldToMap);
                            break;
                        case "scale":
                            fieldView = new ActivitySliderField(fieldToMap, vm);
                            break;
                        case "list":
                            fieldView = new ActivityListField(fieldToMap, vm);
                            break;
                        default:
                            // Unsupported field type, skip it
                            break;
                    }

                    // A field without an id is skipped entirely, so it can never be looked up
                    // through GetFormField.
                    if (fieldView != null && !String.IsNullOrEmpty(fieldToMap.id))
                    {
                        // Because required is cleared on the other branch, a field without a title
                        // is never counted as required below.
                        if(fieldView is IFieldWithTitle hasTitle) vm.InitializeTitle(hasTitle.LabelTitle, fieldToMap);
                        else
                            fieldToMap.required = false; // Ensure non-title fields don't have required set

                        // E.g. with HideOptionalFields on, an optional field is hidden and does
                        // not count towards keeping its section visible. Extraction mode ignores
                        // the setting.
                        if (!fieldToMap.required && App.HideOptionalFields && !vm.IsExtraction)
                            fieldView.IsVisible = false;
                        else
                            hasVisibleField = true;

                        // IsRequired marks the field for required checks. The highlight follows
                        // the user's setting, outside extraction mode only.
                        if (fieldToMap.required)
                        {
                            fieldToMap.IsRequired = true;
                            if (App.HighlightRequiredFields && !vm.IsExtraction)
                                fieldToMap.HighlightRequired = true;
                        }

                        // Disable the field if it's read-only
                        if (fieldToMap.ReadOnly)
                            fieldView.IsEnabled = false;

                        // For extraction mode, fields are added to the main content directly
                        if (!vm.IsExtraction && sectionView is not null)
                        {
                            // The expander owns the field views of its section.
                            sectionView.AddContent(fieldView);
                        }
                        else
                        {
                            MainContent.Add(fieldView);
                        }

                        // Registered under the field id, which is how PopulateListFields finds the
                        // view later.
                        vm.AddFieldToDictionary(fieldToMap.id, fieldView, fieldToMap);
                        // In extraction mode this overrides any hiding above: only extracted
                        // fields show.
                        if (vm.IsExtraction) 
                            fieldView.IsVisible = ids.Contains(fieldToMap.id);
                    }
                }
                // In extraction mode sectionView is null, so no section is hidden.
                if (!hasVisibleField && sectionView is not null)
                    sectionView.IsVisible = false; // Hide the section if no fields are visible
                // && binds tighter than ||, so this means iOS 15 or older, or Android 11 or older.
                if (DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Version.Major <= 15 || DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major <= 11)
                {
                    await Task.Delay(150); // Delay to allow UI to update before adding next section (and for Android 11 to avoid hanging)
                }
                else
                {
                    await Task.Delay(50); // Delay to allow UI to update before adding next section
                }
                
            }

            // Runs only after every section is built, so the snapshot covers all fields.
            vm.SetOldObject();
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
        finally
        {
            // TrySetResult does not throw if the source has already been completed.
            fillPageDone.TrySetResult(true);
        }
    }


    /// <summary>
    /// Applies one extracted list value to its form field: a number for a slider, otherwise a list
    /// entry with its row highlighted.
    /// </summary>
    async Task PopulateListFields(ResponseActivitySectionField fieldToMap, FieldValueModel field)
    {
        if(field is ListFieldValueModel listField)
        {
            // A scale field is a slider whose value is the extracted ListItemId read as a number.
            // E.g. "3" sets 3, a null id reads as "0", and text that is not a number leaves the
            // slider unchanged.
            if (fieldToMap.layout == fieldDataType.scale.ToString())
            {
                // If the field is a slider, we need to handle it differently
                if(vm.GetFormField(field.FieldId, out var sliderField))
                {
                    if(sliderField is ActivitySliderField slider)
                    {
                        if(Double.TryParse(listField.FieldValue?.ListItemId?.ToString() ?? "0", out double value))
                        {
                            slider.SetValue(value);
                        }


                    }
                }
                // Sliders get no highlight and no choice among hits.
                return;
            }
            //Single select always takes the value, multi select only while fewer than maxSelectable are selected
            if(fieldToMap.fieldValue?.listValue is not null && !fieldToMap.fieldValue.listValue.isMultiSelect ||
                fieldToMap.fieldValue!.listValue!.value.Count < fieldToMap.fieldValue.listValue.maxSelectable)
            {
                // No old id is passed, so SetListValue takes its adding path.
                await SetListValue(listField, fieldToMap);
            }
            else _ = App.DisplayToastAsync(AppResources.TooManyWarning, ToastDuration.Short);


            //Fetch the list field component
            if (!vm.GetFormField(field.FieldId, out View? fieldView))
                return;

            // Views of any other type get no highlight or hit choice.
            var listFieldView = fieldView as ListField;
            if (listFieldView is null)
                return; // Skip if not a list field

            // Maps each hit's label to the value it stands for. E.g. a hit scored 0.87 on an item
            // named "Blue" gives "87% - Blue" in English formatting, mapped to that item's id.
            var hitsDict = new Dictionary<string, string>();
            if (listField.FieldValue?.Hits is not null)
            {
                foreach (var hit in listField.FieldValue.Hits)
                {
                    //Get the currently selected listitem from hit.ListItemId
                    var item = await vm.BackGroundServicesCaller.GetListItem(vm.responseActivity?.form?.Id, listField.FieldListId, hit.ListItemId);
                    if (item is not null)
                    {
                        // For an Other item the hit's matched text is kept as the value instead of
                        // an id, so SetListValue can use it as the Other text.
                        if(item.Other && hit.Match != null)
                            hitsDict.Add($"{hit.Score:P0} - {hit.Match}", hit.Match);
                        else
                            hitsDict.Add($"{hit.Score:P0} - {item.Name}", hit.ListItemId);
                    }
                }
            }

            // The list item the extraction chose, which is the one whose row is highlighted.
            var extractedItem = await vm.BackGroundServicesCaller.GetListItem(vm.responseActivity?.form?.Id, listField.FieldListId, listField.FieldValue?.ListItemId);

            // Highlight the list item that was selected from the extraction
            if (extractedItem is not null)
            {
                // Rows of the list are found by a ClassId equal to the item id.
                var menuItem = listFieldView.ListContent?.Children.Cast<View>().FirstOrDefault(x => x.ClassId == extractedItem.ItemID);
                if (menuItem is Grid menuItemGrid)
                {
                    // Only multi-select rows get the subtle background; the field-level flags
                    // below are set either way.
                    if(fieldToMap.fieldValue.listValue.isMultiSelect)
                        menuItemGrid.BackgroundColor = (Color)App.Colours["HighlightColorSubtle"];
                    // Marks the field as filled by the assistant, and allows the list to reset its
                    // colour later.
                    fieldToMap.HighlightFFA = true;
                    listFieldView.CanResetColour = true;
                    if (vm.IsExtraction)
                    {
                        // Takes the row's first child as the button; a child of another type gives
                        // null, and nothing more is wired.
                        Button FFAButton = menuItemGrid.Children[0] as Button;

                        if (FFAButton is not null)
                        {
                            FFAButton.IsVisible = true;

                            // Choosing a hit puts its value into ListItemId and passes the
                            // previous id, so SetListValue edits the existing entry in place
                            // instead of adding one.
                            FFAButton.Command = new Command(async () =>
                            {
                                // Show a selector popup with the hits
                                var matchStr = await App.DisplayActionSheet(string.Format(AppResources.SelectValueFor, fieldToMap.name), AppResources.Cancel, null, [.. hitsDict.Keys]);
                                if (!String.IsNullOrEmpty(matchStr) && hitsDict.TryGetValue(matchStr, out string? match))
                                {
                                    var oldListItemId = listField.FieldValue?.ListItemId;
                                    if (listField.FieldValue!=null)
                                        listField.FieldValue.ListItemId = match; //Replace the list item ID with the corrected one from the hits
                                    await SetListValue(listField, fieldToMap, oldListItemId);
                                }


                            });
                        }
                    }
                }
            }

        }
    }



    /// <summary>
    /// Builds the list entry for the extracted item. With an old id it rewrites that entry; without
    /// one it adds the entry, clearing first for single-select or a placeholder.
    /// </summary>
    private async Task SetListValue(ListFieldValueModel listFieldItem, ResponseActivitySectionField fieldToMap, string? oldListItemId = null)
    {
        var itemValue = new fetchActivityResponseActivitySectionFieldFieldValueListValueValue();
        // ListItemId holds an item id here, or after a hit choice the matched text for an Other
        // item, which is why the Other branch reads it as text.
        var item = await vm.BackGroundServicesCaller.GetListItem(vm.responseActivity?.form?.Id, listFieldItem.FieldListId, listFieldItem.FieldValue?.ListItemId); // Retrieve the list item by FieldId
        if (item is not null && listFieldItem.FieldValue is not null)
        {
            // On the first fill the Other text comes from BestMatch. After a correction it comes
            // from ListItemId, which then holds the hit's match.
            if(item.Other)
            {
                // If it's an "other" item, we need to handle it differently
                var matchStr = string.IsNullOrEmpty(oldListItemId) ? listFieldItem.FieldValue.BestMatch : listFieldItem.FieldValue.ListItemId;
                if (!String.IsNullOrEmpty(matchStr))
                {
                    // E.g. "Other - red" gives Other "red" and hint "Other: red".
                    itemValue.Other = matchStr.Replace("Other - ", "");
                    itemValue.hint = matchStr.Replace("Other -", "Other:");
                }
                itemValue.id = item.ItemID;
                // Resets ListItemId to the item id, so later lookups find the Other item again.
                listFieldItem.FieldValue.ListItemId = item.ItemID; // Replace the list item ID with the corrected one from the hits
            }
            else
            {
                itemValue.hint = item.Name;
                itemValue.id = listFieldItem.FieldValue.ListItemId;
            }


            // A correction rewrites the entry that still carries the old id, keeping its place in
            // the list.
            if (!String.IsNullOrEmpty(oldListItemId))
            {
                var fieldListItem = fieldToMap.fieldValue!.listValue?.value.FirstOrDefault(x => x.id == oldListItemId); // Find the existing value using the old list item ID
                if (fieldListItem is not null)
                {
                    // If no entry carries the old id, nothing changes.
                    fieldListItem.id = itemValue.id;
                    fieldListItem.hint = itemValue.hint;
                }
            }
            else
            {
                
                var listValue = fieldToMap.fieldValue?.listValue;
                if (listValue is not null && fieldToMap.fieldValue?.listValue is not null)
                {
                    // Single-select keeps one entry, and a multi-select list drops its placeholder
                    // before the first real value.
                    if (!listValue.isMultiSelect)
                        fieldToMap.fieldValue.listValue.value.Clear();
                    else if (listValue.value.FirstOrDefault()?.id == ActivitySectionFieldValueListValue.SelectPlaceholderId)
                        fieldToMap.fieldValue.listValue.value.Clear();
                    //We don't need to add a blank value here, because it will have already been added when the dropdown is filled with "None"
                    if (!fieldToMap.fieldValue.listValue.value.Contains(itemValue))
                        fieldToMap.fieldValue.listValue.value.Add(itemValue);
                }
            }

        }


    }
}
