/*
 * Tests for the form-fill assistant: reading its program settings, dictating into several screens,
 * filling fields from a note or from a photo, and asking for the user agreement. Each test signs
 * in its own user, so the per-user state kept by NlpState (agreement accepted, corrections, speech
 * prompt) can't carry over between tests. Nlp() sets that user's acceptance before signing in and
 * waits until the user's NLP metadata has arrived. SELVARO_MIC_FILE and SELVARO_CAMERA_FILE point
 * the phone's microphone and camera at files the tests write; the helpers find controls by walking
 * the page's visual tree and tap buttons through IButtonController.
 */
using CommunityToolkit.Maui.Views;
using Selvaro.Constant;
using Selvaro.Controls;
using Selvaro.Controls.ActivityFields;
using Selvaro.Controls.Popups;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.SQL;
using Selvaro.Device;
using Selvaro.ViewModel;
using Selvaro.Views;
using static Selvaro.Tests.Servers;
using Stubs.NlpServer;

namespace Selvaro.Tests;

/// <summary>
/// Shares the Servers fixture and its NLP app with the other "app" tests.
/// </summary>
[Collection("app")]
public class NlpTests(Servers servers)
{
    /// <summary>
    /// The activity opened by most tests; the shared back-end must have it with the observation
    /// fields these tests read, and with "Took turns placing blocks." in its notes.
    /// </summary>
    const string A1 = "0b7f5c1e-0001-4c2a-9d51-3f1a2b000001";

    [Fact]
    public void SignInAndComingBackOnlineReadTheProgramMetadata()
    {
        var config = servers.Nlp.Configuration;
        // The speech prompt must be set before sign-in, which is when the phone reads it.
        servers.NlpState.Users["v7-meta"] = new UserState { SpeechToTextPrompt = "blocks, sand tray" };
        config["Program"] = "dictation";
        config["MaxImageDimension"] = "1234";
        try
        {
            var phone = Nlp("v7-meta", accepted: false);
            Assert.Equal("blocks, sand tray", App.UserManager.GetCurrentUser().SpeechToTextPrompt);
            // The dimension configured as the string "1234" arrives as the number 1234.
            Assert.Equal(1234, App.MaxImageDimension);
            Assert.True(App.UserManager.GetCurrentUser().NLPMetaData.FormsConfigured["observation"]);
            var vm = Open(phone, A1);
            // With Program set to "dictation" only, only the dictation controls and the editor's
            // mic are shown.
            Assert.True(phone.Run(() => vm.IsNLPServiceVisible && vm.IsDictationFormFillingVisible && Editor(phone).LoadingMicButton.IsVisible));
            Assert.False(phone.Run(() => vm.IsTextFormFillingVisible || vm.IsImageFormFillingVisible));

            // Going offline and then online again makes the phone read the metadata again, so text
            // and image filling appear without a new sign-in.
            config["Program"] = "dictation,text,image";
            phone.SetOnline(false);
            phone.SetOnline(true);
            Assert.True(phone.WaitUntil(() => App.IsTextFormFillingVisible && App.IsImageFormFillingVisible));
        }
        finally
        {
            // The chained assignment clears both keys, so the later tests get the default program
            // and image size.
            config["Program"] = config["MaxImageDimension"] = null;
        }
    }

    [Fact]
    public void DictationFillsSearchTheFeedbackEmailTheNoteATextFieldAndTheOtherItemsText()
    {
        var phone = Nlp("v7-mic", accepted: true);
        var shell = phone.Run(() => (AppShellViewModel)Shell.Current.BindingContext);
        // Each tab has its own mic button, told apart by the view model it is bound to.
        LoadingMicButton Mic(object context) => phone.Run(() => phone.Page.GetVisualTreeDescendants().OfType<LoadingMicButton>().First(m => m.BindingContext == context));

        // While another app holds the microphone the recording fails; the next one records.
        using var printed = new Printed();
        Environment.SetEnvironmentVariable("SELVARO_MIC_FILE", Path.Combine(Servers.Temp("mic"), "busy.txt"));
        Tap(phone, phone.Run(() => Mic(shell.ActivityTabViewModel).Children.OfType<Button>().First()));
        Assert.True(phone.WaitUntil(() => printed.Has("Error recording audio")));
        // Dictate points the variable at a file holding the sentence, so this recording works.
        Dictate(phone, Mic(shell.ActivityTabViewModel), "tower");
        Assert.True(phone.WaitUntil(() => shell.ActivityTabViewModel.SearchEntry == "tower"));

        Dictate(phone, Mic(shell.SettingsTabViewModel), "The app is great");
        Assert.True(phone.WaitUntil(() => shell.SettingsTabViewModel.EmailBody == "The app is great"));
        phone.Run(() => shell.SettingsTabViewModel.SendEmailCommand.ExecuteAsync(null));
        // The sent email is captured by the phone, so its body can be checked without a mail app.
        Assert.Equal("The app is great", Phone.LastEmail.Body);

        var vm = Open(phone, A1);
        // The note already holds text, so the dictated sentence is added on a new line after it.
        phone.Run(() => vm.NoteDictationText = "Seen today");
        Dictate(phone, Editor(phone).LoadingMicButton, "Title is Sand castle");
        Assert.True(phone.WaitUntil(() => vm.NoteDictationText == "Seen today\nTitle is Sand castle"));

        var notes = phone.Run(() => Field<ActivityTextField>(vm, "obs-notes"));
        bool offUiThread = false;
        // Flags any Text change raised while dispatch is required, that is, off the UI thread; the
        // |= keeps the flag set once raised.
        notes.PropertyChanged += (_, e) => offUiThread |= e.PropertyName == nameof(notes.Text) && Phone.Loop.IsDispatchRequired;
        Dictate(phone, phone.Run(() => notes.GetVisualTreeDescendants().OfType<LoadingMicButton>().First()), "Shared the blocks");
        // The notes field keeps its existing text and gets the dictated sentence on a new line
        // after it.
        Assert.True(phone.WaitUntil(() => notes.Text == "Took turns placing blocks.\nShared the blocks"));
        Assert.False(offUiThread, "the dictated text was set off the UI thread");

        // The "Other" item's text is typed in EditorPopup, whose mic dictates it.
        phone.Run(() => vm.OpenListCommand.ExecuteAsync(new object[] { Field<View>(vm, "obs-area").BindingContext, null }));
        // Waits until the picker's list has its items before selecting from it.
        Assert.True(phone.WaitUntil(() => phone.Page is ListItemPickerPage p && p.GetVisualTreeDescendants().OfType<ListView>().First().ItemsSource != null));
        phone.Run(() =>
        {
            var picker = (ListItemPickerViewModel)phone.Page.BindingContext;
            var other = phone.Page.GetVisualTreeDescendants().OfType<ListView>().First().ItemsSource.Cast<ListItemSqlModel>().First(i => i.Other);
            // The pick is not awaited: it opens EditorPopup, which the next steps drive.
            _ = picker.SelectItemCommand.ExecuteAsync(other);
        });
        Assert.True(phone.WaitUntil(() => Popup.Current is EditorPopup));
        var popup = phone.Run(() => Popup.Current);
        Dictate(phone, phone.Run(() => popup.GetVisualTreeDescendants().OfType<LoadingMicButton>().First()), "Allotment");
        Assert.True(phone.WaitUntil(() => popup.GetVisualTreeDescendants().OfType<Editor>().First().Text == "Allotment"));
        // The popup's last button confirms the typed text.
        Tap(phone, phone.Run(() => popup.GetVisualTreeDescendants().OfType<Button>().Last()));
        // The chosen Other item shows as "Other: " followed by its typed text.
        Assert.True(phone.WaitUntil(() => Hints(vm, "obs-area").SequenceEqual(["Other: Allotment"])));
    }

    [Fact]
    public void FillFormFromTextShowsTheExtractedFieldsAndConfirmPutsThemOnTheActivity()
    {
        var phone = Nlp("v7-fill", accepted: true);
        var vm = Open(phone, A1);
        // The note names a title, a child count and an area, which the extraction should read.
        phone.Run(() => vm.NoteDictationText = "Title is Sand castle. Children present 5. Area is the reading garden.");
        Tap(phone, Button(phone, b => b.Command == vm.FillFormFromTextCommand));

        // Extraction opens a second EditActivityViewModel with IsExtraction set; the original
        // stays behind it as vm.
        Assert.True(phone.WaitUntil(() => phone.Page.BindingContext is EditActivityViewModel { IsExtraction: true }));
        var x = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        // "the reading garden" comes back as the list item whose hint is "Garden"; the fields can
        // be null while the page builds, hence the null checks.
        Assert.True(phone.WaitUntil(() => Field<ActivityTextField>(x, "obs-title")?.Text == "Sand castle" && Hints(x, "obs-area").SequenceEqual(["Garden"])
            && Field<ActivityIntField>(x, "obs-children")?.Text == "5"));
        // Only the fields read from the note are visible, in section order.
        Assert.Equal(["obs-title", "obs-area", "obs-children"], phone.Run(() =>
            x.responseActivity.sections.SelectMany(s => s.field).Select(f => f.id).Where(id => Field<View>(x, id).IsVisible).ToArray()));
        // HighlightFFA marks a field filled by the assistant.
        Assert.True(phone.Run(() => ((ResponseActivitySectionField)Field<View>(x, "obs-title").BindingContext).HighlightFFA));

        // The list field offers the scored hits; another one is chosen.
        Phone.Answers.Enqueue($"{0.5:P0} - Reading corner");
        // The first visible button with a command on the list field opens the scored choices.
        Tap(phone, phone.Run(() => Field<View>(x, "obs-area").GetVisualTreeDescendants().OfType<Button>().First(b => b.IsVisible && b.Command != null)));
        Assert.True(phone.WaitUntil(() => Hints(x, "obs-area").SequenceEqual(["Reading corner"])));

        // "Change fields" shows the notes too.
        phone.Run(() => { _ = x.OpenControlListCommand.ExecuteAsync(null); });
        Assert.True(phone.WaitUntil(() => Popup.Current is ControlListPopup));
        var popup = phone.Run(() => (ControlListPopup)Popup.Current);
        // Ticks the notes field in the control list; the popup's last button applies the choice.
        phone.Run(() => popup.Items.First(i => i.Id == "obs-notes").IsVisible = true);
        Tap(phone, phone.Run(() => popup.GetVisualTreeDescendants().OfType<Button>().Last()));
        Assert.True(phone.WaitUntil(() => Field<View>(x, "obs-notes").IsVisible));

        // Confirming returns to the original editor with the extracted and chosen values.
        phone.Run(() => x.ConfirmFieldsCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page.BindingContext == vm));
        Assert.True(phone.WaitUntil(() => Field<ActivityTextField>(vm, "obs-title").Text == "Sand castle" && Hints(vm, "obs-area").SequenceEqual(["Reading corner"])
            && Field<ActivityIntField>(vm, "obs-children").Text == "5"));

        // After the confirm, the phone sends the user's corrections; the one sent must name the
        // activity, the chosen item's id and the title.
        Assert.True(phone.WaitUntil(() => !servers.NlpState.Users["v7-fill"].Corrections.IsEmpty));
        var sent = servers.NlpState.Users["v7-fill"].Corrections.Single().GetRawText();
        Assert.Contains(A1, sent);
        Assert.Contains("area-reading", sent);
        Assert.Contains("Sand castle", sent);
    }

    [Fact]
    public void ANewAgreementAsksFirstDecliningStopsTheRequestAcceptingSendsItAndTheMenuShowsIt()
    {
        // Not accepted yet, so the first request must show the agreement popup.
        var phone = Nlp("v7-agree", accepted: false);
        var vm = Open(phone, A1);
        phone.Run(() => vm.NoteDictationText = "Title is Sand castle.");
        var fill = Button(phone, b => b.Command == vm.FillFormFromTextCommand);

        using var printed = new Printed();
        Tap(phone, fill);
        Assert.True(phone.WaitUntil(() => Popup.Current is NLPUserAgreementPopup));
        // The popup's first button declines; the request stops with a toast, nothing is recorded
        // on the server and the editor stays open.
        Tap(phone, phone.Run(() => Popup.Current.GetVisualTreeDescendants().OfType<Button>().First()));
        Assert.True(phone.WaitUntil(() => printed.Has("[toast] " + new NLPException("user-agreement-declined").Message)));
        Assert.False(servers.NlpState.Users["v7-agree"].Accepted);
        Assert.Same(vm, phone.Run(() => phone.Page.BindingContext));

        Tap(phone, fill);
        Assert.True(phone.WaitUntil(() => Popup.Current is NLPUserAgreementPopup));
        // The popup's last button accepts: the server records it and the extraction page opens.
        Tap(phone, phone.Run(() => Popup.Current.GetVisualTreeDescendants().OfType<Button>().Last()));
        Assert.True(phone.WaitUntil(() => phone.Page.BindingContext is EditActivityViewModel { IsExtraction: true }));
        Assert.True(servers.NlpState.Users["v7-agree"].Accepted);

        // The menu's agreement page shows the agreement as HTML in a WebView.
        phone.Run(() => ((AppShellViewModel)Shell.Current.BindingContext).OpenFFAAgreementPageCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page is WebViewPage p
            && (p.GetVisualTreeDescendants().OfType<WebView>().FirstOrDefault()?.Source as HtmlWebViewSource)?.Html?.Contains("Form-fill assistant") == true));
    }

    [Fact]
    public void AnEmptyNoteGetsTheServersEmptyNoteMessage()
    {
        // No note text is set, so the request goes out with an empty note.
        var phone = Nlp("v7-empty", accepted: true);
        var vm = Open(phone, A1);
        using var printed = new Printed();
        Tap(phone, Button(phone, b => b.Command == vm.FillFormFromTextCommand));
        // The toast text comes from NLPException for the server's "empty-note" code, and the page
        // doesn't change.
        Assert.True(phone.WaitUntil(() => printed.Has("[toast] " + new NLPException("empty-note").Message)));
        Assert.Same(vm, phone.Run(() => phone.Page.BindingContext));
    }

    [Fact]
    public void FillFormFromAPhotoShowsTheFieldsReadInIt()
    {
        var phone = Nlp("v7-photo", accepted: true);
        var vm = Open(phone, A1);
        var photo = Path.Combine(Servers.Temp("camera"), "note.jpg");
        // The embedded JPEG is written to a file, and SELVARO_CAMERA_FILE makes the camera return
        // it.
        File.WriteAllBytes(photo, Convert.FromBase64String(Photo));
        Environment.SetEnvironmentVariable("SELVARO_CAMERA_FILE", photo);
        using var printed = new Printed();
        // Answers the dialog that the image fill raises.
        Phone.Answers.Enqueue("Accept");
        Tap(phone, Button(phone, b => b.Command == vm.FillFormFromImageCommand));
        // The picture's text comes from tesseract where it is installed; else the server answers invalid-image.
        if ((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "tesseract"))))
        {
            // Reading the text in the picture may take a while, hence the 20-second wait.
            Assert.True(phone.WaitUntil(() => phone.Page.BindingContext is EditActivityViewModel { IsExtraction: true } x
                && Field<ActivityTextField>(x, "obs-title")?.Text == "Sand castle", 20));
        }
        else
        {
            // The toast text is NLPException's message for the "invalid-image" code.
            Assert.True(phone.WaitUntil(() => printed.Has("[toast] " + new NLPException("invalid-image").Message)));
        }
    }

    // "Title is Sand castle." in black on white (JPEG, 250×30).
    const string Photo = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABsSFBcUERsXFhceHBsgKEIrKCUlKFE6PTBCYFVlZF9VXVtqeJmBanGQc1tdhbWGkJ6jq62rZ4C8ybqmx5moq6T/wAALCAAeAPoBAREA/8QAGgABAAMBAQEAAAAAAAAAAAAAAAMEBQIBBv/EAC4QAAEEAQMDAwMCBwAAAAAAAAEAAgMEEQUSIRMxQSJRYRRxgTKxFSMzUpGhwf/aAAgBAQAAPwD6ZERERERERERERERERERERFBZqts7cyzR7c/0pC3P3ws7SKxmi60lq05zJnAAzOwQHcZC4lsvj04PpRCLNotcOof78Hx5/wBKxbdK6xp5mjbG/rnhr9w/SfOApX3pnyysqVes2I7XuMgaN3sPdWKlhluuyePIa4dj3B7EKsZ4YtQtOMRDo4Gve8Ozkc8Y/wArupas2Om91QMhkGQ8SgkDHGRhd6i+eOhM+qMzBvpAGVRoOqSys6Wp2HyjksfJ+r3Baf8Ait2LNqJzyyl1I2c7uqASPgLmfUgyOrJDE6UWThoBwRkZXUV4iaWG1EIXxx9XIfuBb75wFnandmsaS97qjo4Zdux+8E43DBI8ZW6s+O/PYJfVpmSAOLRIZA3djgkBT2JrTH4gqCVuM7jKG/jsoXamz6KOwyJxdI/pCMkDD8kYJ8dio71m6zTbMhriF7G5a4S5+5HHhR3nzyadGZ4mxnqxY2v3Z9Q+Arc12QWXV61frSMALyX7Q3PYZ91JTtC1E52wxvY4sew87XDwrCIiIiIiKlpMEtes9krdrjK9wGQeCeFVNGx/C3xBg6osGVrS4eob89/sp5mWLMtOU13RdOYue1zmnA2kZ4PyqrtO6NqdztOjuMleZGuy0ObnuDnwtSnGIqzGiBsGM/y2HIbyq/RmbqNmcRBzXQtawFwAcRnj47qtXqSi7FJDTNJjSTLiQFrxjttHH7LTmdI2JxhYHvHZpOAfys2zFbvyQB1IV+nI15lc9pIA8DCjmozPns9Wkyy6RxMcz3jDG+Bg88fCkgp2GQaW10eDAcyDI9PpI/Kms03z35HEYikquiLs9iT7fZVLMOozaWKX0rQ5oa0v6gw4AjsPx5W2sumy5QhFRtXrRsJ2SCQDgnPIPK5t1JX35JJKbbkbmtEYc8AR478H3915VqTV9LMEtKOcmVxMW4AbSSQRn8LllCw6tdjbGa8Use2OF0m7DuefOPCmnZatUWRmq6N7JIzgvacgEZIwVHb08jUJbJpR3GTBuWkgOYQMcZ4wVZhbLWpPNfT2RyF2RC14GewyT2zj9leRERERERERERERERERERERERERERF//9k=";

    // --- helpers ---


    Phone Nlp(string user, bool accepted)
    {
        // GetOrAdd creates the user's state the first time the user is seen; Accepted is set
        // before sign-in so the first NLP request sees it.
        servers.NlpState.Users.GetOrAdd(user, _ => new UserState()).Accepted = accepted;
        var phone = servers.SignedIn(user);
        // The first-run page leaves a moment after the sync ends.
        Assert.True(phone.WaitUntil(() => App.UserManager.GetCurrentUser()?.NLPMetaData != null && phone.Page is MainPage));
        return phone;
    }

    /// <summary>
    /// The first FormFillEditor on the page holds the note and its mic.
    /// </summary>
    static FormFillEditor Editor(Phone phone) => phone.Run(() => phone.Page.GetVisualTreeDescendants().OfType<FormFillEditor>().First());

    /// <summary>
    /// Null when the form has no field with that id, which the waits above allow for with null
    /// checks.
    /// </summary>
    static T Field<T>(EditActivityViewModel vm, string id) where T : View => vm.GetFormField(id, out var v) ? (T)v : null;

    /// <summary>
    /// The hints of the field's list values, or an empty array when the field is missing or not
    /// bound to a list field.
    /// </summary>
    static string[] Hints(EditActivityViewModel vm, string id) =>
        (Field<View>(vm, id)?.BindingContext as ResponseActivitySectionField)?.fieldValue.listValue.value.Select(v => v.hint).ToArray() ?? [];

    /// <summary>
    /// The first button on the page that matches, looked up on the UI loop.
    /// </summary>
    static Button Button(Phone phone, Func<Button, bool> which) => phone.Run(() => phone.Page.GetVisualTreeDescendants().OfType<Button>().First(which));

    /// <summary>
    /// SendClicked acts like a user's tap: it raises Clicked and runs the button's command.
    /// </summary>
    static void Tap(Phone phone, Button b) => phone.Run(() => ((IButtonController)b).SendClicked());

    /// <summary>Says the sentence into the mic: a tap starts the recording, a second tap stops it and sends it.</summary>
    static void Dictate(Phone phone, LoadingMicButton mic, string sentence)
    {
        // A new folder on each call, so every dictation reads only its own sentence.
        var file = Path.Combine(Servers.Temp("mic"), "said.txt");
        File.WriteAllText(file, sentence);
        Environment.SetEnvironmentVariable("SELVARO_MIC_FILE", file);
        var button = phone.Run(() => mic.Children.OfType<Button>().First());
        Tap(phone, button);
        // Red text shows the recording has started; the second tap stops it and sends it.
        Assert.True(phone.WaitUntil(() => button.TextColor == Colors.Red), "not recording");
        Tap(phone, button);
    }
}
