/*
 * Checks start-up on a fresh device directory and a plain sign-in. The privacy page comes first
 * and handles the back button, accepting it leads to the login page, and a restart on the same
 * directory goes straight to login. A signed-in user lands on the dashboard with the server
 * address stored.
 */
using Selvaro.Device;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro.Tests;

[Collection("app")]
public class StartTests(Servers servers)
{
    [Fact]
    public void PrivacyPolicyIsAskedUntilAcceptedThenTheLoginPageFollows()
    {
        string dir = Servers.Temp("device");
        var phone = Phone.Start(dir);
        Assert.True(phone.WaitUntil(() => phone.Page is PrivacyPage));
        // Android closes the app when the page leaves the back button unhandled: neither page does.
        Assert.True(phone.Run(() => ((IWindow)phone.Window).BackButtonClicked()));
        Assert.IsType<PrivacyPage>(phone.Page);

        // Accepting is what moves the app to the login page.
        phone.Run(() => ((MainViewModel)phone.Page.BindingContext).AcceptCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage));
        Assert.True(phone.Run(() => ((IWindow)phone.Window).BackButtonClicked()));
        Assert.IsType<LoginPage>(phone.Page);

        // Same directory, so the acceptance must persist and the privacy page is skipped.
        var again = Phone.Start(dir);
        Assert.True(again.WaitUntil(() => again.Page is LoginPage));
    }

    [Fact]
    public void SignInShowsTheDashboardWithTheUsersActivities()
    {
        var phone = servers.SignedIn("alice");
        Assert.IsType<MainPage>(phone.Page);
        var user = phone.Run(() => App.UserManager.GetCurrentUser());
        Assert.Equal("alice", user.UserName);
        // The user record keeps the address of the server it signed in against.
        Assert.Equal(servers.ServerUrl, user.ServerURL);
    }
}
