/*
 * Backs the activity form editor: it holds the activity being edited, a map from each field id to
 * its view and field model, and the note dictation text. Change detection compares the activity's
 * current XML and note with snapshots taken by SetOldObject, LoadDictation or the extraction
 * constructor, and Save, New, Duplicate and GoBack use it to decide whether to save or prompt. A
 * save writes the activity and its note locally, refreshes the dashboard, then sends the activity
 * to the server when connected and not saving a draft. The form-fill assistant sends the note or a
 * photo for extraction and pushes a second, extraction-mode instance onto an XML copy of the
 * activity, whose ConfirmFields brings the Extraction in line with the user's edits and broadcasts
 * it. Validation, the toggle commands and ConfirmFields act only on fields registered through
 * AddFieldToDictionary, and Dispose undoes the connectivity and messenger subscriptions made by
 * InitializeNLPService.
 */
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Graphics.Platform;
using System.Collections.ObjectModel;
using System.Reflection.Metadata;
using System.Text;
using Selvaro.Constant;
using Selvaro.Controls;
using Selvaro.Controls.ActivityFields;
using Selvaro.Controls.Popups;
using Selvaro.Model;
using Selvaro.Model.API;
using Selvaro.Model.API.NLP;
using Selvaro.Model.SQL;
using Selvaro.Model.SQL.NLP;
using Selvaro.Resx;
using Selvaro.Utilities;
using Selvaro.Views;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using FetchActivityDetailApiModel = Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.ViewModel;

public partial class EditActivityViewModel : BaseViewModel
{
    #region Variables
    /// <summary>
    /// The activity being edited. CreateNewActivity replaces it with a template copy, and a failed
    /// server save replaces it with the result of TryUpdateActivityForm. Its XML serialization is
    /// both the locally stored content and the basis of change detection.
    /// </summary>
    public FetchActivityDetailApiModel.ResponseActivity? responseActivity { get; set; }

    /// <summary>
    /// True when either the activity's evalRole string or its form's EvalRole is evaluation.
    /// SaveActivityAsync then stamps the evaluation role and moves notEvaluated to incomplete, and
    /// Save writes an evaluation whose status is changed even when nothing was edited.
    /// </summary>
    [ObservableProperty]
    bool isEvaluation;

    /// <summary>
    /// Set from outside. Only ConfirmFields reads it: the corrected extraction goes back to the
    /// service only when it is Text.
    /// </summary>
    public ExtractionType extractionType;
    /// <summary>
    /// True for activities not opened from the device store and after New or Duplicate. It lets
    /// Save write without edits, allows draft saving, and hides the evaluation status.
    /// </summary>
    private bool isNew;
    private bool isDraft;

    [ObservableProperty]
    string evaluationStatus = string.Empty;

    [ObservableProperty]
    bool showEvaluationStatus;

    [ObservableProperty]
    bool showViewEvaluationButton;

    public ExtractFieldsResponse? Extraction;

    /// <summary>
    /// CheckValidation offers a draft save instead of a plain error only when this is true.
    /// </summary>
    public bool canSaveAsDraft => isNew || isDraft;

    /// <summary>
    /// Set to true just before each navigation that this view model starts after a save with
    /// pop-to-root or after a delete. Only outside code reads it.
    /// </summary>
    public bool skipClosingProcess { get; private set; }

    [ObservableProperty]
    bool isActionVisible = true;

    [ObservableProperty]
    string noteDictationText = string.Empty; // current state of the note dictation field

    /// <summary>
    /// LoadDictation and the extraction constructor also set this, so that a note loaded or handed
    /// in does not count as an edit.
    /// </summary>
    string oldNoteDictationText = string.Empty; // state of NoteDictationText when the activity is initially set

    /// <summary>
    /// Empty until SetOldObject runs. While it is empty, CheckActivityChanged reports a change only
    /// when the note differs.
    /// </summary>
    string oldObject = string.Empty; // state of the responseActivity when the activity is initially set

    /// <summary>Stores ViewInForm classes wrapping View and ResponseActivitySectionField objects via the Field ID as the key</summary>
    Dictionary<string, ViewInForm> FormFields = [];

    /// <summary>
    /// True only for the instance built by the extraction constructor. GoBack then returns without
    /// prompting, and InitializeNLPService leaves the assistant disabled.
    /// </summary>
    [ObservableProperty]
    bool isExtraction;

    /// <summary>
    /// This flag and the three visibility flags below are set once in InitializeNLPService from the
    /// user's NLP metadata and app-wide switches.
    /// </summary>
    [ObservableProperty]
    bool isNLPServiceVisible;

    /// <summary>
    /// Also follows connectivity changes and UpdateNLPAvailabilityMessage once InitializeNLPService
    /// has subscribed.
    /// </summary>
    [ObservableProperty]
    bool isNLPServiceEnabled;

    [ObservableProperty]
    bool isImageFormFillingVisible;

    [ObservableProperty]
    bool isTextFormFillingVisible;

    [ObservableProperty]
    bool isDictationFormFillingVisible;
    /// <summary>
    /// Validate scrolls this to the first invalid field, and CheckErrorFields does nothing while it
    /// is null.
    /// </summary>
    public ScrollView? MainScrollView;
    /// <summary>
    /// The toggle commands dereference this with ! to walk its Expander children, so they need it
    /// to be set before they run.
    /// </summary>
    public VerticalStackLayout? MainContent;
    /// <summary>
    /// Guid of the linked evaluation. ViewEvaluation loads it and opens it read-only when it is not
    /// blank.
    /// </summary>
    string associatedGuid = string.Empty;

    #endregion

    #region Constructors
    /// <summary>
    /// The evaluation status is shown only for existing activities with an evaluation role and a
    /// status other than notEvaluated.
    /// An activity not opened from the device's store (a form's template) is new. A read-only one
    /// has no actions and no form-fill assistant. This page has no "view associated activity" button
    /// to hide.
    /// </summary>
    public EditActivityViewModel(FetchActivityDetailApiModel.ResponseActivity? responseActivity, string evaluationStatus = "", bool showViewEvaluationButton = false, string associatedGuid = "",
        bool isReadOnly = false, bool isOpenOffline = false, bool hideViewAssociatedActivityButton = false, bool isDraft = false)
    {
        // These locals shadow the fields of the same name. For example, isReadOnly true with
        // isOpenOffline true gives an existing activity with no actions and no assistant, while
        // isOpenOffline false makes the activity new.
        bool isNew = !isOpenOffline, isActionVisible = !isReadOnly, showNLPService = !isReadOnly;

        this.responseActivity = responseActivity;

        EvaluationStatus = evaluationStatus;

        // All four conditions must hold. For example, an existing activity with role evaluation
        // and status complete shows its status, while any new activity, or one with an empty or
        // notEvaluated status, hides it.
        ShowEvaluationStatus = responseActivity?.evalRole != formEvalRole.noEvalRole.ToString() && !string.IsNullOrEmpty(EvaluationStatus)
            && EvaluationStatus != EvaluationStatusValue.notEvaluated.ToString() && !isNew;

        IsEvaluation = responseActivity?.evalRole == formEvalRole.evaluation.ToString() ||
                       responseActivity?.form?.EvalRole == formEvalRole.evaluation;

        ShowViewEvaluationButton = showViewEvaluationButton;

        // The page title is the form's name, or empty when there is no form.
        PageTitle = responseActivity?.form?.Name ?? string.Empty;

        IsActionVisible = isActionVisible;

        this.associatedGuid = associatedGuid;

        this.isNew = isNew;

        this.isDraft = isDraft;

        // A read-only activity gets no assistant, so no connectivity or messenger subscription is
        // made for it.
        if (showNLPService)
        {
            InitializeNLPService();
        }
    }

    /// <summary>
    /// Builds the review page for an extraction. Both note snapshots take the dictation so the note
    /// alone is not a change, and the activity is treated as existing with no actions. IsExtraction
    /// is set before InitializeNLPService, which then computes IsNLPServiceEnabled as false.
    /// </summary>
    public EditActivityViewModel(FetchActivityDetailApiModel.ResponseActivity _responseActivity, string dictation, ExtractFieldsResponse extraction)
    {
        responseActivity = _responseActivity;

        NoteDictationText = dictation;

        oldNoteDictationText = dictation;

        Extraction = extraction;

        isNew = false;

        IsActionVisible = false;

        IsExtraction = true;

        IsNLPServiceEnabled = false;

        InitializeNLPService();
    }

    /// <summary>The field preview's: an activity given as "responseActivity", if any, read-only.</summary>
    public EditActivityViewModel(Dictionary<string, object> parameters)
        : this(parameters.GetValueOrDefault("responseActivity") as FetchActivityDetailApiModel.ResponseActivity, isReadOnly: true, isOpenOffline: true)
    {
    }

    #endregion

    #region Commands

    [RelayCommand]
    async Task Save()
    {
        try
        {
            // Computed before CheckValidation, because Validate can turn whitespace-only text
            // values into null and so change the XML compared here.
            bool activityChanged = CheckActivityChanged();

            bool isValid = await CheckValidation();

            // An evaluation whose status is already changed is saved even without edits.
            bool evalChanged = IsEvaluation && responseActivity?.evaluationStatus == EvaluationStatusValue.changed.ToString();

            // When the form is invalid, CheckValidation has already shown the error and may have
            // saved a draft, so nothing more happens here.
            if (isValid)
            {
                // A valid form is written only if something changed or the activity is new, a
                // draft, or a changed evaluation; otherwise a "not modified" toast is shown.
                if (activityChanged || isNew || isDraft || evalChanged)
                {
                    await SaveActivityAsync();
                }
                else
                {
                    await App.DisplayToastAsync(AppResources.ActivityNotmodified);
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    [RelayCommand]
    async Task SaveAsDraft(ActivityActionsPopup popup)
    {
        try
        {
            // Saves locally as a draft and pops to the root, which skips the server step, then
            // closes the popup.
            await SaveActivityAsync(true, true);
            popup.Close();
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// Order matters: statuses are adjusted, the XML is saved locally together with the note, the
    /// dashboard is refreshed, navigation happens, and only then is the server called. A null
    /// activity does nothing. The server step is skipped for drafts, when offline, or when there is
    /// no current user.
    /// </summary>
    async Task SaveActivityAsync(bool popToRoot = true, bool saveAsDraft = false)
    {
        try
        {
            if (responseActivity is null)
            {
                return;
            }

            // Read before any status change below, so it reflects the status the activity had on
            // entry.
            bool isComplete = responseActivity.evaluationStatus == EvaluationStatusValue.complete.ToString();

            // For example, an evaluation with status notEvaluated becomes incomplete, and a
            // non-evaluation with status complete becomes changed, so a reported completion is
            // marked as edited.
            if (IsEvaluation)
            {
                responseActivity.evalRole = formEvalRole.evaluation.ToString();

                if (responseActivity.evaluationStatus == EvaluationStatusValue.notEvaluated.ToString())
                {
                    responseActivity.evaluationStatus = EvaluationStatusValue.incomplete.ToString();
                }
            }
            else if (isComplete)
            {
                responseActivity.evaluationStatus = EvaluationStatusValue.changed.ToString();
            }

            // The same content object, keyed by the activity guid, feeds both the local save and
            // the online save.
            ActivityContentsSqlModel activityContentsSqlModel = new() { ID = responseActivity.guid, XMLContents = responseActivity.SerializeXml() };

            ActivityWrapperSqlModel? createActivityWrapper = await BackGroundServicesCaller.SaveOfflineActivity(activityContentsSqlModel, responseActivity, saveAsDraft);

            await BackGroundServicesCaller.SaveDictation(responseActivity.form?.Id ?? string.Empty, NoteDictationText, responseActivity.guid ?? string.Empty);

            await App.RefreshDashboardAndSummaries(createActivityWrapper);

            if (popToRoot)
            {
                // Set before popping so that it is already true when the page closes.
                skipClosingProcess = true;

                await Shell.Current.Navigation.PopToRootAsync();
            }

            if (saveAsDraft)
            {
                return;
            }

            // Offline saves of activities with an evaluation role end with a toast saying the
            // status updates online.
            if (App.IsConnected)
            {
                UserDetail? user = App.UserManager.GetCurrentUser();

                if (user is null)
                {
                    return;
                }

                (ActivityWrapperSqlModel? updatedActivityWrapper, Exception? exception) = await BackGroundServicesCaller.SaveOnlineActivity(user, activityContentsSqlModel);

                // On success the dashboard is refreshed again from the wrapper returned by the
                // server, and the toast text depends on that wrapper's EvalRole.
                if (exception is null)
                {
                    await App.RefreshDashboardAndSummaries(updatedActivityWrapper);

                    await App.DisplayToastAsync(updatedActivityWrapper?.EvalRole == formEvalRole.evaluation.ToString() ? AppResources.EvaluationSaved : AppResources.ActivitySaved);
                }
                else
                {
                    string errorMessage = string.Format(AppResources.SaveToServerError, exception.Message);

                    // Choosing to open the activity reopens it in a new editor; dismissing leaves
                    // the locally saved copy as it is.
                    if (await Shell.Current.DisplayAlert(AppResources.Error, errorMessage, AppResources.OpenActivity, AppResources.Dismiss))
                    {
                        List<string> errorFieldIds = [];

                        // Only SaveActivityException carries the failed field ids. In that case
                        // the activity is also replaced with the result of TryUpdateActivityForm
                        // before reopening.
                        if (exception is SaveActivityException eae)
                        {
                            errorFieldIds.AddRange(eae.ValidationErrorFieldIds);

                            responseActivity = await BackGroundServicesCaller.TryUpdateActivityForm(responseActivity);
                        }

                        // The reopened editor keeps this one's read-only state and passes !isNew
                        // as isOpenOffline, so an existing activity stays existing. It hides the
                        // associated-activity button, is not a draft, and receives the failed
                        // field ids.
                        _ = Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(responseActivity, EvaluationStatus, ShowViewEvaluationButton, associatedGuid, !IsActionVisible, !isNew, true, false), ExtractionType.None, errorFieldIds));
                    }
                }
            }
            else if (responseActivity.evalRole != formEvalRole.noEvalRole.ToString())
            {
                await App.DisplayToastAsync(AppResources.StatusUpdateOnline);
            }
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    /// <summary>
    /// The popup is closed first. Nothing happens without the shell view model or a guid. When the
    /// tab view model or the stored wrapper is missing, the page just navigates back without
    /// deleting; when DeleteMethod returns false, it stays.
    /// </summary>
    [RelayCommand]
    async Task Delete(ActivityActionsPopup popup)
    {
        try
        {
            await popup.CloseAsync();

            if (Shell.Current?.BindingContext is AppShellViewModel shellViewModel && !string.IsNullOrEmpty(responseActivity?.guid))
            {
                ActivityWrapperSqlModel? activityWrapper = await BackGroundServicesCaller.ActivityWrapperByGuid(responseActivity.guid);

                ActivityTabViewModel? activityTabViewModel = shellViewModel.ActivityTabViewModel;

                if (activityTabViewModel is not null && activityWrapper is not null)
                {
                    if (await activityTabViewModel.DeleteMethod(activityWrapper))
                    {
                        skipClosingProcess = true;

                        await Shell.Current.GoToAsync("..");
                    }
                }
                else
                {
                    skipClosingProcess = true;

                    await Shell.Current.GoToAsync("..");
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// Called by the page when leaving. Extraction pages and unchanged activities return at once.
    /// Choosing Save with a valid form saves without popping to the root, choosing Discard does
    /// nothing, and an invalid form goes through CheckValidation's draft offer.
    /// </summary>
    public async Task GoBack()
    {
        try
        {
            if (IsExtraction)
            {
                return;
            }

            if (!CheckActivityChanged())
            {
                return;
            }

            if (await Shell.Current.DisplayAlert(AppResources.SaveChanges, AppResources.SaveChangeMessage, AppResources.Save, AppResources.Discard))
            {
                bool isValid = await CheckValidation();

                if (isValid)
                {
                    await SaveActivityAsync(false);
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    [RelayCommand]
    async Task More(Button button)
    {
        try
        {
            // The popup is given this view model and anchored to the pressed button.
            await Shell.Current.ShowPopupAsync(new ActivityActionsPopup(this) { Anchor = button });
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// An unchanged activity is replaced at once. Otherwise the user may save first; Cancel, or a
    /// failed validation, abandons both the save and the new activity.
    /// </summary>
    [RelayCommand]
    async Task New()
    {
        try
        {
            if (!CheckActivityChanged())
            {
                await CreateNewActivity();

                return;
            }

            if (await Shell.Current.DisplayAlert(AppResources.SaveChanges, AppResources.SaveChangeMessage, AppResources.Save, AppResources.Cancel))
            {
                if (await CheckValidation())
                {
                    // The save ends before the new activity replaces this one, so each of its
                    // steps (content, note, server) is for this activity.
                    await SaveActivityAsync(false);

                    await CreateNewActivity();
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// Runs after New and Duplicate. Each disabled view is enabled again. A read-only field loses
    /// its ReadOnly flag only when its view has a title carrying the lock, and InitializeTitle then
    /// clears that lock; other read-only fields keep the flag even though their view becomes
    /// enabled.
    /// </summary>
    void ReEnableFields()
    {
        foreach (ViewInForm view in FormFields.Values)
        {
            if (view.View.IsEnabled == false)
            {
                if (view.Field.ReadOnly)
                {
                    if (view.View is IFieldWithTitle editor && editor.LabelTitle.FormattedText is not null)
                    {
                        view.Field.ReadOnly = false;

                        InitializeTitle(editor.LabelTitle, view.Field);
                    }
                }

                view.View.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Loads the form's template XML from local storage and rebinds each registered view to the
    /// matching template field. It then gives the activity a new guid, sets today's dates, takes a
    /// snapshot and re-enables fields. A missing form wrapper leaves everything unchanged.
    /// </summary>
    async Task CreateNewActivity()
    {
        try
        {
            FormWrapperSqlModel? formWrapper = await BackGroundServicesCaller.GetActivityFormWrapper(responseActivity?.form?.Id ?? string.Empty);

            if (formWrapper is null)
            {
                return;
            }

            // Set before the template is deserialized, so it stays true even if deserialization
            // returns null.
            isNew = true;

            responseActivity = CommonClass.Deserialize<FetchActivityDetailApiModel.ResponseActivity>(formWrapper.WrappedTemplateXml);

            if (responseActivity is null)
            {
                return;
            }

            IEnumerable<FetchActivityDetailApiModel.ResponseActivitySectionField> allFields =
            responseActivity.sections
                ?.Where(x => x.field != null)
                .SelectMany(x => x.field) ?? [];

            foreach (FetchActivityDetailApiModel.ResponseActivitySectionField item in allFields)
            {
                // Template fields with no registered view are skipped. A view is rebound only when
                // its id is present in the template.
                if (FormFields.TryGetValue(item.id ?? string.Empty, out ViewInForm? view))
                {
                    view.View.BindingContext = item;
                    view.Field = item;
                    // The field's rules check the template's field from now on.
                    foreach (ActivityFieldValidation validation in (view.View as UraniumUI.Material.Controls.InputField)?.Validations.OfType<ActivityFieldValidation>() ?? [])
                        validation.Field = item;

                    if (item.layout == fieldDataType.list.ToString())
                    {
                        // List fields are reset to the placeholder, and scale sliders are moved
                        // back to 0.
                        item.fieldValue?.listValue?.AddSelectPlaceholderIfNeeded();
                    }
                    else if (item.layout == fieldDataType.scale.ToString())
                    {
                        (view.View as ActivitySliderField)?.SetValue(0);
                    }
                }
            }

            // The new guid gives the next save its own content ID instead of overwriting the
            // previous activity.
            responseActivity.guid = Guid.NewGuid().ToString();

            responseActivity = HelperFormDateSetToday.SetTodayDate(responseActivity);

            ShowTodayInDateFields();

            ShowEvaluationStatus = false;

            // The snapshot is taken after today's dates are set, so those dates are not counted as
            // edits; Save still writes because isNew is true.
            SetOldObject();

            ReEnableFields();

            await App.DisplayToastAsync(AppResources.Created);

            FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_CREATE_ACTIVITY_EDITOR, FirebaseAnalytics.GetFireBasePreData(true, null));
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    /// <summary>The date values set today are not seen by the date controls bound to them: each is told.</summary>
    void ShowTodayInDateFields()
    {
        // Sets DateTime.Today on every registered date control in the form.
        foreach (ActivityDateField dateField in FormFields.Values.Select(x => x.View).OfType<ActivityDateField>())
            dateField.Date = DateTime.Today;
    }

    /// <summary>
    /// Same flow as New, but the popup is closed first and the current field values are kept.
    /// </summary>
    [RelayCommand]
    async Task Duplicate(ActivityActionsPopup popup)
    {
        try
        {
            await popup.CloseAsync();

            if (!CheckActivityChanged())
            {
                await DuplicateActivity();

                return;
            }

            if (await Shell.Current.DisplayAlert(AppResources.SaveChanges, AppResources.SaveChangeMessage, AppResources.Save, AppResources.Cancel))
            {
                if (await CheckValidation())
                {
                    // As in New, the save ends before DuplicateActivity changes the guid.
                    await SaveActivityAsync(false);

                    await DuplicateActivity();
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// The form wrapper is loaded only to check that the form exists locally; when it is missing,
    /// the activity stays as it is. Otherwise the current values are kept under a new guid, with
    /// today's dates, a new snapshot and re-enabled fields. IsBusy stays true until the finally
    /// block.
    /// </summary>
    async Task DuplicateActivity()
    {
        try
        {
            FormWrapperSqlModel? formWrapper = await BackGroundServicesCaller.GetActivityFormWrapper(responseActivity?.form?.Id ?? string.Empty);

            if (formWrapper is null)
            {
                return;
            }

            IsBusy = true;

            isNew = true;

            if (responseActivity is not null)
            {
                responseActivity.guid = Guid.NewGuid().ToString();

                responseActivity = HelperFormDateSetToday.SetTodayDate(responseActivity);

                ShowTodayInDateFields();

                ShowEvaluationStatus = false;

                SetOldObject();

                ReEnableFields();

                await App.DisplayToastAsync(AppResources.DuplicateActivityCreated);

                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_DUPLICATE_ACTIVITY_EDITOR, FirebaseAnalytics.GetFireBasePreData(true, null));
            }
        }
        catch (Exception e)
        {
            App.Log(e);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    void ToggleHighlightRequiredFields()
    {
        // Flips the app-wide setting, persists it, and applies it to the required fields only;
        // optional fields are left untouched.
        bool newValue = !App.HighlightRequiredFields;

        App.HighlightRequiredFields = newValue;

        Preferences.Set(Constants.HighlightRequiredFieldsKey, newValue);

        foreach (ViewInForm formField in FormFields.Values)
        {
            if (formField.Field.required)
            {
                formField.Field.HighlightRequired = newValue;
            }
        }
    }

    [RelayCommand]
    void ToggleOptionalFields()
    {
        // Flips and persists the setting, then hides or shows every optional field view and every
        // section whose fields are all optional.
        bool newValue = !App.HideOptionalFields;

        App.HideOptionalFields = newValue;

        Preferences.Set(Constants.HideOptionalFieldsKey, newValue);

        // Toggle individual fields
        foreach (ViewInForm formField in FormFields.Values)
        {
            if (formField.Field.required == false)
            {
                formField.View.IsVisible = !newValue;
            }
        }

        // Toggle sections
        foreach (IView child in MainContent!.Children)
        {
            if (child is Expander expander)
            {
                if (expander.BindingContext is FetchActivityDetailApiModel.ResponseActivitySection section &&
                    section.field != null)
                {
                    // For example, a section with three optional fields is hidden, while a section
                    // with one required field stays visible. A section with an empty field array
                    // also counts as all optional.
                    bool allFieldsOptional = section.field.All(x => x.required == false);

                    if (allFieldsOptional)
                    {
                        expander.IsVisible = !newValue;
                    }
                }
            }
        }
    }

    [RelayCommand]
    void ToggleHighContrastTitles()
    {
        // Flips and persists the setting and repaints every section header Grid, using the app's
        // TitleHighlight colour or no background.
        bool newValue = !App.HighContrastSectionTitles;

        App.HighContrastSectionTitles = newValue;

        Preferences.Set(Constants.HighContrastSectionTitlesKey, newValue);

        foreach (IView child in MainContent!.Children)
        {
            if (child is Expander expander)
            {
                if (expander.Header is Grid grid)
                {
                    grid.BackgroundColor = newValue ?
                        (Color)App.Colours["TitleHighlight"] : Colors.Transparent;
                }
            }
        }
    }

    [RelayCommand]
    async Task OpenList(object[] values)
    {
        try
        {
            // values[0] is the field and values[1] is the tapped entry, which may be null. A field
            // without a list value is ignored.
            FetchActivityDetailApiModel.ResponseActivitySectionField? selectedField = values[0] as FetchActivityDetailApiModel.ResponseActivitySectionField;

            if (selectedField?.fieldValue?.listValue is null)
            {
                return;
            }

            fetchActivityResponseActivitySectionFieldFieldValueListValueValue? selectedItem = values[1] as fetchActivityResponseActivitySectionFieldFieldValueListValueValue;

            if (selectedField.fieldValue.listValue.isMultiSelect == false)
            {
                await ShowListItemPicker(selectedField, selectedItem);
            }
            else
            {
                // For example, with maxSelectable 3 and three entries selected, a tap shows the
                // too-many warning, while tapping an entry that has Other text still opens the
                // picker.
                if (selectedField.fieldValue.listValue.value.Count < selectedField.fieldValue.listValue.maxSelectable ||
                    (selectedItem is not null && selectedItem.Other is not null))
                {
                    await ShowListItemPicker(selectedField, selectedItem);
                }
                else
                {
                    await App.DisplayToastAsync(AppResources.TooManyWarning);
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    async Task ShowListItemPicker(FetchActivityDetailApiModel.ResponseActivitySectionField selectedField,
        fetchActivityResponseActivitySectionFieldFieldValueListValueValue? selectedItem)
    {
        // The picker page receives the field, the tapped entry and the form id as query
        // parameters.
        var navParams = new ShellNavigationQueryParameters
        {
            {"selectedField", selectedField},
            {"selectedItem", selectedItem },
            {"formId", responseActivity?.form?.Id ?? string.Empty }
        };

        await Shell.Current.GoToAsync($"{nameof(ListItemPickerPage)}", navParams);
    }

    [RelayCommand]
    async Task ViewEvaluation()
    {
        try
        {
            // The linked evaluation is opened read-only and not new, with no evaluation or
            // associated-activity buttons. A blank guid, or an evaluation that is not found, does
            // nothing.
            if (!string.IsNullOrWhiteSpace(associatedGuid))
            {
                FetchActivityDetailApiModel.ResponseActivity? _responseActivity = await BackGroundServicesCaller.GetActivityByGuid(associatedGuid, false);

                if (_responseActivity is not null)
                {
                    IsBusy = false;

                    _ = Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(_responseActivity, EvaluationStatus, false, "", true, true, true, false), ExtractionType.None));
                }
            }
        }
        catch (Exception e)
        {
            App.Log(" -> EvaluationViewOpenCommand: Error EvaluationView: " + e.ToString());
        }
    }

    [RelayCommand]
    void RemoveItem(Grid listItemGrid)
    {
        // The field is taken from the grandparent's binding context and the entry from the row
        // grid's own binding context.
        FetchActivityDetailApiModel.ResponseActivitySectionField? selectedField =
            (listItemGrid.Parent.Parent as Element)?.BindingContext as FetchActivityDetailApiModel.ResponseActivitySectionField;

        if (selectedField?.fieldValue?.listValue is null)
        {
            return;
        }

        fetchActivityResponseActivitySectionFieldFieldValueListValueValue? selectedItem = listItemGrid.BindingContext as fetchActivityResponseActivitySectionFieldFieldValueListValueValue;

        if (selectedItem is not null)
        {
            // While the list holds the select placeholder, nothing is removed. Removing the last
            // real entry brings the placeholder back.
            if (selectedField.fieldValue.listValue.HasSelectPlaceholder())
            {
                return;
            }

            selectedField.fieldValue.listValue.value.Remove(selectedItem);

            selectedField.fieldValue.listValue.AddSelectPlaceholderIfNeeded();
        }
    }

    public void SetOldObject()
    {
        // Until this runs, CheckActivityChanged only compares the note.
        oldObject = responseActivity.SerializeXml(); 
    }

    #endregion

    #region NonCommands 

    public void InitializeTitle(Label label, FetchActivityDetailApiModel.ResponseActivitySectionField field)
    {
        // A read-only field's title carries a lock; ReEnableFields clears it when the field becomes editable.
        label.FormattedText = field.ReadOnly ? new FormattedString { Spans = { new Span { Text = field.name + " " }, new Span { Text = "\uE897", FontFamily = "MaterialSharpFilled" } } } : null;
    }

    /// <summary>A button picker chooses from its list like a list field.</summary>
    public IAsyncRelayCommand<object[]> ButtonPickerFieldCommand => OpenListCommand;

    /// <summary>A signature is taken as the signer's typed name, kept as the field's text.</summary>
    [RelayCommand]
    async Task SignatureField(object[] values)
    {
        // Only fields with a non-null value are handled. The prompt starts from the stored text;
        // Cancel returns null and leaves it unchanged, while an empty answer is stored. A missing
        // text value is created first.
        if (values[0] is FetchActivityDetailApiModel.ResponseActivitySectionField { fieldValue: { } fieldValue } field)
        {
            string? name = await Shell.Current.DisplayPromptAsync(field.name, null, AppResources.Ok, AppResources.Cancel, initialValue: fieldValue.textValue?.Value ?? string.Empty);
            if (name is not null)
                (fieldValue.textValue ??= new()).Value = name;
        }
    }

    public async Task<double> GetSliderMaxValueAsync(string formId, string listId)
    {
        // The maximum equals the number of list items; for example, 5 items give 5.
        return (await BackGroundServicesCaller.GetAllListItems(formId, listId)).Count;
    }

    /// <summary>
    /// Snaps the slider to a whole number and stores the list item at that index as the field's
    /// single value. For example, 2.6 becomes 3; with 5 items the fourth item's id and name are
    /// stored, while an index of 5 or more stores nothing. The items are read again on every
    /// change.
    /// </summary>
    public async void SliderValueChanged(object sender, ValueChangedEventArgs e)
    {
        int newValue = (int)Math.Round(e.NewValue);

        if (sender is not Slider slider)
        {
            return;
        }

        // Writing the rounded value back moves the thumb to the whole number.
        slider.Value = newValue;

        FetchActivityDetailApiModel.ResponseActivitySectionField? scaleField = slider.BindingContext as FetchActivityDetailApiModel.ResponseActivitySectionField;

        string formId = responseActivity?.form?.Id ?? string.Empty;

        string listId = scaleField?.fieldValue?.listValue?.listRef?.id ?? string.Empty;

        List<ListItemSqlModel> listItems = await BackGroundServicesCaller.GetAllListItems(formId, listId);

        if (listItems.Count > 0 && newValue < listItems.Count)
            {
            ListItemSqlModel? listItem = listItems[newValue];

                if (listItem is not null)
                {
                    if (scaleField?.fieldValue?.listValue is not null)
                    {
                        // The first entry's id and hint are overwritten in place instead of a new
                        // entry being added.
                        scaleField.fieldValue.listValue.AddSelectPlaceholderIfNeeded();
                        scaleField.fieldValue.listValue.value[0].id = listItem.ItemID;
                        scaleField.fieldValue.listValue.value[0].hint = listItem.Name;
                    }
                }
            }
    }

    /// <summary>
    /// The dictionary maps section names to their expanded state. Only stored sections whose state
    /// differs are changed, and all of them are written back in one call only if at least one
    /// changed. For example, {"Details": false} against a stored expanded Details updates that one
    /// section.
    /// </summary>
    public async Task UpdateSectionsCollapsedState(Dictionary<string, bool> sectionsDict)
    {
        List<FormSectionSqlModel> formSections = await BackGroundServicesCaller.GetSectionsForForm(responseActivity?.form?.Id);
        
        if (formSections.Count == 0) 
        {
            return;
        }

        bool wasUpdated = false;

        foreach (FormSectionSqlModel formSection in formSections)
        {
            if (sectionsDict.TryGetValue(formSection.Name, out bool isExpanded))
            {
                if (formSection.IsExpanded != isExpanded)
                {
                    formSection.IsExpanded = isExpanded;
                    
                    wasUpdated = true;
                }
            }
        }

        if (wasUpdated)
        {
            await BackGroundServicesCaller.UpdateFormSections(formSections);
        }

    }

    /// <summary>
    /// Returns true only when every input field is valid. Otherwise it shows the names of the
    /// invalid fields, offering a draft save when allowed; choosing it saves and pops to the root.
    /// It returns false either way, so callers never save again.
    /// </summary>
    private async Task<bool> CheckValidation()
    {
        StringBuilder errorMessageString = new();

        bool hasValidated = Validate(errorMessageString);

        if (hasValidated)
        {
            return true;
        }
        else
        {
            if (canSaveAsDraft)
            {
                if (await Shell.Current.DisplayAlert(AppResources.FormValidationOrSaveDraftError, errorMessageString.ToString(), AppResources.SaveAsDraft, AppResources.Cancel))
                {
                    await SaveActivityAsync(true, true);
                }
            }
            else
            {
                await Shell.Current.DisplayAlert(AppResources.FormValidationError, errorMessageString.ToString(), AppResources.Ok);
            }

            return false;
        }
    }

    /// <summary>
    /// Whitespace-only text values become null first. Then each InputField is checked, shows its
    /// own message when invalid, and adds its field name to the list. The first invalid view found
    /// in dictionary order is scrolled to, without waiting for the scroll.
    /// </summary>
    private bool Validate(StringBuilder errorMessageString)
    {
        bool hasValidated = true;

        View? view = null;

        foreach (ViewInForm viewInForm in FormFields.Values)
        {
            FetchActivityDetailApiModel.ResponseActivitySectionField field = viewInForm.Field;

            if (field.dataType == fieldDataType.text.ToString())
            {
                // "   " trims to empty and is cleared. A missing value gives null, which does not
                // equal empty, so the assignment below is never reached through a null.
                if (field.fieldValue?.textValue?.Value?.Trim() == string.Empty)
                {
                    field.fieldValue.textValue.Value = null;
                }
            }

            if (viewInForm.View is UraniumUI.Material.Controls.InputField ipfield)
            {
                if (!ipfield.IsValid)
                {
                    hasValidated = false;

                    ipfield.DisplayValidation();

                    errorMessageString.AppendLine(field.name);

                    view ??= viewInForm.View;
                }
            }
        }

        if (MainScrollView is not null && view is not null)
        {
            MainScrollView.ScrollToAsync(view, ScrollToPosition.Start, true);
        }

        return hasValidated;
    }

    /// <summary>
    /// The note is compared first. The activity XML is compared only against a non-empty snapshot,
    /// so a missing snapshot means unchanged unless the note differs.
    /// </summary>
    private bool CheckActivityChanged()
    {
        if (NoteDictationText != oldNoteDictationText)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(oldObject))
        {
            return !oldObject.Equals(responseActivity.SerializeXml());
        }

        return false;
    }

    /// <summary>
    /// Used after a server rejection. After a 500 ms delay on the main thread, each listed list
    /// field is emptied back to the placeholder, then Validate runs and its field names are shown
    /// in an alert. Unregistered ids are ignored, and a null, empty or scroll-less case does
    /// nothing.
    /// </summary>
    public void CheckErrorFields(List<string>? fieldIds)
    {
        if (fieldIds is null || fieldIds.Count == 0 || MainScrollView is null)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(500);

            foreach (string? fieldId in fieldIds)
            {
                if (FormFields.TryGetValue(fieldId, out ViewInForm? field))
                {
                    if (field.Field.layout == fieldDataType.list.ToString())
                    {
                        field.Field.fieldValue?.listValue?.value.Clear();

                        field.Field.fieldValue?.listValue?.AddSelectPlaceholderIfNeeded();
                    }
                }
            }

            StringBuilder errorMessageString = new();

            Validate(errorMessageString);

            if (errorMessageString.Length > 0)
            {
                await Shell.Current.DisplayAlert(AppResources.FormValidationError, errorMessageString.ToString(), AppResources.Ok);
            }
        });
    }

    [RelayCommand]
    void ClearDictationText()
    {
        NoteDictationText = string.Empty;
    }

    [RelayCommand]
    async Task DictationFAQ()
    {
        await Shell.Current.DisplayAlert(AppResources.FormFillAssistant, AppResources.NLPFAQ, AppResources.Ok);
    }

    [RelayCommand]
    void Record(FormFillEditor formFillEditor)
    {
        // The note is replaced on the main thread, and only by a non-empty result.
        formFillEditor.LoadingMicButton.Record(NoteDictationText,
                                                     responseActivity?.form?.Id ?? string.Empty,
                                                     responseActivity?.guid ?? string.Empty).ContinueWith(x =>
                                                     {
                                                         if (!string.IsNullOrEmpty(x.Result))
                                                         {
                                                             NoteDictationText = x.Result;
                                                         }
                                                     }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Without NLP metadata for the user, it returns before subscribing, so every flag keeps its
    /// default. Each call adds another connectivity handler and a messenger registration, and
    /// Dispose removes them.
    /// </summary>
    private void InitializeNLPService()
    {
        string formId = responseActivity?.form?.Id ?? string.Empty;

        App.Log(" -> NLP: Check if form configured for Form ID: " + formId);

        LanguageModelMetadata? nlpMetaData = App.UserManager.GetCurrentUser()?.NLPMetaData;

        if (nlpMetaData is null)
        {
            App.Log(" -> NLP: NLP service disabled");

            return;
        }

        bool isFormConfigured = false;

        // A null FormsConfigured dictionary, or a missing form id, leaves isFormConfigured false.
        nlpMetaData.FormsConfigured?.TryGetValue(responseActivity?.form?.Id ?? string.Empty, out isFormConfigured);

        Connectivity.ConnectivityChanged += ConnectionChanged;

        WeakReferenceMessenger.Default.Register<UpdateNLPAvailabilityMessage>(this, (sender, message) =>
        {
            IsNLPServiceEnabled = message.Value;
        });

        IsDictationFormFillingVisible = nlpMetaData.CanUseNLPService && App.IsDictationVisible;

        IsTextFormFillingVisible = nlpMetaData.CanUseNLPService && App.IsTextFormFillingVisible;

        IsImageFormFillingVisible = nlpMetaData.CanUseNLPService && App.IsImageFormFillingVisible;

        // Visible needs a configured form, NLP rights, the app switch, and the assistant not
        // disabled app-wide. Enabled additionally needs a connection and the service available,
        // and an extraction page always stays disabled.
        IsNLPServiceVisible = isFormConfigured && nlpMetaData.CanUseNLPService && App.IsNLPServiceVisible && !App.IsFFADisabled;

        IsNLPServiceEnabled = isFormConfigured && App.IsConnected && App.IsNLPServiceAvailable && !IsExtraction;

        // The first-time notice is shown once, on the first editor where the assistant is visible.
        // The preference is cleared before the alert, which is not awaited.
        if (Preferences.Get(Constants.FirstTimeFFAEnabledKey, true) && IsNLPServiceVisible)
        {
            Preferences.Set(Constants.FirstTimeFFAEnabledKey, false);

            Shell.Current.DisplayAlert(AppResources.FormFillAssistant, AppResources.FFAFirstTimeVisible, AppResources.Ok);
        }

        App.Log($" -> NLP: Is form configured: {isFormConfigured}");

        App.Log($" -> NLP: Is NLP text form filling visible: {IsTextFormFillingVisible}");

        App.Log($" -> NLP: Is NLP image form filling visible: {IsImageFormFillingVisible}");

        App.Log($" -> NLP: Is NLP service enabled: {IsNLPServiceEnabled}");
    }

    private void ConnectionChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Enabled comes from the new network access alone: Internet enables it, and any other
        // access disables it.
        IsNLPServiceEnabled = e.NetworkAccess == NetworkAccess.Internet;
    }

    /// <summary>
    /// The note stored for this guid becomes both the current text and the snapshot, so loading it
    /// is not an edit. A missing guid or no stored note leaves the text unchanged.
    /// </summary>
    public async Task LoadDictation()
    {
        try
        {
            if (string.IsNullOrEmpty(responseActivity?.guid))
            {
                return;
            }

            NoteDictationSqlModel? noteDictationSQLModel = await BackGroundServicesCaller.LoadDictation(responseActivity.guid);

            if (noteDictationSQLModel is not null)
            {
                oldNoteDictationText = noteDictationSQLModel.Note;

                NoteDictationText = noteDictationSQLModel.Note;
            }
        }
        catch (Exception ex)
        {
            App.Log(" -> Error loading dictation: " + ex.ToString());
        }
    }

    public void AddFieldToDictionary(string fieldId, View view, FetchActivityDetailApiModel.ResponseActivitySectionField field)
    {
        // The first registration for an id wins; later ones are logged and ignored.
        if (!FormFields.TryAdd(fieldId, new ViewInForm(false, view, field)))
        {
            App.Log(" -> ADD FIELDS: field already exists in dictionary");
        }
    }

    /// <summary>
    /// Each successful lookup also marks the entry ModifiedByExtraction. An empty or unknown id
    /// returns false with a null view.
    /// </summary>
    public bool GetFormField(string fieldId, out View? view)
    {
        if (!string.IsNullOrEmpty(fieldId) && FormFields.TryGetValue(fieldId, out ViewInForm formField))
        {
            view = formField.View;

            formField.ModifiedByExtraction = true;

            return true;
        }
        view = null;
        return false;
    }

    [RelayCommand]
    void FillFormFromText(FormFillEditor formFillEditor)
    {
        // Requires an up-to-date NLP version, an activity with a guid, and a form id. The mic is
        // hidden until the callback's finally block.
        if (App.IsNLPVersionUpToDate() == false || responseActivity is null || string.IsNullOrEmpty(responseActivity.guid)
            || string.IsNullOrEmpty(responseActivity.form?.Id))
        {
            return;
        }

        formFillEditor.LoadingMicButton.SetMicVisibility(false);

        BackGroundServicesCaller.ExtractFieldsFromPlainText(responseActivity.guid, responseActivity.form.Id, NoteDictationText, async (response, ex) =>
        {
            try
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FILL_FORM_PLAINTEXT, FirebaseAnalytics.GetFireBasePreData(ex is null, ex), ex);

                if (ex is not null)
                {
                    App.Log(" -> DICTATE: error: " + ex?.ToString());

                    // Other errors are only logged; only NLPException messages reach the user.
                    if (ex is NLPException)
                    {
                        await App.DisplayToastAsync(ex.Message);
                    }

                    return;
                }

                // A null Fields list does not count as empty here, since Fields?.Count == 0 is
                // then false.
                if (response is null || response.Fields?.Count == 0)
                {
                    await App.DisplayToastAsync(AppResources.UnableToFindFields, ToastDuration.Long);

                    return;
                }

                // The response is stored here, and the review page also receives it in its own
                // constructor.
                Extraction = response;

                // prepopulate the form with extracted values
                FetchActivityDetailApiModel.ResponseActivity? activity = new()
                {
                    guid = responseActivity.guid,
                    sections = new(responseActivity.sections?.Select(section => new FetchActivityDetailApiModel.ResponseActivitySection()
                    {
                        field = section.field?.ToArray() ?? []
                    }) ?? []),
                    evaluationStatus = responseActivity.evaluationStatus,
                    form = responseActivity.form
                };

                // The activity is rebuilt with only its sections' field arrays, guid, status and
                // form, then round-tripped through XML. This gives the review page independent
                // objects, so its edits do not touch this activity.
                activity = activity.SerializeXml().DeserializeXml<FetchActivityDetailApiModel.ResponseActivity>();

                _ = Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(activity, NoteDictationText, response), ExtractionType.Text));
            }
            catch (Exception e)
            {
                App.Log(e);
            }
            finally
            {
                formFillEditor.LoadingMicButton.SetMicVisibility(true);
            }
        });
    }

    /// <summary>
    /// Returns the path of a JPEG shrunk to fit App.MaxImageDimension (or the default constant), or
    /// an empty string on denial, cancellation, no camera or failure. For example, with a limit of
    /// 2000, a 4000x3000 photo is downsized to fit 2000, saved at quality 0.5, and, if still over
    /// the size limit, downsized again to fit 1000 and saved at 0.4.
    /// </summary>
    public async Task<string> TakePhoto()
    {
        string imageFilePath = string.Empty;

        try
        {
            // The permission is requested only when it is not already granted; a refusal shows a
            // message and returns empty.
            if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
            {
                if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                {
                    await Shell.Current.DisplayAlert(string.Empty, AppResources.MissingCameraPermissions, AppResources.Ok);

                    return string.Empty;
                }
            }

            if (!MediaPicker.Default.IsCaptureSupported)
            {
                await Shell.Current.DisplayAlert(string.Empty, AppResources.MissingCameraPermissions, AppResources.Ok);

                return string.Empty;
            }

            // Take photo
            FileResult? photo = await MediaPicker.Default.CapturePhotoAsync();

            if (photo is null)
            {
                return string.Empty;
            }

            imageFilePath = photo.FullPath;

            // Fix potential iOS issue with LoadPhotoAsync: https://github.com/xamarin/Microsoft.Maui.Controls/issues/1154
            if (!File.Exists(photo.FullPath))
            {
                // An empty file with the photo's name is created in the cache to receive the
                // compressed image.
                string targetFile = Path.Combine(FileSystem.CacheDirectory, photo.FileName);

                using (FileStream file = File.Create(targetFile))
                {
                    // Do not copy content to save memory, causing never-ending spinner; just overwrite what's there
                    file.Close();

                    imageFilePath = targetFile;
                }
            }

            // Load and maybe save the photo to custom path
            using Stream readStream = await photo.OpenReadAsync();

            // JPEG is assumed unless the content type says PNG; the output is always saved as
            // JPEG.
            ImageFormat type = ImageFormat.Jpeg;

            if (photo.ContentType == "image/png" || photo.ContentType == "png")
            {
                type = ImageFormat.Png;
            }

            Microsoft.Maui.Graphics.IImage? image = PlatformImage.FromStream(readStream, type);

            if (image is null)
            {
                return string.Empty;
            }

            // A positive app setting overrides the constant.
            int maxSize = App.MaxImageDimension > 0 ? App.MaxImageDimension : Constants.MAX_IMAGE_DIMENSION;

            if (image.Width > maxSize || image.Height > maxSize)
            {
                image = image.Downsize(maxSize, true);
            }

            // The read stream is closed before the same path is reopened with Truncate for
            // writing.
            readStream.Close();

            using FileStream writeStream = File.Open(imageFilePath, FileMode.Truncate);

            await image.SaveAsync(writeStream, ImageFormat.Jpeg, 0.5f);

            writeStream.Close();

            // If still too big shrink the image down further
            FileInfo? fileInfo = new(imageFilePath);

            // A positive app setting overrides the default size limit.
            int maxFileSizeBytes = App.MaxFileSize > 0 ? App.MaxFileSize : Constants.MAX_FILE_SIZE;

            // after the first attempt of shrinking the file, try again but with a smaller dimention, and compression
            maxSize /= 2;

            // shrink and compress again if still too large
            if (fileInfo is not null && fileInfo.Length > maxFileSizeBytes)
            {
                // The second pass runs only when the file is over the limit and the image is still
                // larger than the halved size. For example, a 2000x1500 image gets a limit of
                // 1000, while an 800x600 image is kept as it is even if the file is too big.
                if (image.Width > maxSize || image.Height > maxSize)
                {
                    image = image.Downsize(maxSize, true);

                    using FileStream writeStreamAgain = File.Open(imageFilePath, FileMode.Truncate);

                    await image.SaveAsync(writeStreamAgain, ImageFormat.Jpeg, 0.4f);

                    writeStreamAgain.Close();
                }
            }

            return imageFilePath;
        }
        catch (Exception ex)
        {
            App.Log(ex);

            FirebaseEventTrackerCaller.SendException(ex);

            // On failure, whatever file the path points to is deleted and an empty string is
            // returned.
            if (!string.IsNullOrEmpty(imageFilePath) && File.Exists(imageFilePath))
            {
                File.Delete(imageFilePath);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Same requirements and flow as FillFormFromText, but with a photo. The first use asks for
    /// consent, which is stored only when accepted; Close ends the command.
    /// </summary>
    [RelayCommand]
    async Task FillFormFromImage(FormFillEditor formFillEditor)
    {
        if (App.IsNLPVersionUpToDate() == false || responseActivity is null || string.IsNullOrEmpty(responseActivity.guid)
            || string.IsNullOrEmpty(responseActivity.form?.Id))
        {
            return;
        }

        if (!Preferences.Get(Constants.ImageDictationCheck, false))
        {
            if (await Shell.Current.DisplayAlert(AppResources.FormFillAssistant, AppResources.NLPFAQ, AppResources.Accept, AppResources.Close))
            {
                Preferences.Set(Constants.ImageDictationCheck, true);
            }
            else
            {
                return;
            }
        }

        string imageFilePath = await TakePhoto();

        // The mic is hidden before the check below; an empty path shows it again at once.
        formFillEditor.LoadingMicButton.SetMicVisibility(false);

        // The image was result successfully
        if (!string.IsNullOrEmpty(imageFilePath))
        {
            BackGroundServicesCaller.ExtractFieldsFromImage(responseActivity.guid, responseActivity.form.Id, imageFilePath, async (response, ex) =>
            {
                try
                {
                    // When we are done delete the image
                    if (File.Exists(imageFilePath))
                    {
                        // The photo file is deleted when the service responds, before the outcome
                        // is checked.
                        File.Delete(imageFilePath);
                    }

                    FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FILL_FORM_IMAGE, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);

                    if (ex is not null)
                    {
                        App.Log(" -> CAMERA: error: " + ex?.ToString());

                        if (ex is NLPException)
                        {
                            await App.DisplayToastAsync(ex.Message);
                        }

                        return;
                    }

                    if (response is null || response.Fields?.Count == 0)
                    {
                        await App.DisplayToastAsync(AppResources.UnableToFindFields, ToastDuration.Long);

                        return;
                    }

                    Extraction = response;

                    // prepopulate the form with extracted values
                    FetchActivityDetailApiModel.ResponseActivity? activity = new()
                    {
                        guid = responseActivity.guid,
                        sections = new(responseActivity.sections?.Select(section => new FetchActivityDetailApiModel.ResponseActivitySection()
                        {
                            field = section.field?.ToArray() ?? []
                        }) ?? []),
                        evaluationStatus = responseActivity.evaluationStatus,
                        form = responseActivity.form
                    };

                    activity = activity.SerializeXml().DeserializeXml<FetchActivityDetailApiModel.ResponseActivity>();

                    _ = Shell.Current.Navigation.PushAsync(new EditActivityPage(new EditActivityViewModel(activity, NoteDictationText, response), ExtractionType.Image));
                }
                catch (Exception e)
                {
                    App.Log(e.Message);
                }
                finally
                {
                    formFillEditor.LoadingMicButton.SetMicVisibility(true);
                }
            });
        }
        else
        {
            formFillEditor.LoadingMicButton.SetMicVisibility(true);
        }
    }

    [RelayCommand]
    async Task OpenControlList()
    {
        try
        {
            // Lists every field in section order with its name and current visibility. An
            // unregistered field id throws KeyNotFoundException, which is logged, and no popup is
            // shown.
            List<FormFieldMap>? formFields = responseActivity?.sections?.Where(x => x.field != null).SelectMany(x => x.field).Select(x => new FormFieldMap(x.id, x.name,
                                                                  FormFields[x.id].View.IsVisible)).ToList();

            formFields ??= [];

            ControlListPopup popup = new(formFields);

            object? response = await Shell.Current.ShowPopupAsync(popup);

            if (response is not null)
            {
                // Only a list of field maps returned by the popup is applied, by setting each
                // field's view visibility.
                if (response is List<FormFieldMap> currentFormFields)
                {
                    foreach (FormFieldMap currentFormField in currentFormFields)
                    {
                        FormFields[currentFormField.Id].View.IsVisible = currentFormField.IsVisible;
                    }
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    /// <summary>
    /// Copies one field's current value into Extraction.Fields. Cleared values remove that field's
    /// entries, list fields are reconciled with the extraction's hits, and other types end with a
    /// string value. A dataType that is not a fieldDataType name makes Enum.Parse throw; the
    /// caller's catch logs it. Unlisted types leave the value empty and change nothing.
    /// </summary>
    private void UpdateExtraction(string fieldId, FetchActivityDetailApiModel.ResponseActivitySectionField responseSectionField)
    {
        FetchActivityDetailApiModel.ActivitySectionFieldValue? fieldValue = responseSectionField.fieldValue;

        if (fieldValue is null || Extraction?.Fields is null)
        {
            return;
        }

        string value = string.Empty;

        fieldDataType type = Enum.Parse<fieldDataType>(responseSectionField.dataType ?? string.Empty);

        switch (type)
        {
            case fieldDataType.date:
                DateTime? date = fieldValue.dateValue?.value;

                if (date is null)
                {
                    Extraction.Fields.RemoveAll(x => x.FieldId == fieldId);
                }
                else
                {
                    // For example, a date is stored as a string in the DATE_YYYY_MM_DD constant's
                    // format.
                    value = date.Value.ToString(Constants.DATE_YYYY_MM_DD);
                }
                break;
            case fieldDataType.integer:
                string numberValue = fieldValue.intValue?.Value;

                if (string.IsNullOrEmpty(numberValue))
                {
                    Extraction.Fields.RemoveAll(x => x.FieldId == fieldId);
                }
                else
                {
                    value = numberValue;
                }
                break;
            case fieldDataType.text:
                string textValue = fieldValue.textValue?.Value;

                if (string.IsNullOrEmpty(textValue))
                {
                    Extraction.Fields.RemoveAll(x => x.FieldId == fieldId);
                }
                else
                {
                    value = textValue;
                }
                break;
            case fieldDataType.@bool:
                // Stored as "True" or "False"; a missing bool value is stored as "False".
                value = fieldValue.boolValue?.value.ToString() ?? false.ToString();
                break;
            case fieldDataType.list:
                ObservableCollection<fetchActivityResponseActivitySectionFieldFieldValueListValueValue> listValue =
                    fieldValue.listValue?.value ?? [];

                // Read as (a single entry that is the placeholder) or (no list value), so either
                // case removes the field's extraction entries.
                if (listValue.Count == 1 && listValue.First().id == ActivitySectionFieldValueListValue.SelectPlaceholderId || fieldValue.listValue == null)
                {
                    Extraction.Fields.RemoveAll(x => x.FieldId == fieldId);
                }
                else if (fieldValue.listValue.isMultiSelect)
                {
                    List<string> includedItemIds = [];

                    // For example, if the user kept items A and B while the extraction had hits
                    // only for A and C: A's entry is narrowed to its A hit, B is added with Score
                    // 1, and the entry for C is removed.
                    IEnumerable<ListFieldValueModel> extractionListFields = Extraction.Fields.Where(x =>
                        x is ListFieldValueModel && x.FieldId == fieldId).Cast<ListFieldValueModel>();

                    foreach (fetchActivityResponseActivitySectionFieldFieldValueListValueValue responseField in listValue)
                    {
                        if (extractionListFields.Any(x => x.FieldValue?.Hits?.Any(a => a.ListItemId == responseField.id) == true))
                        {
                            ListFieldValueModel? extractionListField = extractionListFields.FirstOrDefault(x => x.FieldValue?.Hits?.Any(a => a.ListItemId == responseField.id) == true);

                            if (extractionListField is not null && extractionListField.FieldValue is not null)
                            {
                                FieldListValueHitModel? hitField = extractionListField.FieldValue.Hits?.FirstOrDefault(x => x.ListItemId == responseField.id);

                                if (hitField is not null)
                                {
                                    extractionListField.FieldValue.BestMatch = hitField.Match;
                                    extractionListField.FieldValue.ListItemId = hitField.ListItemId;
                                    extractionListField.FieldValue.ListItemPk = hitField.ListItemPk;
                                    extractionListField.FieldValue.Score = hitField.Score;

                                    extractionListField.FieldValue.Hits?.RemoveAll(x => x.ListItemId != responseField.id);

                                    includedItemIds.Add(extractionListField.FieldValue.ListItemId);
                                }
                            }
                        }
                        else
                        {
                            ListFieldValueModel addListField = new()
                            {
                                FieldDataType = responseSectionField.dataType,
                                FieldId = fieldId,
                                FieldListId = fieldValue.listValue.listRef?.id,
                                FieldValue = new FieldListValueModel()
                                {
                                    BestMatch = responseField.hint,
                                    ListItemId = responseField.id,
                                    Score = 1
                                }
                            };

                            Extraction.Fields.Add(addListField);

                            includedItemIds.Add(addListField.FieldValue.ListItemId);
                        }
                    }

                    // Removes this field's list entries whose item was not kept above.
                    Extraction.Fields.RemoveAll(x => x.FieldId == fieldId && x is ListFieldValueModel &&
                        !includedItemIds.Contains((x as ListFieldValueModel).FieldValue.ListItemId));
                }
                else
                {
                    fetchActivityResponseActivitySectionFieldFieldValueListValueValue responseField = listValue.First();

                    // Reuses the field's first extraction entry or adds an empty one, so the field
                    // ends with a single list entry describing its one selected item.
                    ListFieldValueModel? listField = Extraction.Fields.FirstOrDefault(x => x.FieldId == fieldId) as ListFieldValueModel;

                    if (listField is null)
                    {
                        listField = new ListFieldValueModel()
                        {
                            FieldDataType = responseSectionField.dataType,
                            FieldListId = fieldValue.listValue.listRef?.id,
                            FieldId = fieldId,
                            FieldValue = new FieldListValueModel()
                        };

                        Extraction.Fields.Add(listField);
                    }

                    if (listField.FieldValue is not null)
                    {
                        FieldListValueHitModel? hitField = listField.FieldValue.Hits?.FirstOrDefault(x => x.ListItemId == responseField.id);

                        if (hitField is not null)
                        {
                            // Free Other text replaces the hit's matched text, and the hit list is
                            // narrowed to the selected item.
                            listField.FieldValue.BestMatch = string.IsNullOrEmpty(responseField.Other) ? hitField.Match : responseField.Other;
                            listField.FieldValue.ListItemId = hitField.ListItemId;
                            listField.FieldValue.ListItemPk = hitField.ListItemPk;
                            listField.FieldValue.Score = hitField.Score;

                            listField.FieldValue.Hits?.RemoveAll(x => x.ListItemId != responseField.id);
                        }
                        else
                        {
                            // An item that the extraction did not propose is recorded as a sure
                            // match (Score 1) with its hint as the text.
                            listField.FieldValue = new FieldListValueModel()
                            {
                                BestMatch = responseField.hint,
                                ListItemId = responseField.id,
                                Score = 1
                            };
                        }
                    }
                }
                break;
        }

        // Lists and cleared values leave value empty and stop here.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // For example, text "Blue" updates the first entry for the field, or a new plain entry is
        // added when none exists.
        FieldValueModel? extractionField = Extraction.Fields.FirstOrDefault(x => x.FieldId == fieldId);

        if (extractionField is not null)
        {
            extractionField.FieldValue = value;
        }
        else
        {
            Extraction.Fields.Add(new FieldValueModel()
            {
                FieldDataType = responseSectionField.dataType,
                FieldId = fieldId,
                FieldValue = value
            });
        }
    }

    /// <summary>
    /// Runs on the extraction review page. Entries for hidden or unregistered fields are dropped,
    /// each visible field's value is synced into the Extraction, and the page is popped. Then,
    /// given a guid and a form id, the corrected extraction is sent to the service for text
    /// extractions only and broadcast for every kind.
    /// </summary>
    [RelayCommand]
    async Task ConfirmFields()
    {
        try
        {
            // This query is lazy, so RemoveAll and the loop both read the views' visibility at the
            // moment they run.
            IEnumerable<string> visibleFieldIds = FormFields.Where(x => x.Value.View.IsVisible == true).Select(x => x.Key);

            FetchActivityDetailApiModel.ResponseActivitySectionField? formField = responseActivity?.sections?.Where(x => x.field is not null).SelectMany(x => x.field)?.FirstOrDefault();

            Extraction?.Fields?.RemoveAll(x => !visibleFieldIds.Contains(x.FieldId));

            foreach (string fieldId in visibleFieldIds)
            {
                formField = responseActivity?.sections?.
                Where(x => x.field is not null).
                SelectMany(x => x.field).
                FirstOrDefault(x => x.id == fieldId);

                if (formField is not null)
                {
                    UpdateExtraction(fieldId, formField);
                }
            }

            await Shell.Current.Navigation.PopAsync();

            if (Extraction is not null && responseActivity is not null && !string.IsNullOrEmpty(responseActivity.guid))
            {
                if (!string.IsNullOrEmpty(responseActivity.form?.Id))
                {
                    App.Log(" -> Send corrected extraction for dictation: " + NoteDictationText);

                    if (extractionType == ExtractionType.Text)
                    {
                        BackGroundServicesCaller.SendCorrectedExtraction(responseActivity.guid, responseActivity.form.Id,
                           NoteDictationText, Extraction);
                    }

                    WeakReferenceMessenger.Default.Send(new SendExtractionMessage(Extraction));
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
        }
    }

    public void Dispose()
    {
        // Removing the handler and the registration is harmless even when InitializeNLPService
        // never added them.
        Connectivity.ConnectivityChanged -= ConnectionChanged;

        WeakReferenceMessenger.Default.Unregister<UpdateNLPAvailabilityMessage>(this);

        if (FormFields is null || FormFields.Values is null)
        {
            return;
        }

        // Every registered view that implements IDisposable is disposed.
        foreach (ViewInForm viewInForm in FormFields.Values)
        {
            if (viewInForm.View is IDisposable view)
            {
                view.Dispose();
            }
        }
    }

    #endregion

    #region Private Class
    /// <summary>
    /// Pairs a field's view with the field model it edits. CreateNewActivity replaces Field with
    /// the template's field, and GetFormField sets ModifiedByExtraction.
    /// </summary>
    private class ViewInForm(bool modifiedByExtraction, View view, FetchActivityDetailApiModel.ResponseActivitySectionField field)
    {
        public bool ModifiedByExtraction = modifiedByExtraction;
        public View View = view;
        public FetchActivityDetailApiModel.ResponseActivitySectionField Field = field;
    }

    #endregion
}
