// Stand-in for Plugin.Firebase (push can't be reached here): only the members Selvaro calls.
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace Firebase
{
    public static class FirebaseApp
    {
        internal static bool IsInitialized { get; set; }
        internal static void EnsureInitialized()
        {
            if (!IsInitialized) throw new InvalidOperationException("Default FirebaseApp is not initialized in this process.");
        }
    }
}

namespace Plugin.Firebase.Core.Platforms.Android
{
    public static class CrossFirebase
    {
        // Each app start on the device stand-in is a new process: messaging starts with no handlers of an earlier start.
        public static void Initialize(Activity activity)
        {
            global::Firebase.FirebaseApp.IsInitialized = true;
            global::Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current = new();
        }
    }
}

namespace Plugin.Firebase.Analytics
{
    public static class FirebaseAnalyticsImplementation
    {
        /// <summary>
        /// An empty body, so nothing is set up here, whereas Plugin.Firebase's Initialize gets the
        /// Firebase Analytics instance for the activity.
        /// </summary>
        public static void Initialize(Activity activity) { }
    }

    /// <summary>Analytics events are printed.</summary>
    public class CrossFirebaseAnalytics
    {
        public static CrossFirebaseAnalytics Current { get; } = new();

        public void LogEvent(string eventName, IDictionary<string, object> parameters) =>
            Console.WriteLine($"[analytics] {eventName} {{{string.Join(", ", (parameters ?? new Dictionary<string, object>()).Select(p => $"{p.Key}={p.Value}"))}}}");
    }
}

namespace Plugin.Firebase.Crashlytics
{
    /// <summary>Crash logs are printed while collection is enabled.</summary>
    public class CrossFirebaseCrashlytics
    {
        public static CrossFirebaseCrashlytics Current { get; } = new();
        bool enabled = true;

        public void SetCrashlyticsCollectionEnabled(bool enabled) => this.enabled = enabled;
        public void Log(string message) => Keep("log " + message);
        public void RecordException(Exception exception) => Keep($"exception {exception.GetType().Name}: {exception.Message}");
        public void SetCustomKeys(IDictionary<string, object> keys) => Keep("keys " + string.Join(", ", keys.Select(k => $"{k.Key}={k.Value}")));

        void Keep(string entry)
        {
            if (!enabled) return;
            Console.WriteLine("[crashlytics] " + entry);
        }
    }
}

namespace Plugin.Firebase.CloudMessaging
{
    public class FCMNotification(IDictionary<string, string> data, string title, string body)
    {
        public IDictionary<string, string> Data { get; } = data;
        public string Title { get; } = title;
        public string Body { get; } = body;
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static FirebaseCloudMessagingImplementation Current { get; internal set; } = new();
    }

    public class FirebaseCloudMessagingImplementation
    {
        public static string ChannelId { get; set; }
        public static Func<FCMNotification, NotificationCompat.Builder> NotificationBuilderProvider { get; set; }
        /// <summary>The builder of the last notification shown.</summary>
        public static NotificationCompat.Builder LastNotification { get; private set; }

        /// <summary>An intent with extras is a tap on a notification whose data are those extras:
        /// the notification is built as it was shown, then NotificationTapped is raised (held until
        /// someone subscribes, as a tap that cold-starts the app comes before the app listens).</summary>
        public static void OnNewIntent(Intent intent)
        {
            var extras = intent?.Extras;
            if (extras == null) return;
            var data = extras.KeySet().ToDictionary(k => k, extras.GetString);
            var notification = new FCMNotification(data, data.GetValueOrDefault("title"), data.GetValueOrDefault("body"));
            Current.NotificationReceived?.Invoke(Current, new FCMNotificationReceivedEventArgs(notification));
            LastNotification = NotificationBuilderProvider?.Invoke(notification);
            Current.Tap(new FCMNotificationTappedEventArgs(notification));
        }

        static FirebaseCloudMessagingImplementation Current => CrossFirebaseCloudMessaging.Current;

        EventHandler<FCMNotificationTappedEventArgs> tapped;
        FCMNotificationTappedEventArgs pendingTap;

        public event EventHandler<FCMErrorEventArgs> Error;
        /// <summary>
        /// Never raised in this stub, because the token from GetTokenAsync never changes, whereas
        /// Plugin.Firebase raises TokenChanged when Firebase Cloud Messaging issues a new token.
        /// </summary>
        public event EventHandler<FCMTokenChangedEventArgs> TokenChanged;
        public event EventHandler<FCMNotificationReceivedEventArgs> NotificationReceived;
        public event EventHandler<FCMNotificationTappedEventArgs> NotificationTapped
        {
            add
            {
                tapped += value;
                if (Interlocked.Exchange(ref pendingTap, null) is { } tap) Tap(tap);
            }
            remove => tapped -= value;
        }

        void Tap(FCMNotificationTappedEventArgs tap)
        {
            if (tapped == null) pendingTap = tap;
            else tapped(this, tap);
        }

        public Task CheckIfValidAsync()
        {
            global::Firebase.FirebaseApp.EnsureInitialized();
            return Task.CompletedTask;
        }

        /// <summary>The device token: made once per install and kept in the app's data folder.</summary>
        public async Task<string> GetTokenAsync()
        {
            global::Firebase.FirebaseApp.EnsureInitialized();
            var path = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "fcm-token");
            // The token is a random string made on the device and never registered with Firebase
            // Cloud Messaging, unlike the plugin's, which Firebase issues. Deleting the file gives
            // a new token on the next call.
            if (!File.Exists(path)) await File.WriteAllTextAsync(path, "fcm-" + Guid.NewGuid().ToString("N"));
            return await File.ReadAllTextAsync(path);
        }
    }
}

namespace Plugin.Firebase.CloudMessaging.EventArgs
{
    public class FCMNotificationTappedEventArgs(FCMNotification notification) : System.EventArgs
    {
        public FCMNotification Notification { get; } = notification;
    }

    public class FCMNotificationReceivedEventArgs(FCMNotification notification) : System.EventArgs
    {
        public FCMNotification Notification { get; } = notification;
    }

    public class FCMTokenChangedEventArgs(string token) : System.EventArgs
    {
        public string Token { get; } = token;
    }

    public class FCMErrorEventArgs(string message) : System.EventArgs
    {
        public string Message { get; } = message;
    }
}
