/*
 * Exercises the activity editor: opening an activity builds one control per form field, and edits
 * flow to the local database and the test server's store. Each test signs in a fresh user, opens
 * an activity by GUID, finds the field controls by field id, changes them as a user would, and
 * runs the editor's commands such as save, new, duplicate, delete and save as draft. Printed
 * output captured with Capture records alerts, toasts and page changes so their text and order can
 * be asserted. Tests that change a form in the server store do so before sign-in, so the phone
 * fetches the changed form, and undo it in a finally block because the store is shared.
 */
using CommunityToolkit.Maui.Views;
using Selvaro.Controls.ActivityFields;
using Selvaro.Controls.Popups;
using Selvaro.Device;
using Selvaro.Model.SQL;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Resx;
using Selvaro.ViewModel;
using Selvaro.Views;
using static Selvaro.Tests.Servers;

namespace Selvaro.Tests;

[Collection("app")]
public class EditorTests(Servers servers)
{
    /// <summary>
    /// GUID of an activity in the server store that several tests open without changing it.
    /// </summary>
    const string A1 = "0b7f5c1e-0001-4c2a-9d51-3f1a2b000001";

    [Fact]
    public void OpeningAnActivityShowsAControlPerFieldWithItsValue()
    {
        var phone = servers.SignedIn("ed-open");
        Open(phone, A1);
        // Field controls keyed by field id; the casts below fail if a field gets a different
        // control type.
        var f = Fields(phone);
        Assert.Equal("Building a tower", phone.Run(() => ((ActivityTextField)f["obs-title"]).Text));
        Assert.Equal(new DateTime(2025, 3, 3), phone.Run(() => ((ActivityDateField)f["obs-date"]).Date));
        Assert.Equal("4", phone.Run(() => ((ActivityIntField)f["obs-children"]).Text));
        Assert.Equal(TimeSpan.FromMinutes(30), phone.Run(() => ((ActivityDurationField)f["obs-duration"]).Time));
        Assert.False(phone.Run(() => ((ActivitySwitchField)f["obs-followup"]).IsToggled));
        Assert.IsType<ActivitySliderField>(f["obs-engagement"]);
        // List fields are checked through the hints of their selected values, one hint per
        // selected item.
        Assert.Equal(["Construction"], Hints(phone, f["obs-area"]));
        Assert.Equal(["Motor skills", "Social"], Hints(phone, f["obs-skills"]));
    }

    [Fact]
    public void EditedFieldsAreSavedToTheDatabaseAndTheServer()
    {
        const string guid = "0b7f5c1e-0002-4c2a-9d51-3f1a2b000002";
        var phone = servers.SignedIn("ed-edit");
        var vm = Open(phone, guid);
        var f = Fields(phone);
        phone.Run(() =>
        {
            ((ActivityTextField)f["obs-title"]).Text = "Story time outdoors";
            ((ActivityDateField)f["obs-date"]).Date = new DateTime(2025, 3, 6);
            ((ActivityDurationField)f["obs-duration"]).Time = TimeSpan.FromMinutes(45);
            // The follow-up toggle is flipped through the Switch inside the control, as a tap
            // would, not through the control's property; the server later stores "false".
            f["obs-followup"].GetVisualTreeDescendants().OfType<Switch>().Single().IsToggled = false;
        });
        var slider = phone.Run(() => f["obs-engagement"].GetVisualTreeDescendants().OfType<Slider>().Single());
        // The slider loads its value asynchronously, so it is waited for before being moved.
        Assert.True(phone.WaitUntil(() => slider.Value == 2)); // eng-3, the stored value
        // Position 1 selects the list's second value: its hint is "Low" and the local copy later
        // stores the id "eng-2".
        phone.Run(() => slider.Value = 1);
        Assert.True(phone.WaitUntil(() => Hints(phone, f["obs-engagement"])[0] == "Low"));

        // A sub-list item: the area's entry is tapped, "Indoor" opens its sub-list, "Sand and water" is chosen.
        Pick(phone, f["obs-area"], "Indoor", "Sand and water");
        Assert.Equal(["Sand and water"], Hints(phone, f["obs-area"]));
        // Then "Other", its text given in the editor popup.
        Pick(phone, f["obs-area"], "Other");
        // Choosing "Other" opens a text editor popup; the last button confirms the typed text.
        Assert.True(phone.WaitUntil(() => Popup.Current is EditorPopup));
        phone.Run(() =>
        {
            var popup = Popup.Current;
            popup.GetVisualTreeDescendants().OfType<Editor>().Single().Text = "Library visit";
            popup.GetVisualTreeDescendants().OfType<Button>().Last().SendClicked();
        });
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage));
        Assert.Equal(["Other: Library visit"], Hints(phone, f["obs-area"]));

        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        // The save is asynchronous; the title reaching the server store marks its end before the
        // other fields are read.
        Assert.True(phone.WaitUntil(() => servers.Store.FieldText(guid, "obs-title") == "Story time outdoors", 20));
        Assert.StartsWith("2025-03-06", servers.Store.FieldText(guid, "obs-date"));
        // The duration is stored in seconds: 45 minutes × 60 = 2700.
        Assert.Equal("2700", servers.Store.FieldText(guid, "obs-duration"));
        Assert.Equal("false", servers.Store.FieldText(guid, "obs-followup"));
        Assert.Equal("Low", servers.Store.FieldText(guid, "obs-engagement"));
        Assert.Contains("Library visit", servers.Store.FindActivity(guid).ToString());
        // The local copy is read back from the device's database and keyed by field id to compare
        // the stored values.
        var local = phone.Run(() => vm.BackGroundServicesCaller.GetActivityByGuid(guid, false)).Result.sections.SelectMany(s => s.field).ToDictionary(x => x.id);
        Assert.Equal(("Story time outdoors", "2700", false), (local["obs-title"].fieldValue.textValue.Value, local["obs-duration"].fieldValue.intValue.Value, local["obs-followup"].fieldValue.boolValue.value));
        Assert.Equal(("eng-2", "Library visit"), (local["obs-engagement"].fieldValue.listValue.value[0].id, local["obs-area"].fieldValue.listValue.value[0].Other));
    }

    [Fact]
    public void ACollapsedSectionStaysCollapsedWhenTheActivityIsOpenedAgain()
    {
        var phone = servers.SignedIn("ed-sections");
        Open(phone, A1);
        // Capture starts recording before the section is collapsed, so the order of the alert and
        // the page change can be compared.
        var log = Capture();
        // Tapping the header collapses the "Details" section, which starts expanded.
        phone.Run(() => Tap(Section(phone, "Details").Header));
        phone.Run(() => ((ActivityTextField)Fields(phone)["obs-notes"]).Text = "Not kept");
        // The discard answer is queued before navigating back, because leaving with a change asks
        // whether to save.
        Phone.Answers.Enqueue(AppResources.Discard);
        phone.Run(() => Shell.Current.GoToAsync(".."));
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        // The page stays until the question about its changes is answered.
        Assert.InRange(log.At("[alert] " + AppResources.SaveChanges), 0, log.At("[page] MainPage") - 1);
        Open(phone, A1);
        // The collapsed state outlives a discarded edit: reopening shows Details still collapsed
        // and General still expanded.
        Assert.False(phone.Run(() => Section(phone, "Details").IsExpanded));
        Assert.True(phone.Run(() => Section(phone, "General").IsExpanded));
    }

    [Fact]
    public void SaveRefusesAnUnchangedActivityAnOutOfRangeIntegerAndAnEmptyRequiredField()
    {
        var phone = servers.SignedIn("ed-valid");
        var vm = Open(phone, A1);
        var f = Fields(phone);
        var log = Capture();
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        // With nothing changed, save only shows a toast and sends nothing.
        Assert.Contains("[toast] The activity has not been modified.", log.ToString());

        // Two errors at once: the required title is emptied and the children count is outside its
        // 1 to 30 range.
        phone.Run(() => { ((ActivityTextField)f["obs-title"]).Text = ""; ((ActivityIntField)f["obs-children"]).Text = "99"; });
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        // The alert lists the labels of every refused field after " | ".
        Assert.Matches(@"\[alert\] Please fill in the required fields\. \| Title\s+Children present\s+\|", log.ToString());
        Assert.Contains("This field is required.", Messages(phone, f["obs-title"]));
        Assert.Contains("Enter a whole number from 1 to 30.", Messages(phone, f["obs-children"]));
        Assert.IsType<EditActivityPage>(phone.Page);
        // The server still holds the original value 4, so nothing was saved.
        Assert.Equal("4", servers.Store.FieldText(A1, "obs-children"));
    }

    [Fact]
    public void NewAfterChangesSavesThemAndTheirNoteToTheActivityThatWasOpen()
    {
        const string a2 = "0b7f5c1e-0002-4c2a-9d51-3f1a2b000002";
        var phone = servers.SignedIn("ed-new-save");
        var vm = Open(phone, a2);
        phone.Run(() => { ((ActivityTextField)Fields(phone)["obs-notes"]).Text = "Read two books."; vm.NoteDictationText = "Told by the children"; });
        // Pressing New with unsaved changes asks whether to save; the queued answer saves them to
        // the activity that was open.
        Phone.Answers.Enqueue(AppResources.Save);
        phone.Run(() => vm.NewCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => servers.Store.FieldText(a2, "obs-notes") == "Read two books.", 20));
        // After New the view model holds a new activity, while the changes went to the previous
        // GUID.
        Assert.NotEqual(a2, phone.Run(() => vm.responseActivity.guid));
        // The dictated note is stored with the activity that was open, read back by its GUID.
        Assert.Equal("Told by the children", phone.Run(() => vm.BackGroundServicesCaller.LoadDictation(a2)).Result?.Note);
    }

    [Fact]
    public void ANewActivitySavedAsDraftStaysOnTheDevice()
    {
        var phone = servers.SignedIn("ed-draft");
        var vm = Open(phone, A1);
        phone.Run(() => vm.NewCommand.ExecuteAsync(null));
        string guid = phone.Run(() => vm.responseActivity.guid);
        // The action popup is opened and the tap with the save-as-draft command is run.
        phone.Run(() => Tap(More(phone), vm.SaveAsDraftCommand));
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        Assert.True(phone.Run(() => vm.BackGroundServicesCaller.ActivityWrapperByGuid(guid)).Result.IsDraft);
        // The pause gives any upload time to reach the server before checking that the draft never
        // arrived there.
        Thread.Sleep(500);
        Assert.Null(servers.Store.FindActivity(guid));
    }

    [Fact]
    public void NewAndDuplicateGiveANewGuidAndTodaysDateAndDeleteRemovesTheActivity()
    {
        const string a3 = "0b7f5c1e-0003-4c2a-9d51-3f1a2b000003";
        var phone = servers.SignedIn("ed-new");
        var vm = Open(phone, a3);
        var f = Fields(phone);
        phone.Run(() => vm.NewCommand.ExecuteAsync(null));
        Assert.NotEqual(a3, phone.Run(() => vm.responseActivity.guid));
        // A new activity starts dated today with an empty title.
        Assert.Equal(DateTime.Today, phone.Run(() => ((ActivityDateField)f["obs-date"]).Date));
        Assert.True(string.IsNullOrEmpty(phone.Run(() => ((ActivityTextField)f["obs-title"]).Text)));
        phone.Run(() => Shell.Current.GoToAsync(".."));

        vm = Open(phone, a3);
        f = Fields(phone);
        // Duplicate keeps the field values but gives a new GUID and today's date, checked below.
        phone.Run(() => Tap(More(phone), vm.DuplicateCommand));
        Assert.True(phone.WaitUntil(() => vm.responseActivity.guid != a3));
        string dup = phone.Run(() => vm.responseActivity.guid);
        Assert.Equal(DateTime.Today, phone.Run(() => ((ActivityDateField)f["obs-date"]).Date));
        Assert.Equal("Planting seeds", phone.Run(() => ((ActivityTextField)f["obs-title"]).Text));
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => servers.Store.FindActivity(dup) != null, 20));
        Assert.Equal("Planting seeds", servers.Store.FieldText(dup, "obs-title"));
        Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd"), servers.Store.FieldText(dup, "obs-date"));

        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        // Settled waits for the sync after saving, so the reopened activity is the stored
        // duplicate.
        Servers.Settled(phone);
        vm = Open(phone, dup);
        phone.Run(() => Tap(More(phone), vm.DeleteCommand));
        Assert.True(phone.WaitUntil(() => servers.Store.FindActivity(dup) == null, 20));
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        // Local removal may finish after the page changes, so the device's copy is polled for up
        // to 10000 ms.
        Assert.True(SpinWait.SpinUntil(() => phone.Run(() => vm.BackGroundServicesCaller.ActivityWrapperByGuid(dup)).Result == null, 10000));
    }

    [Fact]
    public void AfterNewTheRulesReadTheNewActivitysFieldsAndAnIntegerWithoutAMaximumHasNone()
    {
        // The first intValue element of the observation form is the children count's range.
        var children = servers.Store.Forms["observation"].Descendants("intValue").First();
        Phone phone;
        try
        {
            // Removing the maximum before sign-in makes the phone fetch a template without it; the
            // finally block restores 30 for later tests.
            children.SetAttributeValue("maxValue", null); // the new activity's template has none; the opened one has 30
            phone = servers.SignedIn("ed-new-rules");
        }
        finally
        {
            children.SetAttributeValue("maxValue", "30");
        }
        var vm = Open(phone, A1);
        var f = Fields(phone);
        phone.Run(() => vm.NewCommand.ExecuteAsync(null));
        var log = Capture();
        // With no maximum, 99 is accepted, so the first alert names only the empty Area.
        phone.Run(() => { ((ActivityTextField)f["obs-title"]).Text = "Water play"; ((ActivityIntField)f["obs-children"]).Text = "99"; });
        // The alert offers saving as a draft; each queued "Cancel" declines it.
        Phone.Answers.Enqueue("Cancel");
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.Matches(@"\[alert\] Please fill in the required fields, or save the activity as a draft\. \| Area\s+\|", log.ToString());
        // 0 is still refused, so a minimum remains after the maximum is removed; the second alert
        // names both Area and Children present.
        phone.Run(() => ((ActivityIntField)f["obs-children"]).Text = "0");
        Phone.Answers.Enqueue("Cancel");
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.Matches(@"\[alert\] Please fill in the required fields, or save the activity as a draft\. \| Area\s+Children present\s+\|", log.ToString());
        // Both saves were declined, so the new activity never reached the server.
        Assert.Null(servers.Store.FindActivity(phone.Run(() => vm.responseActivity.guid)));
    }

    [Fact]
    public void FieldsTheServerRefusesReopenTheActivityWithThemMarked()
    {
        const string a4 = "0b7f5c1e-0004-4c2a-9d51-3f1a2b000004";
        var phone = servers.SignedIn("ed-server-errors");
        var notes = servers.Store.Forms["home-visit"].Descendants("field").Single(x => (string)x.Attribute("id") == "visit-notes");
        try
        {
            // The form changed on the server since the phone's copy: notes are now required.
            notes.SetAttributeValue("required", "true");
            // The form's version token on the server is changed too, so the phone's copy of the
            // form counts as older.
            notes.Parent.Parent.SetAttributeValue("versionToken", "visit-2");
            var vm = Open(phone, a4);
            var log = Capture();
            phone.Run(() => ((ActivityTextField)Fields(phone)["visit-family"]).Text = "Okafor family (2)");
            phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
            // A refused save reopens the activity on a new EditActivityPage with a different view
            // model.
            Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage p && p.BindingContext != vm, 20));
            Assert.Contains("These fields were refused by the server: Notes.", log.ToString());
            Assert.True(phone.WaitUntil(() => log.ToString().Contains("[alert] Please fill in the required fields. | Notes")));
            // The reopened page marks the refused field with the required-field message.
            Assert.Contains("This field is required.", Messages(phone, Fields(phone)["visit-notes"]));
            // The server keeps the family value it had, so the refused save changed nothing there.
            Assert.Equal("Okafor family", servers.Store.FieldText(a4, "visit-family"));
        }
        finally
        {
            notes.SetAttributeValue("required", null);
            notes.Parent.Parent.SetAttributeValue("versionToken", "visit-1");
        }
    }

    [Fact]
    public void AVersionMismatchOverwritesTheServerCopyWhenConfirmed()
    {
        const string a5 = "0b7f5c1e-0005-4c2a-9d51-3f1a2b000005";
        var phone = servers.SignedIn("ed-version");
        // The server's copy is changed after the phone signed in, so the phone's copy of this
        // activity is older.
        servers.Store.SetFieldValue(a5, "visit-notes", "Changed elsewhere");
        var vm = Open(phone, a5);
        var log = Capture();
        phone.Run(() => ((ActivityTextField)Fields(phone)["visit-family"]).Text = "Lindqvist family (2)");
        phone.Run(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => servers.Store.FieldText(a5, "visit-family") == "Lindqvist family (2)", 20));
        // The version-mismatch confirmation is printed with an empty title before the " | ".
        Assert.Contains("[alert]  | This activity was changed on the server. Overwrite it with your version?", log.ToString());
        // Overwriting replaces the server's notes with the phone's value, not only the field
        // edited here.
        Assert.Equal("Reviewed the reading plan.", servers.Store.FieldText(a5, "visit-notes"));
    }

    [Fact]
    public void AStudentViewsTheAssociatedEvaluationReadOnly()
    {
        var evalForm = servers.Store.Forms["visit-evaluation"];
        Phone phone;
        try
        {
            // The change is made before sign-in and undone right after, so only this phone sees
            // the form as not creatable.
            evalForm.SetAttributeValue("canCreate", "false"); // without an evaluation form to fill, the user is a student
            phone = servers.SignedIn("ed-student");
        }
        finally
        {
            evalForm.SetAttributeValue("canCreate", "true");
        }
        var vm = Open(phone, "0b7f5c1e-0005-4c2a-9d51-3f1a2b000005");
        Assert.True(phone.Run(() => vm.ShowViewEvaluationButton));
        phone.Run(() => vm.ViewEvaluationCommand.ExecuteAsync(null));
        // The evaluation opens on its own editor page, recognised by the GUID ending of its
        // activity.
        Assert.True(phone.WaitUntil(() => phone.Page.BindingContext is EditActivityViewModel e && e.responseActivity.guid.EndsWith("0006")));
        var eval = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        // Hidden actions mean the evaluation is shown read-only.
        Assert.False(phone.Run(() => eval.IsActionVisible));
    }

    [Fact]
    public void TheActionPopupsTogglesAreKeptAndChangeFieldsShowsAField()
    {
        var phone = servers.SignedIn("ed-toggles");
        var vm = Open(phone, A1);
        var f = Fields(phone);
        var popup = phone.Run(() => More(phone));
        phone.Run(() => Tap(popup.GetVisualTreeDescendants().OfType<InputKit.Shared.Controls.CheckBox>().ElementAt(1)));  // hide optional fields
        phone.Run(() => Tap(popup.GetVisualTreeDescendants().OfType<InputKit.Shared.Controls.CheckBox>().ElementAt(0)));  // highlight required fields
        // Both toggles are kept as preferences, not only on the page.
        Assert.True(phone.Run(() => Preferences.Get("HideOptionalFields", false) && Preferences.Get("HighlightRequiredFields", false)));
        // The Details section disappears along with its optional notes field.
        Assert.False(phone.Run(() => f["obs-notes"].IsVisible || Section(phone, "Details").IsVisible));
        Assert.True(phone.Run(() => f["obs-title"].IsVisible && ((ResponseActivitySectionField)f["obs-title"].BindingContext).HighlightRequired));
        // The popup is closed before the next step opens the assistant's pages.
        phone.Run(() => popup.Close());

        // The fill-form page shows only the extracted fields; "change fields" shows another.
        phone.Run(() => { vm.NoteDictationText = "Title Snack time"; });
        // The fill-form button is found by its command and clicked, after dictation text has been
        // set to extract from.
        phone.Run(() => phone.Page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Command == vm.FillFormFromTextCommand).SendClicked());
        // A user new to the assistant accepts its agreement first.
        Assert.True(phone.WaitUntil(() => Popup.Current is NLPUserAgreementPopup || phone.Page.BindingContext is EditActivityViewModel { IsExtraction: true }, 20));
        // The agreement is accepted with its last button only if it was shown; otherwise nothing
        // happens.
        phone.Run(() => (Popup.Current as NLPUserAgreementPopup)?.GetVisualTreeDescendants().OfType<Button>().Last().SendClicked());
        Assert.True(phone.WaitUntil(() => phone.Page.BindingContext is EditActivityViewModel { IsExtraction: true }, 20));
        var ex = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        // The extraction page's controls may be created after it appears, so the notes field is
        // waited for first.
        Assert.True(phone.WaitUntil(() => ex.GetFormField("obs-notes", out _)));
        var g = Fields(phone);
        // Fields not taken from the text are hidden on the extraction page.
        Assert.False(phone.Run(() => g["obs-notes"].IsVisible));
        phone.Run(() => { _ = ex.OpenControlListCommand.ExecuteAsync(null); });
        Assert.True(phone.WaitUntil(() => Popup.Current is ControlListPopup));
        phone.Run(() =>
        {
            var list = (ControlListPopup)Popup.Current;
            list.Items.Single(i => i.Id == "obs-notes").IsVisible = true;
            // Making the item visible and pressing the popup's last button applies the choice to
            // the page.
            list.GetVisualTreeDescendants().OfType<Button>().Last().SendClicked();
        });
        Assert.True(phone.WaitUntil(() => g["obs-notes"].IsVisible));
    }

    // --- helpers ---

    /// <summary>Taps the list field's first entry, then the named items of the picker in turn.</summary>
    static void Pick(Phone phone, View list, params string[] names)
    {
        // The list field's OpenListCommand tap is run, using the editor's view model as the page's
        // binding context.
        phone.Run(() => Tap(list, ((EditActivityViewModel)phone.Page.BindingContext).OpenListCommand));
        Assert.True(phone.WaitUntil(() => phone.Page is ListItemPickerPage));
        var picker = phone.Run(() => (ListItemPickerViewModel)phone.Page.BindingContext);
        foreach (var name in names)
        {
            ListItemSqlModel item = null;
            // Each name is waited for because choosing an item that opens a sub-list replaces the
            // picker's items.
            Assert.True(phone.WaitUntil(() => (item = (picker.listView.ItemsSource as IEnumerable<ListItemSqlModel>)?.FirstOrDefault(i => i.Name == name)) != null));
            phone.Run(() => { picker.SelectItemCommand.Execute(item); });
        }
    }

    /// <summary>
    /// Single throws if the page has no section, or more than one section, with that name.
    /// </summary>
    static Expander Section(Phone phone, string name) => phone.Page.GetVisualTreeDescendants().OfType<ActivitySectionExpander>()
        .Single(e => ((ResponseActivitySection)e.BindingContext).name == name);

    /// <summary>A tap: the first tap gesture in the element (the one running the command given, if any).</summary>
    static void Tap(Element root, System.Windows.Input.ICommand command = null)
    {
        // The first tap gesture found in the tree walk is used, or the first running the given
        // command; First throws if there is none.
        var tap = root.GetVisualTreeDescendants().OfType<View>().SelectMany(v => v.GestureRecognizers).OfType<TapGestureRecognizer>().First(t => command == null || t.Command == command);
        // The command runs directly with the gesture's parameter; no touch is simulated.
        tap.Command.Execute(tap.CommandParameter);
    }

    /// <summary>The page's "more" button tapped: the action popup.</summary>
    static Popup More(Phone phone)
    {
        var vm = (EditActivityViewModel)phone.Page.BindingContext;
        phone.Page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Command == vm.MoreCommand).SendClicked();
        // Any other popup, or none, throws, so a test cannot go on with the wrong popup.
        return Popup.Current as ActivityActionsPopup ?? throw new InvalidOperationException("no action popup");
    }

    /// <summary>
    /// Label texts with null turned into empty strings, so Contains can check error messages.
    /// </summary>
    static string[] Messages(Phone phone, View field) => phone.Run(() => field.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text ?? "").ToArray());

    /// <summary>What the app prints from now on (alerts, toasts), still printed as before.</summary>
    static Printed Capture() => new();

    static Dictionary<string, View> Fields(Phone phone) => phone.Run(() =>
    {
        var page = (EditActivityPage)phone.Page;
        // Views bound to a section field whose type name starts with "Activity" are the field
        // controls; several nested views may share that binding context.
        return page.GetVisualTreeDescendants().OfType<View>().Where(v => v.BindingContext is ResponseActivitySectionField && v.Parent is not null && v.GetType().Name.StartsWith("Activity"))
            .GroupBy(v => ((ResponseActivitySectionField)v.BindingContext).id).ToDictionary(g => g.Key, g => g.First());
    });

    static string[] Hints(Phone phone, View list) => phone.Run(() =>
        ((ResponseActivitySectionField)list.BindingContext).fieldValue.listValue.value.Select(v => v.hint).ToArray());
}
