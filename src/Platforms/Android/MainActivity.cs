/*
 * Android launcher activity that sets up Firebase and push notifications when it is created.
 * OnCreate initializes Firebase, Analytics and Crashlytics and asks for the notification
 * permission where Android requires it. It then passes the launch intent to Firebase messaging,
 * creates the "general" notification channel and installs the builder used for incoming messages.
 * Because the activity is SingleTop, later intents arrive through OnNewIntent, which forwards them
 * to Firebase messaging as well.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Firebase;
using Plugin.Firebase.Analytics;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.Core.Platforms.Android;
using Plugin.Firebase.Crashlytics;

namespace Selvaro;

/// <summary>
/// With SingleTop, relaunching an activity that is already on top reuses it and delivers the intent
/// to OnNewIntent. The listed configuration changes are handled without recreating the activity.
/// </summary>
[Activity(
    Theme = "@style/MainTheme",
    Icon = "@mipmap/appicon",
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize,
    MainLauncher = true,
    Exported = true)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Firebase core must be initialized before the Analytics and Crashlytics calls that
        // follow.
        CrossFirebase.Initialize(this);
        FirebaseAnalyticsImplementation.Initialize(this);
        CrossFirebaseCrashlytics.Current.SetCrashlyticsCollectionEnabled(true);

        // POST_NOTIFICATIONS is a runtime permission only from API 33 (Tiramisu). The result of
        // request code 0 is not handled in this class.
        if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Permission.Granted)
        {
            RequestPermissions(new[] { Android.Manifest.Permission.PostNotifications }, 0);
        }

        // Passes the launch intent to Firebase messaging, so a notification tap that started the
        // app is handled too.
        FirebaseCloudMessagingImplementation.OnNewIntent(this.Intent);

        // The channel id is the package name followed by ".general". The same id is assigned to
        // Firebase messaging below, so pushes are posted on this channel.
        var channelId = Android.App.Application.Context.PackageName + ".general";
        if (GetSystemService(NotificationService) is NotificationManager notificationManager)
        {
            var channel = new NotificationChannel(channelId, "General", NotificationImportance.Default)
            {
                Description = "General notifications"
            };
            notificationManager.CreateNotificationChannel(channel);
        }
        FirebaseCloudMessagingImplementation.ChannelId = channelId;
        // A message whose data lacks a "message" key becomes a silent notification with only the
        // icon. Otherwise an empty title falls back to the brand name, and an empty body falls
        // back to the "message" value.
        FirebaseCloudMessagingImplementation.NotificationBuilderProvider = notification =>
        {
            if (!notification.Data.TryGetValue("message", out var message))
            {
                return new AndroidX.Core.App.NotificationCompat.Builder(ApplicationContext, channelId)?.SetSmallIcon(Resource.Mipmap.appicon)?.SetSilent(true);
            }

            return new AndroidX.Core.App.NotificationCompat.Builder(ApplicationContext, channelId)
                ?.SetSmallIcon(Resource.Mipmap.appicon)
                ?.SetContentTitle(string.IsNullOrEmpty(notification.Title) ? App.Brand?.BrandName : notification.Title)
                ?.SetContentText(string.IsNullOrEmpty(notification.Body) ? message : notification.Body)
                ?.SetPriority((int)NotificationPriority.Default)
                ?.SetAutoCancel(true);
        };
        SupportActionBar?.Hide();
        // AdjustResize makes the window shrink when the soft keyboard opens, so focused inputs
        // stay visible.
        Window?.SetSoftInputMode(Android.Views.SoftInput.AdjustResize);
    }

    protected override void OnNewIntent(Intent intent)
    {
        base.OnNewIntent(intent);
        FirebaseCloudMessagingImplementation.OnNewIntent(intent);
    }
}
