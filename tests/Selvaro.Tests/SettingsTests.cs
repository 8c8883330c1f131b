/*
 * Drives the settings tab and the shell menu the way a person would. Each test signs a fresh user
 * into a device directory of its own. It then works the view models and controls and checks the
 * result in app resources, preferences, the stored user, the test servers' state or console
 * output. Visual-tree walks and view-model reads go through Phone.Run, and waits poll with
 * WaitUntil. Persistence is shown by starting a second phone on the same directory.
 */
using System.Text;
using CommunityToolkit.Maui.Views;
using Selvaro.Device;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Utilities;
using Selvaro.ViewModel;
using Selvaro.Views;

namespace Selvaro.Tests;

[Collection("app")]
public class SettingsTests(Servers servers)
{
    /// <summary>
    /// Localised text in the app's current language, so label lookups follow a language switch.
    /// </summary>
    static string R(string key) => LocalizationResourceManager.Instance[key];
    static AppShellViewModel ShellVm(Phone p) => p.Run(() => (AppShellViewModel)p.Window.Page.BindingContext);
    static SettingsTabViewModel Vm(Phone p) => ShellVm(p).SettingsTabViewModel;
    /// <summary>
    /// Walks the current page's visual tree on the phone's thread; ToArray materialises the result
    /// before leaving Run.
    /// </summary>
    static T[] Find<T>(Phone p, Func<T, bool> where) where T : Element =>
        p.Run(() => ((IVisualTreeElement)p.Page).GetVisualTreeDescendants().OfType<T>().Where(where).ToArray());

    /// <summary>A person's tick on the settings check box labelled with the text.</summary>
    static void Tick(Phone p, string label) => p.Run(() =>
    {
        // Single throws if no box, or more than one, carries this label.
        var box = Find<InputKit.Shared.Controls.CheckBox>(p, c => c.Text == label).Single();
        // Flips the inner MAUI CheckBox that the InputKit box contains, which must be exactly one.
        var inner = ((IVisualTreeElement)box).GetVisualTreeDescendants().OfType<CheckBox>().Single();
        inner.IsChecked = !inner.IsChecked;
    });

    /// <summary>Runs the action with the console kept, and returns what was printed.</summary>
    static string Printed(Action a, Func<string, bool> until)
    {
        // Created before the action runs so that anything the action prints is captured.
        var printed = new Selvaro.Tests.Printed();
        a();
        // Polls every 50 ms for up to 10 seconds; on timeout it returns what was printed so far
        // and leaves the failure to the caller's assertion.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !until(printed.ToString()); Thread.Sleep(50)) { }
        return printed.ToString();
    }

    /// <summary>
    /// Rooting the phone at dir lets a later Phone.Start(dir) reopen the same saved state; the
    /// first sync may take up to 60 seconds.
    /// </summary>
    Phone SignedIn(string user, string dir)
    {
        var phone = servers.NewPhone(dir);
        servers.SignIn(phone, user);
        Assert.True(phone.WaitUntil(() => !Servers.SyncRunning(phone), 60));
        Assert.True(phone.WaitUntil(() => phone.Page is MainPage));
        return phone;
    }

    [Fact]
    public void EachSettingIsAppliedAtOnceAndKeptAfterARestart()
    {
        string dir = Servers.Temp("device");
        var phone = SignedIn("sofia", dir);
        // The font picker is the only PickerField on this page.
        var font = Find<UraniumUI.Material.Controls.PickerField>(phone, _ => true).Single();
        phone.Run(() => font.PickerView.SelectedIndex = font.Items.IndexOf("Sylexiad"));
        // Each tick flips the current value once; the expected tuple after the restart means the
        // progress bar and high-contrast titles start on and the other three start off.
        foreach (var label in new[] { R("ShowProgressBar"), R("HighlightRequiredFields"), R("HideOptionalFields"),
                     R("HighContrastSectionTitles"), R("ShowEvaluationsOnDashboard") })
            Tick(phone, label);

        var shell = ShellVm(phone);
        Assert.Equal("Sylexiad", phone.Run(() => Application.Current.Resources["DefaultFont"]));
        // With high-contrast titles off, the section title background becomes transparent.
        Assert.Equal(Colors.Transparent, phone.Run(() => Application.Current.Resources["SectionTitleBackground"]));
        Assert.True(phone.WaitUntil(() => shell.DashboardTabViewModel.RecentActivities == R("RecentEvaluations")));
        // A request to show the progress bar must be overridden by the setting that was just
        // turned off.
        phone.Run(() => ((App)phone.App).BackGroundServicesCaller.ShowProgressBar(true));
        Assert.False(phone.Run(() => shell.ActivityTabViewModel.ShowProgressBar));

        // The editor: optional fields hidden, required ones highlighted.
        var tab = shell.ActivityTabViewModel;
        var summary = phone.Run(() => tab.ActivitySummaryList.First(a => a.FormId == "observation"));
        phone.Run(() => tab.OpenActivityCommand.ExecuteAsync(summary));
        // Waits until the editor has rendered the obs-notes field, so the visibility check below
        // does not run against a half-built page.
        Assert.True(phone.WaitUntil(() => phone.Page is EditActivityPage && Find<View>(phone, v => v.BindingContext is ResponseActivitySectionField { id: "obs-notes" }).Length > 0, 20));
        View Field(string id) => Find<View>(phone, v => v.BindingContext is ResponseActivitySectionField f && f.id == id).First();
        Assert.False(phone.Run(() => Field("obs-notes").IsVisible));
        Assert.True(phone.Run(() => ((ResponseActivitySectionField)Field("obs-title").BindingContext).HighlightRequired));

        // A second phone on the same directory stands for a restart.
        var again = Phone.Start(dir);
        Assert.True(again.WaitUntil(() => again.Page is MainPage && ShellVm(again).SettingsTabViewModel != null, 20));
        var vm = Vm(again);
        // Reloads the view model from stored settings before reading it.
        again.Run(vm.UpdateSettings);
        Assert.Equal(("Sylexiad", false, true, true, false, true), again.Run(() =>
            (vm.DefaultFont, vm.ShowProgressBar, vm.HighlightRequiredFields, vm.HideOptionalFields, vm.HighContrastSectionTitles, vm.ShowEvaluationsOnDashboard)));
        Assert.Equal("Sylexiad", again.Run(() => Application.Current.Resources["DefaultFont"]));
        Assert.Equal(R("RecentEvaluations"), again.Run(() => ShellVm(again).DashboardTabViewModel.RecentActivities));
    }

    [Fact]
    public void FrenchRelabelsTabsAndButtonsAndEnglishBringsThemBack()
    {
        var phone = SignedIn("lea", Servers.Temp("device"));
        // A local function, so every call reads the tab headers and the reset button's text
        // afresh.
        string[] Labels() => phone.Run(() => Find<Syncfusion.Maui.Toolkit.TabView.SfTabItem>(phone, _ => true).Select(t => t.Header)
            .Concat(Find<Button>(phone, b => b.Command == Vm(phone).ResetAppCommand).Select(b => b.Text)).ToArray());
        var english = Labels();
        try
        {
            // Supplies the choice for the language prompt that the command raises.
            Phone.Answers.Enqueue("Français");
            phone.Run(() => Vm(phone).ChangeLanguageCommand.ExecuteAsync(null));
            Assert.True(phone.WaitUntil(() => Labels().Contains("Paramètres")));
            // No label may keep its English text.
            Assert.Empty(Labels().Intersect(english));
            Assert.Equal("fr", phone.Run(() => App.UserManager.GetCurrentUser().Language));
        }
        finally
        {
            // Runs even when an assertion fails, because LocalizationResourceManager.Instance is
            // static and later tests read labels through it.
            Phone.Answers.Enqueue("English");
            phone.Run(() => Vm(phone).ChangeLanguageCommand.ExecuteAsync(null));
        }
        Assert.True(phone.WaitUntil(() => Labels().SequenceEqual(english)));
    }

    [Fact]
    public void OptOutAndResetTrainingDataReachTheNlpServerOnlineOnly()
    {
        var phone = SignedIn("omar", Servers.Temp("device"));
        var vm = Vm(phone);
        // The NLP server's record for omar, created if absent; one queued correction makes a reset
        // visible as an empty queue.
        var user = servers.NlpState.Users.GetOrAdd("omar", _ => new());
        user.Corrections.Enqueue(default);

        // Offline, the reset must be refused with a toast and must leave the correction in place.
        phone.SetOnline(false);
        var offline = Printed(() => phone.Run(() => vm.ResetTrainingDataCommand.ExecuteAsync(null)), t => t.Contains(R("OnlyAvailableOnline")));
        Assert.Contains("[toast] " + R("OnlyAvailableOnline"), offline);
        Assert.NotEmpty(user.Corrections);
        phone.SetOnline(true);

        var printed = Printed(() => phone.Run(() => vm.ResetTrainingDataCommand.ExecuteAsync(null)), t => t.Contains(R("ResetTrainingDataSuccess")));
        Assert.Contains("[toast] " + R("ResetTrainingDataSuccess"), printed);
        Assert.Empty(user.Corrections);

        // Marks the user as accepted on the NLP side before the opt-out tick.
        user.Accepted = true;
        printed = Printed(() => Tick(phone, R("OptOutFFA")), t => t.Contains(R("OptOutFFASuccess")));
        Assert.Contains("[toast] " + R("OptOutFFASuccess"), printed);
        Assert.True(user.OptedOut);
        // The opt-out must show up in three places: the App flag, the view model and the stored
        // preference.
        Assert.True(phone.WaitUntil(() => App.IsFFADisabled && vm.IsFFADisabled && Preferences.Default.Get("OptOutFFA", false)));
        // Unticking the box turns the assistant back on.
        Tick(phone, R("OptOutFFA"));
        Assert.False(phone.Run(() => App.IsFFADisabled));
    }

    [Fact]
    public void SupportLinksFeedbackEmailHelpAndLicences()
    {
        var phone = SignedIn("nina", Servers.Temp("device"));
        var vm = Vm(phone);
        var shell = ShellVm(phone);
        phone.Run(() => vm.OpenRoadmapCommand.ExecuteAsync(null));
        Assert.Equal(App.Brand.RoadmapURL, Phone.LastBrowser?.OriginalString);
        phone.Run(() => vm.OpenFacebookCommand.ExecuteAsync(null));
        Assert.Equal("https://www.facebook.com/" + App.Brand.FacebookID, Phone.LastBrowser?.OriginalString);
        phone.Run(() => shell.HelpCommand.ExecuteAsync(null));
        Assert.Equal(App.Brand.HelpURL, Phone.LastBrowser?.OriginalString);
        // Cleared so that the next assertion can't pass on the URL left by the shell's help
        // command.
        Phone.LastBrowser = null;
        phone.Run(() => vm.OpenHelpPageCommand.ExecuteAsync(null));
        Assert.Equal(App.Brand.HelpURL, Phone.LastBrowser?.OriginalString);
        phone.Run(() => vm.DialPhoneNumberCommand.Execute(null));
        Assert.Equal(App.Brand.SupportPhoneNumber, Phone.LastDial);

        phone.Run(() => vm.EmailBody = "The sync button is hard to find.");
        phone.Run(() => vm.SendEmailCommand.ExecuteAsync(null));
        Assert.Equal("The sync button is hard to find.", Phone.LastEmail.Body);
        Assert.Equal(new[] { App.Brand.SupportEmail }, Phone.LastEmail.To);
        // StartsWith, since the subject may carry more after the brand's subject line.
        Assert.StartsWith(App.Brand.SupportSubjectLine, Phone.LastEmail.Subject);
        phone.Run(() => vm.ClearEmailBodyCommand.Execute(null));
        Assert.Empty(vm.EmailBody);

        phone.Run(() => shell.OpenLicensesPageCommand.ExecuteAsync(null));
        // The licences page must list the same package ids as the shipped packages.json, in the
        // same order.
        var shipped = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AppPackage", "packages.json")))
            .Select(p => (string)p["PackageId"]).ToArray();
        Assert.True(phone.WaitUntil(() => phone.Page is LicensesPage && ((ContentPage)phone.Page).Content is ListView { ItemsSource: var items } && items is System.Collections.IEnumerable l
            && l.Cast<Model.SQL.Package>().Select(p => p.PackageId).SequenceEqual(shipped)));
    }

    [Fact]
    public void MenuOpensTheAssistantAgreementAndEndsItsSpinner()
    {
        var phone = SignedIn("ivan", Servers.Temp("device"));
        var shell = ShellVm(phone);
        phone.Run(() => shell.OpenFFAAgreementPageCommand.ExecuteAsync(null));
        // The command's busy flag must be back to false once the agreement page is shown.
        Assert.True(phone.WaitUntil(() => phone.Page is WebViewPage && !shell.IsBusy));
    }

    [Fact]
    public void ResetAppLeavesNoUserNoPreferencesAndTheLoginPage()
    {
        var phone = SignedIn("rita", Servers.Temp("device"));
        Tick(phone, R("HideOptionalFields"));
        // Confirms the reset prompt.
        Phone.Answers.Enqueue(R("Yes"));
        phone.Run(() => Vm(phone).ResetAppCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage));
        Assert.Null(phone.Run(() => App.UserManager.GetCurrentUser()));
        Assert.Empty(phone.Run(() => App.UserManager.GetAllUsers()));
        // Both the setting that was ticked and the server address must be removed from
        // preferences.
        Assert.False(phone.Run(() => Preferences.Default.ContainsKey("HideOptionalFields") || Preferences.Default.ContainsKey("SERVERURL")));
        Assert.False(phone.Run(() => App.HideOptionalFields));
    }

    [Fact]
    public void LogOutFromTheMenuRemovesTheAccount()
    {
        var phone = SignedIn("karl", Servers.Temp("device"));
        // Two answers in order: the menu choice Logout, then DeleteData for what to do with the
        // local data.
        Phone.Answers.Enqueue(R("Logout"));
        Phone.Answers.Enqueue(R("DeleteData"));
        phone.Run(() => ShellVm(phone).LogoutCommand.ExecuteAsync(null));
        Assert.True(phone.WaitUntil(() => phone.Page is LoginPage, 20));
        Assert.Null(phone.Run(() => App.UserManager.FindUser("karl")));
    }
}
