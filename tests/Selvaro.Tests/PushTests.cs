/*
 * Simulates push notifications on a phone signed in against the shared test servers. The first
 * test checks that sign-in registers the device token with the back-end. The second feeds tapped
 * payloads through the messaging layer and reads back the notification that was posted, including
 * the title fallback and the silent flag. The third checks that tapping an activity-changed push
 * opens that activity, switching first to the account named in the payload.
 */
using CommunityToolkit.Maui.Views;
using Plugin.Firebase.CloudMessaging;
using Selvaro.Device;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro.Tests;

[Collection("app")]
public class PushTests(Servers servers)
{
    /// <summary>
    /// Guids of activities in the seeded back-end store; SyncTests uses the same two values as A1
    /// and A2.
    /// </summary>
    const string Activity1 = "0b7f5c1e-0001-4c2a-9d51-3f1a2b000001", Activity2 = "0b7f5c1e-0002-4c2a-9d51-3f1a2b000002";

    /// <summary>
    /// The JSON braces are doubled for interpolation, so a guid X gives
    /// {"activityId":"X","associatedActivityId":"","additionalInfo":{"evaluationStatus":"notEvaluated"}}.
    /// </summary>
    static Dictionary<string, string> ActivityChanged(string user, string guid) => new()
    {
        ["user"] = user,
        ["message"] = "An activity was changed",
        ["activityChangedNotification"] = $"{{\"activityId\":\"{guid}\",\"associatedActivityId\":\"\",\"additionalInfo\":{{\"evaluationStatus\":\"notEvaluated\"}}}}",
    };

    /// <summary>
    /// Null whenever the current page isn't bound to an EditActivityViewModel, so WaitUntil keeps
    /// polling until the editor has loaded.
    /// </summary>
    static string Opened(Phone phone) => phone.Run(() => (phone.Page?.BindingContext as EditActivityViewModel)?.responseActivity?.guid);

    [Fact]
    public void SignInRegistersTheDeviceTokenWithTheBackend()
    {
        var phone = servers.SignedIn("paula");
        string token = phone.Run(() => App.DeviceToken);
        Assert.False(string.IsNullOrEmpty(token));
        // Registration reaches the store asynchronously, so the test polls instead of checking
        // once.
        Assert.True(phone.WaitUntil(() => servers.Store.Devices.Any(d => d.User == "paula" && d.Token == token)));
        Assert.True(phone.WaitUntil(() => App.UserManager.GetCurrentUser().ProgramName == servers.Store.ProgramName));
    }

    [Fact]
    public void NotificationShowsTheBrandNameForAnEmptyTitleAndIsSilentWithoutAMessage()
    {
        var phone = servers.SignedIn("quentin");
        phone.Tap(new() { ["message"] = "Your activity was evaluated", ["title"] = "" });
        var shown = FirebaseCloudMessagingImplementation.LastNotification;
        Assert.Equal((App.Brand.BrandName, "Your activity was evaluated", false), (shown.ContentTitle, shown.ContentText, shown.Silent));

        // This payload has a title and a body but no "message" key; it must still post, silent and
        // untitled.
        phone.Tap(new() { ["title"] = "Sync", ["body"] = "Nothing to say" });
        shown = FirebaseCloudMessagingImplementation.LastNotification;
        Assert.True(shown.Silent);
        Assert.Null(shown.ContentTitle);
        Assert.NotEqual(0, shown.SmallIcon); // else Android refuses to post it
        Assert.Equal(phone.Run(() => phone.Page.GetType()), typeof(MainPage));
    }

    [Fact]
    public void TapOpensTheActivityAndSwitchesToTheNotificationsUserFirst()
    {
        var phone = servers.SignedIn("tom");
        // Adds a second account through the profile popup, so after this sign-in the phone holds
        // tom and uma, with uma current.
        phone.Run(() => ((AppShellViewModel)phone.Window.Page.BindingContext).OpenProfilePopupCommand.Execute(null));
        Assert.True(phone.WaitUntil(() => Popup.Current?.BindingContext is ProfilePopupViewModel));
        phone.Run(() => ((ProfilePopupViewModel)Popup.Current.BindingContext).AddAccountFromLoginPageCommand.ExecuteAsync(null));
        servers.SignIn(phone, "uma");
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone) && phone.Page is MainPage, 60));

        phone.Tap(ActivityChanged("uma", Activity2));
        Assert.True(phone.WaitUntil(() => Opened(phone) == Activity2, 20));
        phone.Run(() => phone.Window.Page.Navigation.PopAsync());
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));

        // This push names tom while uma is current, so the app has to switch user before it opens
        // the activity; hence the longer timeout and the user check below.
        phone.Tap(ActivityChanged("tom", Activity1));
        Assert.True(phone.WaitUntil(() => Opened(phone) == Activity1, 30));
        Assert.Equal("tom", phone.Run(() => App.UserManager.GetCurrentUser().UserName));
    }
}
