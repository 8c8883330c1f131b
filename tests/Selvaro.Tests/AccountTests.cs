/*
 * Drives the app's account handling end to end through a simulated phone and a shared set of test
 * back-end servers. Each test builds a phone (new or already signed in), acts through the same
 * view-model commands the pages bind to, and waits for the app's asynchronous work before
 * asserting on the visible page, the current user, secure storage, preferences and the per-user
 * database file. Answers to sign-in prompts are queued on Phone.Answers before the command that
 * asks for them. Tests that change the identity server's configuration restore it in a finally
 * block, because the "app" collection shares one Servers fixture across its tests.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using Selvaro.Controls.Popups;
using Selvaro.Device;
using Selvaro.Model.SQL;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so changes to the shared servers or
/// phone settings cannot overlap.
/// </summary>
[Collection("app")]
public class AccountTests(Servers servers)
{
    [Fact]
    public void SignInFromTheLoginPageWithTheAdvancedAddressesKeepsTheAccount()
    {
        // The same directory is used again further down to start a second phone that finds the
        // account this sign-in keeps.
        string dir = Servers.Temp("device");
        var phone = servers.NewPhone(dir);
        // The login page's binding context is read once and reused; it stays valid as long as the
        // login page is shown.
        var login = phone.Run(() => (LoginViewModel)phone.Page.BindingContext);
        // The returned task is discarded rather than awaited, because the command only completes
        // when its popup closes; waiting for it here would block before the popup can be checked.
        phone.Run(() => { _ = login.AdvancedPopupCommand.ExecuteAsync(new Label()); });
        Assert.True(phone.WaitUntil(() => Popup.Current is LoginAdvancedPopup));
        // Choosing the test addresses closes the advanced popup, so Popup.Current is null
        // afterwards and the advanced URL fields are shown.
        phone.Run(() => login.SetURLsToTestCommand.ExecuteAsync(null));
        Assert.True(login.ShowAdvancedUrls);
        Assert.Null(Popup.Current);
        // A bogus discovery address is set first, so the reset has something to change; the reset
        // then restores the brand's default discovery URL.
        phone.Run(() => { login.DiscoveryUrl = "x"; return login.ResetURLsCommand.ExecuteAsync(new Label()); });
        Assert.Equal(App.Brand.DefaultDiscoveryURL, login.DiscoveryUrl);

        // The test addresses set above were reset only for discovery, so this sign-in relies on
        // the helper to supply the servers' own addresses.
        servers.SignIn(phone, "alice");
        // Sign-in is treated as finished when no sync is running and the dashboard has at least
        // one activity summary; the longer bound allows for a full first sync.
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone) && Dashboard(phone)?.ActivitySummaryList.Count > 0, 60));
        Assert.StartsWith("alice - ", Title(phone));
        var user = Current(phone);
        // The signed-in account records the three server addresses it used, compared as one tuple.
        Assert.Equal((servers.DiscoveryUrl, servers.ServerUrl, servers.NlpUrl), (user.DiscoveryURL, user.ServerURL, user.NLPUrl));
        Assert.Equal(servers.ServerUrl, phone.Run(() => Preferences.Default.Get("SERVERURL", "")));
        // Each account has its own database file in the app data directory, named from the user's
        // SqlLiteDatabaseName.
        Assert.True(File.Exists(Database(phone, user)));

        // Started again, the kept account is signed in without the login page.
        var again = Phone.Start(dir);
        // With the kept account, the new phone goes straight to MainPage; its title starting with
        // the user name and " - " shows that user is current.
        Assert.True(again.WaitUntil(() => again.Page is MainPage && Title(again).StartsWith("alice - "), 20));
        // An unchanged access token shows the account was restored from storage, not signed in
        // again.
        Assert.Equal(user.AccessToken, Current(again).AccessToken);
    }

    [Fact]
    public void AccountsAreAddedSwitchedRemovedAndAddedBackFromTheProfilePopup()
    {
        var phone = servers.SignedIn("alice");
        // Adding a second account makes it the current one, which starts a sync that must end
        // before the popup's list is read.
        AddAccount(phone, "zoe");
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 60));

        var popup = Profile(phone);
        // Order() makes the check independent of the order in which the popup lists the accounts.
        Assert.True(phone.WaitUntil(() => popup.UserDetailsList.Select(u => u.UserName).Order().SequenceEqual(["alice", "zoe"])));
        phone.Run(() => popup.SwitchAccountCommand.ExecuteAsync(popup.UserDetailsList.Single(u => u.UserName == "alice")));
        Assert.True(phone.WaitUntil(() => Title(phone).StartsWith("alice - "), 20));
        Assert.Equal("alice", Current(phone).UserName);
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 60));

        // Zoe is removed keeping her data, then added back while the back-end can't be reached: her activities are there.
        popup = Profile(phone);
        Assert.True(phone.WaitUntil(() => popup.UserDetailsList.Count == 2));
        // Two answers are queued in the order the removal asks for them: a null answer first, then
        // "keep".
        Phone.Answers.Enqueue(null);
        Phone.Answers.Enqueue("keep");
        phone.Run(() => popup.RemoveAccountCommand.ExecuteAsync(popup.UserDetailsList.Single(u => u.UserName == "zoe")));
        Assert.Equal(["alice"], phone.Run(() => App.UserManager.GetAllUsers().Select(u => u.UserName).ToArray()));
        // The finally block puts the phone back online even if an assertion fails, so later tests
        // in the collection are not left offline.
        phone.SetOnline(false);
        try
        {
            AddAccount(phone, "zoe");
            // Activities appearing while offline can only come from the database kept on the
            // device for that user name.
            Assert.True(phone.WaitUntil(() => Dashboard(phone)?.ActivitySummaryList.Count > 0, 20));
        }
        finally { phone.SetOnline(true); }
    }

    [Fact]
    public void RefreshedTokenIsUsedByALaterBackEndCall()
    {
        var config = servers.Identity.Configuration;
        string old = config["TokenLifetime"];
        try
        {
            // The identity server is configured before the phone signs in, so the tokens it issues
            // use this lifetime.
            config["TokenLifetime"] = "33";
            var phone = servers.SignedIn("carol");
            var before = Current(phone).AccessToken;
            // The pause lets the token lapse so that the sync below has to refresh it before
            // calling the back-end.
            Thread.Sleep(3000);
            phone.Run(() => Dashboard(phone).SyncCommand.ExecuteAsync(new Label()));
            Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 30));
            // A different access token after the sync, with MainPage still shown, means the
            // refreshed token was stored and used.
            Assert.NotEqual(before, Current(phone).AccessToken);
            Assert.IsType<MainPage>(phone.Page);
        }
        finally { config["TokenLifetime"] = old; }
    }

    [Fact]
    public void RefusedRefreshEndsTheSessionOnTheLoginPageKeepingTheData()
    {
        var config = servers.Identity.Configuration;
        var (lifetime, refuse) = (config["TokenLifetime"], config["RefuseRefresh"]);
        try
        {
            (config["TokenLifetime"], config["RefuseRefresh"]) = ("3", "dave");
            Phone phone = null;
            UserDetail user = null;
            string printed = Printed(() =>
            {
                phone = servers.SignedIn("dave");
                user = Current(phone);
                Thread.Sleep(3500);
                // The sync runs only if the session has not already ended on its own during the
                // pause; either way the login page must follow.
                if (phone.Page is MainPage) phone.Run(() => Dashboard(phone).SyncCommand.ExecuteAsync(new Label()));
                Assert.True(phone.WaitUntil(() => phone.Page is LoginPage, 20));
            });
            Assert.Contains("Your session has expired.", printed);
            // Ending the session removes the account from the user list but, unlike logout, leaves
            // its database file.
            Assert.Equal(0, phone.Run(() => App.UserManager.GetUserCount()));
            Assert.True(File.Exists(Database(phone, user)));
        }
        finally { (config["TokenLifetime"], config["RefuseRefresh"]) = (lifetime, refuse); }
    }

    [Fact]
    public void AnEmptyUserNameIsTypedOnTheSignInPageAndAClosedOrRefusedSignInStoresNothing()
    {
        var config = servers.Identity.Configuration;
        string old = config["RefuseUsers"];
        try
        {
            config["RefuseUsers"] = "mallory";
            var phone = servers.NewPhone();
            var login = phone.Run(() => (LoginViewModel)phone.Page.BindingContext);
            // Local helper: fills the login form with the servers' addresses and a blank user
            // name, runs the login command and returns what the phone printed meanwhile.
            string SignIn(string typed)
            {
                // Answers left from a previous round are cleared so each sign-in only sees the
                // answer given to it; with null nothing is queued.
                Phone.Answers.Clear();
                if (typed != null) Phone.Answers.Enqueue(typed);
                return Printed(() => phone.Run(() =>
                {
                    (login.DiscoveryUrl, login.ServerUrl, login.NlpUrl, login.UserName) = (servers.DiscoveryUrl, servers.ServerUrl, servers.NlpUrl, " ");
                    return login.LoginCommand.ExecuteAsync(null);
                }));
            }
            // Nothing typed: the browser is closed, with no alert. A refused user is told.
            foreach (var typed in new[] { null, "mallory" })
            {
                string printed = SignIn(typed);
                // The sign-in error is printed only for the refused user, never when nothing was
                // typed.
                Assert.Equal(typed != null, printed.Contains("Could not sign in"));
                Assert.IsType<LoginPage>(phone.Page);
                Assert.Null(Current(phone));
                // SecureStorage's "UserList" stays empty or missing after a failed sign-in, so no
                // account was stored.
                Assert.True(string.IsNullOrEmpty(phone.Run(() => SecureStorage.Default.GetAsync("UserList")).Result));
            }
            SignIn("erin");
            Assert.True(phone.WaitUntil(() => phone.Page is MainPage, 60));
            Assert.Equal("erin", Current(phone).UserName);
        }
        finally { config["RefuseUsers"] = old; }
    }

    [Fact]
    public void ASixthAccountIsRefused()
    {
        var phone = servers.SignedIn("u1");
        // Together with the signed-in account this makes five accounts.
        foreach (var name in new[] { "u2", "u3", "u4", "u5" }) AddAccount(phone, name);
        var popup = Profile(phone);
        Phone.Answers.Enqueue("u6");
        string printed = Printed(() => phone.Run(() => popup.AddAccountCommand.ExecuteAsync(null)));
        // The sixth account is refused with a message, the page stays MainPage and the count stays
        // at five.
        Assert.Contains("At most 5 accounts", printed);
        Assert.IsType<MainPage>(phone.Page);
        Assert.Equal(5, phone.Run(() => App.UserManager.GetUserCount()));
    }

    [Fact]
    public void LogOutFromTheMenuDeletesTheDataWhenAsked()
    {
        var phone = servers.SignedIn("frank");
        var user = Current(phone);
        Assert.True(File.Exists(Database(phone, user)));
        // Logout runs from the shell's view model, as the menu's item does.
        phone.Run(() => ((AppShellViewModel)Shell.Current.BindingContext).LogoutCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage));
        // Unlike a refused refresh, logging out here removes the user's database file as well as
        // the account.
        Assert.False(File.Exists(Database(phone, user)));
        Assert.Equal(0, phone.Run(() => App.UserManager.GetUserCount()));
    }

    /// <summary>What the phone prints (alerts, pages) while the action runs.</summary>
    static string Printed(Action action)
    {
        // Creating Printed starts capturing before the action runs; ToString then returns what was
        // printed during it.
        var printed = new Selvaro.Tests.Printed();
        action();
        return printed.ToString();
    }

    /// <summary>"Add account" in the profile popup: the user name is typed on the identity stand-in's sign-in page.</summary>
    static void AddAccount(Phone phone, string user)
    {
        var popup = Profile(phone);
        Phone.Answers.Enqueue(user);
        phone.Run(() => popup.AddAccountCommand.ExecuteAsync(null));
        // The new account is current once the dashboard title starts with its user name; Settled
        // then waits for the app's follow-up work.
        Assert.True(phone.WaitUntil(() => Title(phone).StartsWith(user + " - "), 20));
        Servers.Settled(phone);
    }

    /// <summary>
    /// Built inside phone.Run, as FileSystem.AppDataDirectory belongs to the phone's app.
    /// </summary>
    static string Database(Phone phone, UserDetail user) => phone.Run(() => Path.Combine(FileSystem.AppDataDirectory, user.SqlLiteDatabaseName + ".sqlite"));

    static UserDetail Current(Phone phone) => phone.Run(() => App.UserManager.GetCurrentUser());

    static DashboardTabViewModel Dashboard(Phone phone) => phone.Run(() => ((AppShellViewModel)Shell.Current.BindingContext).DashboardTabViewModel);

    /// <summary>
    /// An empty string instead of null lets callers use StartsWith before the dashboard exists.
    /// </summary>
    static string Title(Phone phone) => phone.Run(() => Dashboard(phone)?.PageTitle ?? "");

    /// <summary>Opens the profile popup from the dashboard, as its profile button does.</summary>
    static ProfilePopupViewModel Profile(Phone phone)
    {
        // The dashboard's command is only available once MainPage and its dashboard view model are
        // shown.
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage && Dashboard(phone) != null, 20));
        phone.Run(() => Dashboard(phone).OpenProfilePopupCommand.Execute(null));
        // The popup's view model is returned, not the popup, because the tests drive it through
        // its commands and lists.
        Assert.True(phone.WaitUntil(() => Popup.Current?.BindingContext is ProfilePopupViewModel));
        return phone.Run(() => (ProfilePopupViewModel)Popup.Current.BindingContext);
    }
}
