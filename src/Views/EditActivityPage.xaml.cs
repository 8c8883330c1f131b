/*
 * Builds an editing form for an activity around its view model, then fills the form from either
 * saved errors or extracted field values. SetupUI queues FillPagePopulated on the UI thread and
 * waits on fillPageDone, so the constructor's follow-up step runs only after that source
 * completes. Extracted values come either from the view model's Extraction or from a later
 * SendExtractionMessage. MapFields routes each value by its data type to a mapper for that type.
 * On a back navigation, OnShellNavigating saves which sections are expanded, holds the navigation
 * until vm.GoBack finishes, and then releases messages, the recorder and the view model.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using MemoryToolkit.Maui;
using Microsoft.Maui.Controls.Shapes;
using Selvaro.Controls;
using Selvaro.Controls.ActivityFields;
using Selvaro.Model.API;
using Selvaro.Model.API.NLP;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.ViewModel;

namespace Selvaro.Views;

public partial class EditActivityPage
{
    EditActivityViewModel vm;
    bool hasIsExpandedChanged;
    /// <summary>
    /// SetupUI awaits this, so nothing in the constructor's continuation runs until it is
    /// completed.
    /// </summary>
    readonly TaskCompletionSource<bool> fillPageDone = new();
    public EditActivityPage(EditActivityViewModel _vm, ExtractionType extractionType = ExtractionType.None, List<string> errorFieldIds = null)
    {
        InitializeComponent();
        vm = _vm;
        BindingContext = vm;
        vm.extractionType = extractionType;
        vm.MainScrollView = MainScrollView;
        vm.MainContent = MainContent;
        // ContinueWith with no options runs whether SetupUI succeeded or faulted, and it may run
        // off the UI thread. MapFields moves its own work back onto the dispatcher.
        _ = SetupUI().ContinueWith(a =>
        {
            switch (extractionType)
            {
                //Not an extraction
                case ExtractionType.None:
                    vm.CheckErrorFields(errorFieldIds);
                    _ = vm.LoadDictation();
                    break;
                default:
                    // Only image extraction replaces the dictation text; other extraction types
                    // keep what the view model already holds.
                    if (extractionType == ExtractionType.Image)
                        vm.NoteDictationText = AppResources.ImageExtraction;
                    MapFields(vm.responseActivity, vm.Extraction);
                    break;
            }
        });
    }

    /// <summary>
    /// Calling UnregisterAll first means repeated calls never stack handlers. The handler
    /// unregisters itself after one message, so only the first extraction after each registration
    /// is applied.
    /// </summary>
    async void RegisterPageForExtraction(object? sender, EventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        WeakReferenceMessenger.Default.Register<SendExtractionMessage>(this, (a, newExtraction) =>
        {
            MapFields(vm.responseActivity, newExtraction.Value);
            WeakReferenceMessenger.Default.Unregister<SendExtractionMessage>(this);
        });
        if (vm.IsExtraction)
            await FixAfterKeyboardAsync();
    }

    async Task SetupUI()
    {
        // The page itself is passed as the sender, as if the event had fired.
        Dispatcher.Dispatch(() => FillPagePopulated(this, EventArgs.Empty));
        await fillPageDone.Task;
    }

    void MapFields(ResponseActivity responseActivity, ExtractFieldsResponse extraction)
    {
        // All mapping runs on the UI thread, one field at a time. A null activity, extraction or
        // field list returns without changing anything.
        Dispatcher.Dispatch(async () =>
        {
            if (responseActivity == null || extraction == null || extraction.Fields == null)
                return;
            foreach (var field in extraction.Fields)
            {
                try
                {
                    // Fields from every section are flattened, and sections with a null field list
                    // are skipped. If two fields share an id, the first one wins. An extracted
                    // field with no matching form field is ignored.
                    var fieldToMap = responseActivity.sections?
                                                    .Where(x => x.field != null)
                                                    .SelectMany(x => x.field)
                                                    .FirstOrDefault(x => x.id == field.FieldId);
                    if (fieldToMap == null)
                        continue;
                    // Enum.Parse is case-sensitive and throws on an unknown type name. The catch
                    // below then logs that field and moves on. Unhandled types skip the delay.
                    switch ((fieldDataType)Enum.Parse(typeof(fieldDataType), field.FieldDataType))
                    {
                        case fieldDataType.date: MapDates(field, fieldToMap); break;
                        case fieldDataType.integer: MapInts(field, fieldToMap); break;
                        case fieldDataType.list: await PopulateListFields(fieldToMap, field); break;
                        case fieldDataType.text: MapText(field, fieldToMap); break;
                        case fieldDataType.@bool: MapBools(field); break;
                        default: continue;
                    }
                    // This waits 25 ms after each mapped field; for example, ten mapped fields
                    // take at least 250 ms.
                    await Task.Delay(25);
                }
                catch (Exception e)
                {
                    // A failure on one field is logged with its value, and mapping continues with
                    // the next field.
                    App.Log($" -> DICTATE: error mapping fields at {field.FieldValue}: {e.Message}");
                }
            }
        });
    }

    /// <summary>
    /// The value is applied only when the form control for the id is a date field. DateTime.Parse
    /// uses the current culture, and a null value throws into the caller's catch.
    /// </summary>
    void MapDates(FieldValueModel field, ResponseActivitySectionField fieldToMap)
    {
        if (vm.GetFormField(field.FieldId, out var result))
        {
            if (result is ActivityDateField mappedField)
            {
                mappedField.Date = DateTime.Parse(field.FieldValue.ToString());
                fieldToMap.HighlightFFA = true;
                mappedField.CanResetColour = true;
            }
        }
    }

    void MapText(FieldValueModel field, ResponseActivitySectionField fieldToMap)
    {
        if (vm.GetFormField(field.FieldId, out var result))
        {
            if (result is ActivityTextField mappedField)
            {
                mappedField.Text = field.FieldValue?.ToString();
                fieldToMap.HighlightFFA = true;
                mappedField.CanResetColour = true;
            }
        }
    }

    /// <summary>
    /// Integer fields whose layout is "timespan" go to a duration control and are read as seconds.
    /// For example, "90" becomes 1 minute 30 seconds, and a null value becomes zero. Other integer
    /// fields receive the raw text.
    /// </summary>
    void MapInts(FieldValueModel field, ResponseActivitySectionField fieldToMap)
    {
        if (fieldToMap.layout == fieldDataType.timespan.ToString())
        {
            if (vm.GetFormField(field.FieldId, out var result))
            {
                if (result is ActivityDurationField mappedField)
                {
                    var resultValue = double.Parse(field.FieldValue?.ToString() ?? "0");
                    mappedField.Time = TimeSpan.FromSeconds(resultValue);
                    fieldToMap.HighlightFFA = true;
                    mappedField.CanResetColour = true;
                }
            }
        }
        else
        {
            if (vm.GetFormField(field.FieldId, out var result))
            {
                if (result is ActivityIntField mappedField)
                {
                    mappedField.Text = field.FieldValue?.ToString();
                    fieldToMap.HighlightFFA = true;
                    mappedField.CanResetColour = true;
                }
            }
        }
    }

    /// <summary>
    /// A null value counts as false. bool.Parse ignores case, and any other text throws into the
    /// caller's catch. Unlike the other mappers, this one sets no highlight.
    /// </summary>
    void MapBools(FieldValueModel field)
    {
        if (vm.GetFormField(field.FieldId, out var result))
        {
            if (result is ActivitySwitchField mappedField)
            {
                mappedField.IsToggled = bool.Parse(field.FieldValue?.ToString() ?? false.ToString());
            }
        }
    }

    /// <summary>
    /// This flag tells OnShellNavigating that section states need saving on pop.
    /// </summary>
    void OnIsExpandedChanged(object sender, EventArgs e)
    {
        hasIsExpandedChanged = true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Teardown is left active on Android and suppressed on every other platform each time the
        // page appears.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            TearDownBehavior.SetSuppress(this, false);
        else
            TearDownBehavior.SetSuppress(this, true);
        // The handler is attached only while the page is visible; OnDisappearing removes it.
        Shell.Current.Navigating += OnShellNavigating;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Shell.Current.Navigating -= OnShellNavigating;
    }

    async void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
    {
        // Because && binds tighter than ||, any Pop qualifies, while PopToRoot qualifies only when
        // this page is current.
        if (e.Source == ShellNavigationSource.Pop || e.Source == ShellNavigationSource.PopToRoot && Shell.Current.CurrentPage is EditActivityPage)
        {
            try
            {
                // The deferral is taken before the first await, while the navigation still waits for it.
                var deferral = vm.skipClosingProcess ? null : e.GetDeferral();
                // This builds a map from section name to its expanded state for non-extraction
                // pages only. Two sections with the same name make Add throw, which skips the
                // cleanup below.
                if (!vm.IsExtraction && hasIsExpandedChanged)
                {
                    Dictionary<string, bool> updatedSectionCollapseState = [];
                    foreach (var expander in MainContent.Children)
                    {
                        if (expander is Expander exp)
                        {
                            exp.ExpandedChanged -= OnIsExpandedChanged;
                            if (exp.BindingContext is ResponseActivitySection section && !string.IsNullOrEmpty(section.name))
                            {
                                updatedSectionCollapseState.Add(section.name, exp.IsExpanded);
                            }
                        }
                    }

                    await vm.UpdateSectionsCollapsedState(updatedSectionCollapseState);            
                }
                    

                // When skipClosingProcess is set, no deferral is taken, GoBack is not called, and
                // navigation continues at once.
                if (deferral != null)
                {
                    await vm.GoBack();
                    deferral.Complete();
                }

                // After this cleanup the page stops receiving extraction messages, and the view
                // model is no longer usable.
                WeakReferenceMessenger.Default.UnregisterAll(this);
                formFillEditor.DisposeRecorder();
                vm.Dispose();
                GC.Collect();
            }
            catch (Exception ex)
            {
                App.Log($" -> DISPOSE ERROR: {ex.Message}");
            }
        }
        // Pushing another page on Android suppresses this page's teardown; OnAppearing clears the
        // suppression again when the page returns.
        if (e.Source == ShellNavigationSource.Push && DeviceInfo.Platform == DevicePlatform.Android)
            TearDownBehavior.SetSuppress(this, true);
    }
}
