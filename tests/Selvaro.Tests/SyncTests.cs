/*
 * Tests synchronisation between a phone and a back-end. Most tests start a back-end of their own
 * through Backend(), with a fresh state directory, so their edits to the store reach no other
 * test. They sign a new phone in against it and change data on the server store or on the phone.
 * Sync is then triggered by the sync button, a sleep-and-resume or a return online, and the
 * phone's database is compared with the store. Console output captured with Printed checks toasts
 * and alerts and their order, and each of these tests stops its back-end as its last step.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Xml.Linq;
using BackendServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selvaro.Controls;
using Selvaro.Device;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro.Tests;

[Collection("app")]
public class SyncTests(Servers servers)
{
    /// <summary>
    /// Guids of seeded activities; A1 is an observation whose title on the server is "Building a
    /// tower".
    /// </summary>
    const string A1 = "0b7f5c1e-0001-4c2a-9d51-3f1a2b000001", A2 = "0b7f5c1e-0002-4c2a-9d51-3f1a2b000002", A3 = "0b7f5c1e-0003-4c2a-9d51-3f1a2b000003";

    [Fact]
    public void SignInFillsTheUsersDatabaseAndRegistersTheDevice()
    {
        var phone = servers.SignedIn("sync-first");
        var sync = Sync(phone);
        var forms = Get(phone, () => sync.GetOfflineFormList(true));
        // Both sides are ordered, so only the set of form ids is compared.
        Assert.Equal(servers.Store.Forms.Keys.Order(), forms.Select(f => f.FormId).Order());
        Assert.Equal("Moderate", Get(phone, () => sync.GetListItem("observation", "engagement", "eng-3")).Name);
        var garden = Get(phone, () => sync.GetListItem("observation", "areas", "area-garden"));
        // Areas form a hierarchy, so the garden item keeps its parent's id.
        Assert.Equal("area-outdoor", garden.ParentID);
        var wrappers = Get(phone, () => sync.ReadAllActivityWrappersFromDatabaseAsync());
        // Each local wrapper must carry the version token the server gave its activity.
        Assert.Equal(servers.Store.Activities.Select(a => ((string)a.Attribute("guid"), (string)a.Attribute("versionToken"))).Order(),
            wrappers.Select(w => (w.Guid, w.LastRemoteVersionToken)).Order());
        Assert.Equal(servers.Store.FieldText(A1, "obs-title"), Text(phone, A1, "obs-title"));
        Assert.Contains(servers.Store.Devices, d => d.User == "sync-first" && d.Token == App.DeviceToken);
        Assert.Equal(servers.Store.ProgramName, phone.Run(() => App.UserManager.GetCurrentUser().ProgramName));
    }

    [Fact]
    public void FirstRunPageShowsProgressAndNextWhileDetailsDownload()
    {
        var (app, store, url) = Backend();
        // The store starts with 6 activities, so adding 200 gives the 206 expected below.
        var guids = AddActivities(store, 200);
        var phone = SignIn("sync-firstrun", url);
        var shell = phone.Run(() => (AppShellViewModel)Shell.Current.BindingContext);
        var messages = new ConcurrentQueue<string>();
        // Records every progress message, since the page may move past any one of them before a
        // poll sees it.
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(shell.FirstTimeControlMessage)) messages.Enqueue(shell.FirstTimeControlMessage); };
        Assert.True(phone.WaitUntil(() => phone.Page is FirstViewActivityIndicator));
        // The predicate presses Next as soon as it is visible on the first-run page and then ends
        // the wait.
        Assert.True(phone.WaitUntil(() =>
        {
            if (!shell.IsNextButtonVisible || phone.Page is not FirstViewActivityIndicator) return false;
            shell.NextButtonCommand.Execute(null);
            return true;
        }, 30));
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        // The format string is filled with 206 twice, the full count.
        Assert.Contains(messages, m => m == string.Format(AppResources.DownloadActivities, 206, 206));
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 60));
        Assert.Equal(206, Get(phone, () => Sync(phone).ReadAllActivityWrappersFromDatabaseAsync()).Count);
        Assert.NotNull(Get(phone, () => Sync(phone).GetOfflineActivityByGuid(guids[^1])));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void ResumeRefreshesAChangedFormAndItsLists()
    {
        var (app, store, url) = Backend();
        // Home-visit is given an old change date; the last block checks that this alone triggers
        // no refetch.
        store.Forms["home-visit"].SetAttributeValue("modifyTimestamp", DateTime.Today.AddDays(-60));
        var phone = SignedIn("sync-resume", url);
        // New version tokens on one form and one list, plus a new list item, should be picked up
        // on resume.
        store.Forms["observation"].SetAttributeValue("versionToken", "obs-2");
        store.Lists["skills"].SetAttributeValue("versionToken", "skills-2");
        store.Lists["skills"].Add(new XElement("item", new XAttribute("id", "skill-music"), new XAttribute("name", "Music")));
        using var seen = new Printed();
        // A sleep followed by a resume is what starts the refresh.
        phone.Sleep();
        phone.Resume();
        Assert.True(phone.WaitUntil(() => seen.Has("[toast] " + AppResources.FormsListUpdated)));
        Assert.Equal("obs-2", Get(phone, () => Sync(phone).GetActivityFormWrapper("observation")).LastRemoteVersionToken);
        Assert.Equal("Music", Get(phone, () => Sync(phone).GetListItem("observation", "skills", "skill-music"))?.Name);

        // A form that starts to use a list the phone doesn't have brings the list along.
        store.Lists["moods"] = new XElement("list", new XAttribute("id", "moods"), new XAttribute("versionToken", "moods-1"),
            new XElement("item", new XAttribute("id", "mood-calm"), new XAttribute("name", "Calm")));
        // The new field references the moods list through listRef, which the phone doesn't have
        // yet.
        store.Forms["home-visit"].Element("section").Add(new XElement("field", new XAttribute("id", "visit-mood"), new XAttribute("name", "Mood"),
            new XAttribute("dataType", "list"), new XAttribute("layout", "list"), new XElement("fieldValue", new XElement("listValue", new XElement("listRef", new XAttribute("id", "moods"))))));
        store.Forms["home-visit"].SetAttributeValue("versionToken", "visit-2");
        phone.Sleep();
        phone.Resume();
        // Eventually polls from the test thread for up to 10 seconds; each check still reads the
        // database through the phone.
        Assert.True(Eventually(() => Get(phone, () => Sync(phone).GetListItem("home-visit", "moods", "mood-calm")) != null));

        // Nothing changed: no form is fetched again, though the server last changed that one 60 days ago.
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 20));
        // A new capture, so toasts from the earlier resumes don't count.
        using var quiet = new Printed();
        phone.Sleep();
        phone.Resume();
        // Waits until the forms request has reached the back-end and sync is idle before asserting
        // that no update toast appeared.
        Assert.True(phone.WaitUntil(() => quiet.Has("backend: fetchFormsRequest") && !Servers.SyncRunning(phone), 20));
        Assert.False(quiet.Has("[toast] " + AppResources.FormsListUpdated));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void ABackEndAddressAnsweringNotFoundEndsTheFirstSync()
    {
        using var seen = new Printed();
        // Points the back-end address at the discovery server under /SelvaroWs, which answers not
        // found.
        var phone = SignIn("sync-not-found", servers.DiscoveryUrl + "/SelvaroWs");
        Assert.True(phone.WaitUntil(() => seen.Has($"[alert] {AppResources.Error} | {AppResources.AccountError}") && !Servers.SyncRunning(phone), 30));
        // The start goes on with the NLP sign-in, which ends before another phone starts.
        Assert.True(phone.WaitUntil(() => App.UserManager.GetCurrentUser()?.NLPMetaData != null));
        Servers.Settled(phone);
    }

    [Fact]
    public void SyncButtonFetchesServerChangesAndPushesLocalOnes()
    {
        var (app, store, url) = Backend();
        var phone = SignedIn("sync-button", url);
        // One change on each side: the server edits A2 and the phone edits A1.
        store.SetFieldValue(A2, "obs-title", "Story time, changed");
        EditLocally(phone, A1, "obs-notes", "Changed on the phone");
        using var seen = new Printed();
        var tab = Tab(phone);
        var labels = new ConcurrentQueue<string>();
        tab.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(tab.ProgressBarLabel)) labels.Enqueue(tab.ProgressBarLabel); };
        // SyncCommand takes a Label as its parameter, so a new one is passed.
        phone.Run(() => tab.SyncCommand.ExecuteAsync(new Label()));
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 30));
        Assert.Equal("Story time, changed", Text(phone, A2, "obs-title"));
        Assert.Equal("Changed on the phone", store.FieldText(A1, "obs-notes"));
        var a1 = Get(phone, () => Sync(phone).ActivityWrapperByGuid(A1));
        // After the push, A1 is no longer marked modified and takes the server's new version
        // token.
        Assert.False(a1.LocallyModified);
        Assert.Equal((string)store.FindActivity(A1).Attribute("versionToken"), a1.LastRemoteVersionToken);
        // The sync is over only once the local change is pushed
        Assert.InRange(seen.At("[toast] " + AppResources.ActivitiesSaved), 0, seen.At("[toast] " + AppResources.SynchronizationComp));
        Assert.Contains(labels, l => l.Contains(AppResources.ActivityDetails));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void OfflineDeleteReachesTheServerWhenThePhoneComesBackOnline()
    {
        var (app, store, url) = Backend();
        var phone = SignedIn("sync-offline", url);
        phone.SetOnline(false);
        var tab = Tab(phone);
        // Confirms the delete prompt.
        Phone.Answers.Enqueue(AppResources.Yes);
        phone.Run(async () => await tab.DeleteActivityCommand.ExecuteAsync(await Sync(phone).ActivityWrapperByGuid(A3)));
        // Offline, the delete leaves one tombstone on the phone, and the server still has the
        // activity.
        Assert.Single(Get(phone, () => Sync(phone).ReadActivityTombstones()));
        Assert.NotNull(store.FindActivity(A3));
        phone.SetOnline(true);
        // Coming back online must push the delete and then clear the tombstone.
        Assert.True(phone.WaitUntil(() => store.FindActivity(A3) == null, 20));
        Assert.True(Eventually(() => Get(phone, () => Sync(phone).ReadActivityTombstones()).Count == 0));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void ActivityChangedOnBothSidesAsksWhichVersionWins()
    {
        var (app, store, url) = Backend();
        var phone = SignedIn("sync-conflict", url);
        store.SetFieldValue(A1, "obs-notes", "Server one");
        store.SetFieldValue(A2, "obs-notes", "Server two");
        EditLocally(phone, A1, "obs-notes", "Phone one");
        EditLocally(phone, A2, "obs-notes", "Phone two");
        using var seen = new Printed();
        // The answers are used in order; the assertions expect Yes to keep the phone's text for A1
        // and No to take the server's for A2.
        Phone.Answers.Enqueue(AppResources.Yes);
        Phone.Answers.Enqueue(AppResources.No);
        phone.Run(() => Tab(phone).SyncCommand.ExecuteAsync(new Label()));
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 30));
        Assert.True(seen.Has(AppResources.VersionMismatchMessage));
        Assert.Equal("Phone one", store.FieldText(A1, "obs-notes"));
        Assert.Equal("Server two", Text(phone, A2, "obs-notes"));
        Assert.Equal("Server two", store.FieldText(A2, "obs-notes"));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void PushedActivityWithAnEmptyRequiredFieldComesBackWithTheFieldsError()
    {
        var (app, store, url) = Backend();
        var phone = SignedIn("sync-invalid", url);
        // Empties obs-title, which the expected alert below names as Title.
        EditLocally(phone, A1, "obs-title", "");
        using var seen = new Printed();
        // Chooses to open the activity from the prompt raised when the push is refused.
        Phone.Answers.Enqueue(AppResources.OpenActivity);
        phone.Run(() => Tab(phone).SyncCommand.ExecuteAsync(new Label()));
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage, 30));
        var editor = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        // ?? "" lets a null value count as empty.
        Assert.Equal("", phone.Run(() => editor.responseActivity.sections[0].field.First(f => f.id == "obs-title").fieldValue.textValue.Value ?? ""));
        // The rejected edit stays marked modified, so it is not overwritten.
        Assert.True(Get(phone, () => Sync(phone).ActivityWrapperByGuid(A1)).LocallyModified);
        Assert.True(phone.WaitUntil(() => seen.Has($"[alert] {AppResources.FormValidationError} | Title")));
        Assert.Equal("Building a tower", store.FieldText(A1, "obs-title"));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void ActivitiesBeyondTheFirstBatchOf25KeepTheServersVersionToken()
    {
        var (app, store, url) = Backend();
        // 30 activities, more than the first batch of 25.
        var guids = AddActivities(store, 30);
        var phone = SignedIn("sync-batches", url);
        // Changing every copy on the server makes the sync fetch all of them.
        foreach (var g in guids) store.SetFieldValue(g, "obs-notes", "Changed " + g);
        phone.Run(() => Tab(phone).SyncCommand.ExecuteAsync(new Label()));
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 30));
        var wrappers = Get(phone, () => Sync(phone).ReadAllActivityWrappersFromDatabaseAsync());
        Assert.All(guids, g => Assert.Equal((string)store.FindActivity(g).Attribute("versionToken"), wrappers.Single(w => w.Guid == g).LastRemoteVersionToken));
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void StudentWhoseActivitiesAreAssociatedStillSyncs()
    {
        var (app, store, url) = Backend();
        // The user signs in as a Student; the visit-evaluation form is set to disallow creation
        // before sign-in.
        store.Forms["visit-evaluation"].SetAttributeValue("canCreate", "false");
        var phone = SignedIn("sync-student", url);
        Assert.Equal(Constant.CommonClass.UserType.Student, phone.Run(() => App.UserManager.GetCurrentUser().UserType));
        store.SetFieldValue("0b7f5c1e-0004-4c2a-9d51-3f1a2b000004", "visit-family", "Okafor-Reid family");
        phone.Run(() => Tab(phone).SyncCommand.ExecuteAsync(new Label()));
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 30));
        Assert.Equal("Okafor-Reid family", Text(phone, "0b7f5c1e-0004-4c2a-9d51-3f1a2b000004", "visit-family"));
        app.StopAsync().GetAwaiter().GetResult();
    }

    // --- helpers ---

    /// <summary>A back-end of this test's own, so that its changes reach no other test.</summary>
    static (WebApplication app, BackendStore store, string url) Backend()
    {
        // Port 0 asks for any free port; the real address is read from app.Urls only after
        // StartAsync.
        var app = BackendServer.Backend.Build(["--urls", "http://127.0.0.1:0", "--state", Servers.Temp("backend")]);
        app.StartAsync().GetAwaiter().GetResult();
        // "/SelvaroWs" is the service path the phone is given as its server URL.
        return (app, app.Services.GetRequiredService<BackendStore>(), app.Urls.First() + "/SelvaroWs");
    }

    /// <summary>Copies of the first activity, with guids of their own, added on the server.</summary>
    static List<string> AddActivities(BackendStore store, int count)
    {
        // The number fills two places, so i = 1000 gives "0b7f5c1e-1000-4c2a-9d51-3f1a2b001000";
        // counts up to 9000 keep i at four digits.
        var guids = Enumerable.Range(1000, count).Select(i => $"0b7f5c1e-{i}-4c2a-9d51-3f1a2b00{i}").ToList();
        foreach (var g in guids)
        {
            // The XElement copy constructor makes a deep copy, so changing the guid leaves A1
            // untouched.
            var a = new XElement(store.FindActivity(A1));
            a.SetAttributeValue("guid", g);
            store.Activities.Add(a);
        }
        return guids;
    }

    Phone SignedIn(string user, string serverUrl)
    {
        // Adds a wait of up to 60 seconds for the first sync and the dashboard.
        var phone = SignIn(user, serverUrl);
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone) && phone.Page is MainPage, 60));
        return phone;
    }

    /// <summary>A new phone signed in from the login page against the given back-end.</summary>
    Phone SignIn(string user, string serverUrl)
    {
        // The phone gets no device directory from the test.
        var phone = servers.NewPhone();
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage));
        var login = phone.Run(() => (LoginViewModel)phone.Page.BindingContext);
        phone.Run(() =>
        {
            // Discovery and NLP stay on the shared servers; only the back-end address changes per
            // test.
            login.DiscoveryUrl = servers.DiscoveryUrl;
            login.ServerUrl = serverUrl;
            login.NlpUrl = servers.NlpUrl;
            login.UserName = user;
            return login.LoginCommand.ExecuteAsync(null);
        });
        // Returns as soon as the login page is gone, without waiting for the sync to finish.
        Assert.True(phone.WaitUntil(() => phone.Page is not LoginPage, 20));
        return phone;
    }

    /// <summary>Changes a text field and keeps it on the phone only, as the editor's offline save does.</summary>
    static void EditLocally(Phone phone, string guid, string fieldId, string text) => phone.Run(async () =>
    {
        // Changes the first field with this id, searching all sections.
        var activity = await Sync(phone).GetActivityByGuid(guid);
        activity.sections.SelectMany(s => s.field).First(f => f.id == fieldId).fieldValue.textValue.Value = text;
        // Stores the serialised XML next to the object, which marks the activity for a later push.
        await Sync(phone).SaveOfflineActivity(new() { ID = guid, XMLContents = activity.SerializeXml() }, activity);
    });

    /// <summary>
    /// Reads the phone's offline copy, not the server's.
    /// </summary>
    static string Text(Phone phone, string guid, string fieldId) =>
        Get(phone, () => Sync(phone).GetOfflineActivityByGuid(guid)).sections.SelectMany(s => s.field).First(f => f.id == fieldId).fieldValue.textValue.Value;

    static bool Eventually(Func<bool> condition)
    {
        // Checks every 50 ms for up to 10 seconds on the test thread.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(50))
            if (condition()) return true;
        return false;
    }

    /// <summary>
    /// Blocks the test thread on the task that phone.Run returns.
    /// </summary>
    static T Get<T>(Phone phone, Func<Task<T>> f) => phone.Run(f).GetAwaiter().GetResult();

    static BackGroundServices Sync(Phone phone) => phone.Run(() => ((App)phone.App).BackGroundServicesCaller);

    /// <summary>
    /// Reads the shell through Shell.Current rather than through phone.Window.
    /// </summary>
    static ActivityTabViewModel Tab(Phone phone) => phone.Run(() => ((AppShellViewModel)Shell.Current.BindingContext).ActivityTabViewModel);

}
