/*
 * Tests for the dashboard and the Activities, Evaluations and form-list screens, each driving a
 * phone signed in as alice either against the shared back-end or against a LocalBackend of its
 * own. Run executes a step on the phone's UI loop and WaitUntil polls a condition; the asserts
 * compare view-model state with the activity elements in the back-end's store. LocalBackend serves
 * one data file, built once per run, that adds a second observation form and 55 more observations,
 * so that paging and the form choice have something to show. Each LocalBackend gets a new state
 * folder, so its deletions never reach the shared back-end the other tests read. A Printed object
 * only sees output from the moment it is made, so each test makes one just before the step whose
 * toasts or alerts it checks.
 */
using System.Text;
using System.Xml.Linq;
using BackendServer;
using CommunityToolkit.Maui.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selvaro.Device;
using Selvaro.Controls.Popups;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Selvaro.Views;
using Syncfusion.Maui.Toolkit.TabView;

namespace Selvaro.Tests;

/// <summary>
/// The "app" collection shares one Servers fixture, and with parallel runs turned off for the
/// assembly these tests run one at a time over the static console recorder and the static
/// Phone.Answers queue.
/// </summary>
[Collection("app")]
public class ListTests(Servers servers)
{
    [Fact]
    public void DashboardShowsRecentActivitiesCountsSwitchesTabAndAddsFromTheOnlyForm()
    {
        // Signs in against the shared back-end; nothing in this test changes its data.
        var phone = servers.SignedIn("alice");
        var dash = Tabs(phone).DashboardTabViewModel;
        // The dashboard should list exactly the activities whose evalRole is "noEvalRole"; their
        // guids give the expected count and set.
        var observations = servers.Store.Activities.Where(a => (string)a.Attribute("evalRole") == "noEvalRole").Select(a => (string)a.Attribute("guid")).ToList();

        // The count text is the number, a space and the localized word: three such activities give
        // "3 " followed by R("Activities").
        Assert.Equal($"{observations.Count} {R("Activities")}", phone.Run(() => dash.ActivityCount));
        // Both sides are sorted, so the dashboard may list the activities in any order.
        Assert.Equal(observations.Order(), phone.Run(() => dash.ActivitySummaryList.Select(a => a.Guid).Order().ToList()));

        phone.Run(() => dash.GoToActivitiesCommand.Execute(null));
        // Selected index 1 of the main page's TabView is where GoToActivitiesCommand leads.
        Assert.True(phone.WaitUntil(() => phone.Page.FindByName<SfTabView>("TabView").SelectedIndex == 1));

        phone.Run(() => dash.OpenProfilePopupCommand.Execute(null));
        Assert.True(phone.WaitUntil(() => Popup.Current is ProfilePopup));
        // The profile popup is closed before the add command runs, so it can't stay over the
        // editor.
        phone.Run(() => Popup.Current.Close(null));

        // The teacher's only activity form opens straight in the editor.
        phone.Run(() => dash.CreateActivityCommand.ExecuteAsync(false));
        // With a single form, no FormListView comes between the add command and the editor.
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage));
        Assert.Equal("observation", phone.Run(() => ((EditActivityViewModel)phone.Page.BindingContext).responseActivity.form.Id));
    }

    [Fact]
    public void ActivitiesTabPagesByFiftyAndDeletesOnTheServerOrPutsTheRowBack()
    {
        // The using stops the local back-end even when an assert fails; the test also stops it
        // early, at the step that needs the server gone.
        using var backend = new LocalBackend();
        var phone = backend.SignedIn(servers);
        var tab = Tabs(phone).ActivityTabViewModel;
        // 58 is the 55 added observations plus the 3 that the data file already lists on this tab
        // for alice.
        Assert.Equal($"{R("Activities")} (58)", phone.Run(() => tab.PageTitle));
        // Only the first page of 50 rows is loaded after sign-in.
        Assert.Equal(50, phone.Run(() => tab.ActivitySummaryList.Count));

        var list = phone.Run(() => phone.Page.FindByName<ActivityTabView>("ActivitiesTabContent").FindByName<ListView>("activitiesList"));
        // Raising CellAppearing for the last loaded row works like scrolling to the bottom: the
        // next page loads and appends the remaining 8 rows.
        phone.Run(() => list.SendCellAppearing(new ViewCell { BindingContext = tab.ActivitySummaryList[^1] }));
        Assert.Equal(58, phone.Run(() => tab.ActivitySummaryList.Count));

        var first = phone.Run(() => tab.ActivitySummaryList[0]);
        // The delete asks for confirmation, and the queued answer is read by that dialog, so it
        // must be queued before the command runs.
        Phone.Answers.Enqueue(R("Yes"));
        phone.Run(() => tab.DeleteActivityCommand.ExecuteAsync(first));
        // The row goes from the server first; the list and the title's count of 57 follow.
        Assert.True(phone.WaitUntil(() => backend.Store.FindActivity(first.Guid) == null));
        Assert.True(phone.WaitUntil(() => tab.ActivitySummaryList.All(a => a.Guid != first.Guid) && tab.PageTitle.EndsWith("(57)")));

        // The server can't be reached: an alert, and the row comes back.
        var second = phone.Run(() => tab.ActivitySummaryList[0]);
        // With the back-end stopped, the next delete can't reach the server.
        backend.Dispose();
        Phone.Answers.Enqueue(R("Yes"));
        // Made after the stop, so the only alert it can hold is the one from this delete.
        using var seen = new Printed();
        phone.Run(() => tab.DeleteActivityCommand.ExecuteAsync(second));
        Assert.True(phone.WaitUntil(() => seen.Lines.Any(l => l.Contains(R("DeleteActivityError")))));
        // The title stays at 57 because the failed delete puts the row back without counting it
        // off.
        Assert.True(phone.WaitUntil(() => tab.ActivitySummaryList.Any(a => a.Guid == second.Guid) && tab.PageTitle.EndsWith("(57)")));
    }

    [Fact]
    public void DeleteOfflineLeavesATombstoneThatTheNextSyncDeletesOnTheServer()
    {
        // A back-end of its own, because this test deletes and renames activities.
        using var backend = new LocalBackend();
        var phone = backend.SignedIn(servers);
        var tab = Tabs(phone).ActivityTabViewModel;
        var gone = phone.Run(() => tab.ActivitySummaryList[0]);

        phone.SetOnline(false);
        Phone.Answers.Enqueue(R("Yes"));
        phone.Run(() => tab.DeleteActivityCommand.ExecuteAsync(gone));
        Assert.True(phone.WaitUntil(() => tab.ActivitySummaryList.All(a => a.Guid != gone.Guid)));
        Assert.NotNull(backend.Store.FindActivity(gone.Guid));

        phone.SetOnline(true);
        // Going online starts a sync that sends the pending delete to the server; the wait allows
        // up to 30 seconds.
        Assert.True(phone.WaitUntil(() => backend.Store.FindActivity(gone.Guid) == null, 30));
        // Waits for that sync and the reloads after it to end, so the sync button's toasts below
        // are the only ones recorded.
        Servers.Settled(phone);

        // The sync button: its toasts, the progress bar shown then hidden, the spinning ends with the sync, the server's change is listed.
        var changed = phone.Run(() => tab.ActivitySummaryList[0].Guid);
        // A title changed on the server gives the manual sync something to bring down.
        backend.Store.SetFieldValue(changed, "obs-title", "Renamed on the server");
        using var toasts = new Printed();
        var icon = phone.Run(() => phone.Page.FindByName<ActivityTabView>("ActivitiesTabContent").FindByName<Label>("syncIcon"));
        var bar = new List<string>();
        tab.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(tab.ShowProgressBar) && tab.ShowProgressBar) bar.Add(tab.ProgressBarLabel); };
        phone.Run(() => tab.SyncCommand.ExecuteAsync(icon));
        // IsSyncProcessRunning drives the icon's spinning, so both flags must drop before the
        // toasts are compared.
        Assert.True(phone.WaitUntil(() => !tab.IsSyncProcessRunning && !tab.ShowProgressBar, 30));
        Assert.NotEmpty(bar);
        // Exactly two toasts, in this order: the sync started, then it completed.
        Assert.Equal([R("SynchronizationStarted"), R("SynchronizationComp")], toasts.Lines.Select(l => l.Replace("[toast] ", "")));
        Assert.True(phone.WaitUntil(() => tab.ActivitySummaryList.Any(a => a.Guid == changed && a.Summary.Contains("Renamed on the server"))));
    }

    [Fact]
    public void SearchFindsBySummaryWordRefusesReversedDatesFiltersStatusAndCloseRestores()
    {
        // The shared back-end is enough here: searching changes no data.
        var phone = servers.SignedIn("alice");
        var tab = Tabs(phone).ActivityTabViewModel;
        // The unfiltered row count, used to check that refusing and closing the search both leave
        // the full list.
        int all = phone.Run(() => tab.ActivitySummaryList.Count);
        using var toasts = new Printed();

        // The start date lies after the end date, so the search must be refused.
        phone.Run(() => { tab.SearchIconCommand.Execute(null); tab.StartDate = new DateTime(2025, 3, 20); tab.EndDate = new DateTime(2025, 3, 1); });
        phone.Run(() => tab.ApplySearchCommand.ExecuteAsync(true));
        Assert.Equal("[toast] " + R("StartEndDateValidation"), toasts.Lines.Last());
        // After the refusal the search panel stays open and the list keeps every row.
        Assert.True(phone.Run(() => tab.IsSearchOpen && tab.ActivitySummaryList.Count == all));

        // The dates are cleared so that only the word filters.
        phone.Run(() => { tab.StartDate = null; tab.EndDate = null; tab.SearchEntry = "Tower"; });
        phone.Run(() => tab.ApplySearchCommand.ExecuteAsync(true));
        // The summary's second line holds the title; "Tower" and "tower" differ in case, so the
        // match ignores case, and exactly one activity matches.
        Assert.Equal("Building a tower", phone.Run(() => tab.ActivitySummaryList.Single().Summary.Split('\n')[1]));
        Assert.Equal("[toast] " + R("ActivityFoundCount"), toasts.Lines.Last());
        Assert.Equal($"{R("Activities")} (1)", phone.Run(() => tab.PageTitle));

        // Closing the search restores the full list.
        phone.Run(() => tab.CloseSearchCommand.Execute(null));
        Assert.Equal(all, phone.Run(() => tab.ActivitySummaryList.Count));

        // Each tab searches what it lists: home visits are evaluations for a teacher, not activities.
        phone.Run(() => { tab.SearchEntry = "family"; return tab.ApplySearchCommand.ExecuteAsync(true); });
        Assert.True(phone.Run(() => tab.NoRecordsFound && tab.ActivitySummaryList.Count == 0));

        var evals = Tabs(phone).EvaluationTabViewModel;
        // The expected set: activities other than observations whose evaluationStatus is
        // "complete".
        var complete = servers.Store.Activities.Where(a => (string)a.Attribute("evalRole") != "noEvalRole" && (string)a.Attribute("evaluationStatus") == "complete").Select(a => (string)a.Attribute("guid"));
        // The status filter is chosen by its localized name, as the picker shows it.
        phone.Run(() => evals.SelectedEvalNameStatus = R("EvaluationStatusComplete"));
        phone.Run(() => evals.ApplySearchCommand.ExecuteAsync(true));
        Assert.Equal(complete.Order(), phone.Run(() => evals.ActivitySummaryList.Select(a => a.Guid).Order().ToList()));
    }

    [Fact]
    public void AddWithTwoFormsShowsTheFormListAndOpensTheChosenFormAsANewActivity()
    {
        // This back-end's data has two activity forms, so the add command must ask which one to
        // use.
        using var backend = new LocalBackend();
        var phone = backend.SignedIn(servers);
        phone.Run(() => Tabs(phone).ActivityTabViewModel.CreateActivityCommand.ExecuteAsync(false));
        Assert.True(phone.WaitUntil(() => phone.Page is FormListView));

        var forms = phone.Run(() => (FormListViewModel)phone.Page.BindingContext);
        // The copied form was added before the others in the data file, and it is listed first.
        Assert.Equal(["Group observation", "Observation"], phone.Run(() => forms.FormWrapperList.Select(f => f.FormName).ToList()));
        // Index 0 chooses "Group observation".
        phone.Run(() => forms.SelectFormCommand.Execute(forms.FormWrapperList[0]));
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage));

        var editor = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        Assert.Equal("group-observation", editor.responseActivity.form.Id);
        // A new activity gets a fresh GUID, is not on the server until it is saved, is dated today
        // and can be saved as a draft.
        Assert.True(Guid.TryParse(editor.responseActivity.guid, out _));
        Assert.Null(backend.Store.FindActivity(editor.responseActivity.guid));
        Assert.Equal(DateTime.Today, editor.responseActivity.activityDate);
        Assert.True(editor.canSaveAsDraft);
    }

    /// <summary>
    /// Looks up the localized text for a key, so the asserts hold in whatever language the app
    /// runs.
    /// </summary>
    static string R(string key) => LocalizationResourceManager.Instance[key];

    /// <summary>Waits for the sync and the lists' reload after it: neither running for a whole second.</summary>
    static AppShellViewModel Tabs(Phone phone) => phone.Run(() => (AppShellViewModel)Shell.Current.BindingContext);

    /// <summary>A back-end of its own: the data file plus a second observation form and 55 more observations.</summary>
    sealed class LocalBackend : IDisposable
    {
        /// <summary>
        /// Built on the first LocalBackend and reused by every later one: all of them read the same
        /// file, while each keeps its own state folder.
        /// </summary>
        static readonly Lazy<string> Data = new(() =>
        {
            var root = XElement.Load(BackendStore.DefaultDataPath);
            // Copying the observation form element gives a second form that differs only in id and
            // name.
            var form = new XElement(root.Elements("form").First(f => (string)f.Attribute("id") == "observation"));
            form.SetAttributeValue("id", "group-observation");
            form.SetElementValue("name", "Group observation");
            // AddFirst puts the copy ahead of every other element of the root.
            root.AddFirst(form);
            for (int i = 1; i <= 55; i++)
            {
                // The dates run from 2024-01-02 for i = 1 to 2024-02-25 for i = 55, in sortable
                // form, e.g. "2024-01-02T00:00:00"; the modify timestamp is the same text with "Z"
                // added.
                var date = new DateTime(2024, 1, 1).AddDays(i).ToString("s");
                // The last GUID group is i padded to 12 digits, e.g. i = 7 gives
                // 00000000-0000-4000-8000-000000000007; the "notEvaluated" status and the garden
                // area are the same on every added observation.
                root.Add(new XElement("activity", new XAttribute("guid", $"00000000-0000-4000-8000-{i:D12}"), new XAttribute("formId", "observation"),
                    new XAttribute("versionToken", $"g{i}"), new XAttribute("activityDate", date), new XAttribute("modifyTimestamp", date + "Z"),
                    new XAttribute("evaluationStatus", "notEvaluated"),
                    new XElement("v", new XAttribute("f", "obs-date"), date), new XElement("v", new XAttribute("f", "obs-title"), $"Walk {i}"),
                    new XElement("v", new XAttribute("f", "obs-area"), "area-garden")));
            }
            var path = Path.Combine(Servers.Temp("data"), "data.xml");
            root.Save(path);
            return path;
        });

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, and the new state folder keeps this
        /// back-end's saves apart from the others.
        /// </summary>
        readonly WebApplication app = BackendServer.Backend.Build(["--urls", "http://127.0.0.1:0", "--data", Data.Value, "--state", Servers.Temp("backend")]);

        /// <summary>
        /// Started in the constructor, so Store and the URL are ready as soon as the object exists.
        /// </summary>
        public LocalBackend() => app.StartAsync().GetAwaiter().GetResult();

        public BackendStore Store => app.Services.GetRequiredService<BackendStore>();

        /// <summary>A new phone signed in as alice against this back-end, its first sync done.</summary>
        public Phone SignedIn(Servers servers)
        {
            // NewPhone leaves the phone on the login page, with the privacy policy already
            // accepted.
            var phone = servers.NewPhone();
            var login = phone.Run(() => (LoginViewModel)phone.Page.BindingContext);
            // Identity and NLP stay the shared ones; only the server URL points at this back-end.
            phone.Run(() =>
            {
                (login.DiscoveryUrl, login.ServerUrl, login.NlpUrl, login.UserName) = (servers.DiscoveryUrl, app.Urls.First() + "/SelvaroWs", servers.NlpUrl, "alice");
                return login.LoginCommand.ExecuteAsync(null);
            });
            // 20 seconds for the sign-in to reach the main page.
            Assert.True(phone.WaitUntil(() => phone.Page is MainPage, 20));
            // Returns only after the first sync and its reloads have ended.
            return Servers.Settled(phone);
        }

        public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
    }

}
