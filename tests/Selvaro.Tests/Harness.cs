using System.Text;
using BackendServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selvaro.Device;
using Selvaro.ViewModel;
using Selvaro.Views;
using Stubs.IdentityServer;
using Stubs.NlpServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvaro.Tests;

/// <summary>
/// What the phone prints (pages, alerts, toasts, popups) from the moment this is made. One recorder takes the console's
/// place for the whole run and keeps the text in memory without passing it on: a writer that also wrote to the console
/// would take the console's lock inside its own, against the console's own order, and hang.
/// </summary>
public sealed class Printed : IDisposable
{
    static readonly StringBuilder all = new();
    static Printed() => Console.SetOut(new Recorder());
    readonly int mark;

    public Printed() { lock (all) mark = all.Length; }

    public override string ToString() { lock (all) return all.ToString(mark, all.Length - mark); }
    public bool Has(string text) => ToString().Contains(text);
    public int At(string text) => ToString().Split('\n').ToList().FindIndex(l => l.Contains(text));
    /// <summary>The toasts and alerts, one a line.</summary>
    public List<string> Lines => ToString().Split('\n').Where(l => l.StartsWith("[toast] ") || l.StartsWith("[alert] ")).ToList();
    public void Dispose() { }

    sealed class Recorder : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char c) { lock (all) all.Append(c); }
        public override void Write(string s) { lock (all) all.Append(s); }
        public override void WriteLine(string s) { lock (all) all.Append(s).Append('\n'); }
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<Servers>;

/// <summary>The three stand-in servers, started once for all tests on free loopback ports.</summary>
public sealed class Servers : IDisposable
{
    public WebApplication Identity { get; } = Started(IdentityServerStub.Build(["--urls", "http://127.0.0.1:0", Quiet]));
    public WebApplication Backend { get; }
    public WebApplication Nlp { get; } = Started(NlpServerStub.Build(["--urls", "http://127.0.0.1:0", Quiet]));

    public Servers()
    {
        // Saves change the back-end's data: each test run keeps it in a folder of its own.
        Backend = Started(BackendServer.Backend.Build(["--urls", "http://127.0.0.1:0", "--state", Temp("backend"), Quiet]));
    }

    /// <summary>The servers log warnings only.</summary>
    public const string Quiet = "--Logging:LogLevel:Default=Warning";

    public BackendStore Store => Backend.Services.GetRequiredService<BackendStore>();
    public NlpState NlpState => Nlp.Services.GetRequiredService<NlpState>();
    public string DiscoveryUrl => Identity.Urls.First();
    public string ServerUrl => Backend.Urls.First() + "/SelvaroWs";
    public string NlpUrl => Nlp.Urls.First() + "/api";

    static WebApplication Started(WebApplication app)
    {
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static string Temp(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selvaro-tests", name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>A new phone with an empty data folder, the privacy policy accepted through its page.</summary>
    public Phone NewPhone(string dataDir = null)
    {
        Phone.Answers.Clear();
        // The app started last runs on beside the new one, with the new folder's storage and the static user manager:
        // a signed-in app's start and sync end first (without a user, its shell stays busy behind the login page).
        if (Phone.Loop.Invoke(() => App.UserManager?.GetCurrentUser() != null))
            Settle(() => Application.Current as App);
        var phone = Phone.Start(dataDir ?? Temp("device"));
        if (phone.WaitUntil(() => phone.Page is PrivacyPage, 5))
        {
            phone.Run(() => ((MainViewModel)phone.Page.BindingContext).AcceptCommand.ExecuteAsync(null));
        }
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage || phone.Page is MainPage));
        return phone;
    }

    /// <summary>Signs in from the login page on screen, its advanced fields set to the stand-ins.</summary>
    public void SignIn(Phone phone, string user)
    {
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage));
        var login = phone.Run(() => (LoginViewModel)phone.Page.BindingContext);
        phone.Run(() =>
        {
            login.DiscoveryUrl = DiscoveryUrl;
            login.ServerUrl = ServerUrl;
            login.NlpUrl = NlpUrl;
            login.UserName = user;
            return login.LoginCommand.ExecuteAsync(null);
        });
        Assert.True(phone.WaitUntil(() => phone.Page is not LoginPage, 20));
    }

    /// <summary>A phone with the user signed in and the first sync of forms, lists and activities done.</summary>
    public Phone SignedIn(string user)
    {
        var phone = NewPhone();
        SignIn(phone, user);
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage, 60));
        return Settled(phone);
    }

    /// <summary>Waits until no sync has run and the shell has not been busy for a second: the first sync's reloads are done.</summary>
    public static Phone Settled(Phone phone)
    {
        Settle(() => (App)phone.App);
        return phone;
    }

    static void Settle(Func<App> app)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        for (int quiet = 0; quiet < 10 && DateTime.UtcNow < end; Thread.Sleep(100))
            quiet = Phone.Loop.Invoke(() => app() is { } a && SyncRunning(a) || Shell.Current?.IsBusy == true) ? 0 : quiet + 1;
    }

    public static bool SyncRunning(Phone phone) => phone.Run(() => SyncRunning((App)phone.App));

    static bool SyncRunning(App app)
    {
        var sync = app.BackGroundServicesCaller;
        return sync.IsSync || sync.IsSyncFormsAndLists || sync.IsSyncActivitySummaries || sync.IsSyncActivityDetails;
    }

    /// <summary>Opens the activity from the Activities tab and waits until its editor shows its fields.</summary>
    public static EditActivityViewModel Open(Phone phone, string guid)
    {
        phone.Run(async () =>
        {
            var tab = ((AppShellViewModel)Shell.Current.BindingContext).ActivityTabViewModel;
            var wrapper = await tab.BackGroundServicesCaller.ActivityWrapperByGuid(guid);
            await tab.OpenActivityCommand.ExecuteAsync(wrapper);
        });
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage p && ((EditActivityViewModel)p.BindingContext).responseActivity?.guid == guid));
        var vm = phone.Run(() => (EditActivityViewModel)phone.Page.BindingContext);
        Assert.True(phone.WaitUntil(() => vm.GetFormField("obs-notes", out _) || vm.GetFormField("visit-notes", out _)));
        Thread.Sleep(300); // the page then notes the values as opened, to tell changes later
        return vm;
    }

    public void Dispose()
    {
        foreach (var app in new[] { Identity, Backend, Nlp })
        {
            app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
