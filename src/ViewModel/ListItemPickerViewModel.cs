/*
 * Drives a list-field picker page. Navigation supplies the field, the entry that was tapped and
 * the form id. ShowItems then fills the page's ListView in one of two ways: with one level of the
 * list, taken from the parent id on top of the levels stack, or, while search text is set, with
 * the selectable matches from the whole list. Tapping a branch pushes a level; Close pops one or
 * leaves. Choosing a leaf writes a new entry into the field's listValue and navigates back.
 */
using CommunityToolkit.Maui.Views;
using Selvaro.Controls.Popups;
using Selvaro.Interface;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.ViewModel;

/// <summary>
/// Picks a list field's item: a level of the list at a time (an item that is not selectable opens
/// its sub-list), or matches of the search text anywhere in the list. The "Other" item asks for its text.
/// </summary>
public partial class ListItemPickerViewModel : BaseViewModel, IQueryAttributable
{
    /// <summary>
    /// Set by the page. While it is null, ShowItems has nowhere to show its results and drops them.
    /// </summary>
    public ListView? listView;

    [ObservableProperty]
    string searchText = string.Empty;

    ResponseActivitySectionField? selectedField;
    fetchActivityResponseActivitySectionFieldFieldValueListValueValue? selectedItem;
    string formId = string.Empty;

    /// <summary>The parent ids of the open sub-lists, the innermost last (null is the top level).</summary>
    readonly Stack<string?> levels = new();

    public ListItemPickerViewModel(IServiceCaller serviceCaller, BackGroundServices backGroundServicesCaller, IFirebaseEventTracker firebaseEventTrackerCaller)
        : base(serviceCaller, backGroundServicesCaller, firebaseEventTrackerCaller)
    {
    }

    string ListId => selectedField?.fieldValue?.listValue?.listRef?.id ?? string.Empty;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Each value is read with a type test, so a missing key or a value of the wrong type
        // leaves null (or an empty form id).
        selectedField = query.TryGetValue("selectedField", out object? field) ? field as ResponseActivitySectionField : null;
        selectedItem = query.TryGetValue("selectedItem", out object? item) ? item as fetchActivityResponseActivitySectionFieldFieldValueListValueValue : null;
        formId = query.TryGetValue("formId", out object? id) ? id as string ?? string.Empty : string.Empty;
        PageTitle = selectedField?.name ?? string.Empty;
        // The null entry is the top level. The stack must hold it before ShowItems runs, because
        // Peek on an empty stack throws.
        levels.Push(null);
        // The load is not awaited, so the list fills in only when the query finishes.
        _ = ShowItems();
    }

    /// <summary>
    /// Every change to the text reloads the list, and blank text goes back to the current level
    /// rather than to a search.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ShowItems();

    async Task ShowItems()
    {
        // The trimmed text is matched anywhere in the name, ignoring case in the current culture;
        // e.g. "ap" finds "Grape". Non-selectable branches never appear in search results.
        List<ListItemSqlModel> items = string.IsNullOrWhiteSpace(SearchText)
            ? await BackGroundServicesCaller.GetChildListItems(formId, ListId, levels.Peek())
            : [.. (await BackGroundServicesCaller.GetAllListItems(formId, ListId))
                .Where(x => x.Selectable && x.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(x => x.Ordinal)];
        // The assignment runs on the UI thread because the awaited query may resume on another
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (listView is not null)
                listView.ItemsSource = items;
        });
    }

    /// <summary>Back to the enclosing list from a sub-list, else closes the picker.</summary>
    [RelayCommand]
    async Task Close()
    {
        // While a search is showing, Close leaves the picker even from inside a sub-list. The
        // bottom null level is never popped here.
        if (levels.Count > 1 && string.IsNullOrWhiteSpace(SearchText))
        {
            levels.Pop();
            await ShowItems();
        }
        else
            await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    async Task SelectItem(ListItemSqlModel item)
    {
        try
        {
            ActivitySectionFieldValueListValue? listValue = selectedField?.fieldValue?.listValue;
            if (listValue is null)
                return;

            // A non-selectable item is a branch. Clearing a non-empty search also starts a reload
            // through OnSearchTextChanged before the push.
            if (!item.Selectable)
            {
                SearchText = string.Empty;
                levels.Push(item.ItemID);
                await ShowItems();
                return;
            }

            fetchActivityResponseActivitySectionFieldFieldValueListValueValue value = new() { id = item.ItemID, hint = item.Name };
            if (item.Other)
            {
                // Reopening the same Other entry starts the editor with its earlier text; any
                // other case starts it empty.
                string startingText = selectedItem?.id == item.ItemID ? selectedItem.Other ?? string.Empty : string.Empty;
                // A popup result that is not a string leaves the field unchanged and keeps the
                // picker open.
                if (await Shell.Current.ShowPopupAsync(new EditorPopup(startingText)) is not string other)
                    return;
                if (string.IsNullOrWhiteSpace(other))
                {
                    await App.DisplayToastAsync(AppResources.OtherFieldError);
                    return;
                }
                value.Other = other.Trim();
                // E.g. for an item named "Other" with typed text " red ", Other becomes "red" and
                // the hint becomes "Other: red".
                value.hint = $"{item.Name}: {value.Other}";
            }

            // Single-select keeps at most one entry, and a placeholder is dropped before the first
            // real pick. After this Clear, IndexOf below finds nothing, so the value is appended.
            if (!listValue.isMultiSelect || listValue.HasSelectPlaceholder())
                listValue.value.Clear();

            // Stays -1 when the picker was opened without a tapped entry.
            int index = selectedItem is null ? -1 : listValue.value.IndexOf(selectedItem);
            // A tapped entry is replaced; an item already chosen (other than "Other") is not added twice.
            if (index >= 0)
                listValue.value[index] = value;
            else if (item.Other || listValue.value.All(x => x.id != item.ItemID))
                listValue.value.Add(value);

            await Shell.Current.GoToAsync("..");
        }
        catch (Exception e)
        {
            // On any failure the error is only logged and the picker stays open.
            App.Log(e);
        }
    }
}
