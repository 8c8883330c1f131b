// Stand-in for the Android API (Mono.Android, AndroidX, Javax): only the members Selvaro calls.
namespace Android
{
    public static class Manifest
    {
        public static class Permission { public const string PostNotifications = "android.permission.POST_NOTIFICATIONS"; }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace Android.Content
{
    public class Context
    {
        public const string NotificationService = "notification";
        static readonly Android.App.NotificationManager notificationManager = new();

        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.PackageName;
        public virtual Context ApplicationContext => Android.App.Application.Context;
        /// <summary>
        /// Only "notification" yields a service, always the same shared manager; any other name
        /// gives null in this stub, whereas Android returns the matching system service.
        /// </summary>
        public object GetSystemService(string name) => name == NotificationService ? notificationManager : null;
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Android.OS.Bundle Extras { get; private set; }
        public Intent PutExtra(string name, string value) { (Extras ??= new()).PutString(name, value); return this; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTop = 1 }
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800 }
    public enum Permission { Granted = 0 }
}

namespace Android.OS
{
    public enum BuildVersionCodes { R = 30, S = 31, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        /// <summary>
        /// Read-only on a device, where it reports the device's API level; in this stub a test may
        /// set it, and it starts at 34 (UpsideDownCake).
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake; }
    }

    public class Bundle
    {
        readonly Dictionary<string, string> values = new();
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.GetValueOrDefault(key);
        public ICollection<string> KeySet() => values.Keys;
    }
}

namespace Android.Views
{
    [Flags] public enum SoftInput { AdjustResize = 0x10 }

    public class Window
    {
        /// <summary>
        /// Does nothing in this stub; on Android it sets how the window adjusts when the soft
        /// keyboard shows.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode) { }
    }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public string Icon { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute(string[] actions) : Attribute
    {
        public string[] Actions { get; } = actions;
        public string DataScheme { get; set; }
        public string[] Categories { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; private set; }
        protected Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) => Context = this;
        public virtual void OnCreate() { }
    }

    /// <summary>Lifecycle calls come from the host through Perform*, as Android's ActivityThread does.</summary>
    public class Activity : Context
    {
        public Intent Intent { get; set; } = new();
        public Android.Views.Window Window { get; } = new();

        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnNewIntent(Intent intent) { }

        // The device stand-in grants every runtime permission, so no request is ever pending.
        public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;
        public void RequestPermissions(string[] permissions, int requestCode) { }
    }

    public enum NotificationImportance { Default = 3 }
    public enum NotificationPriority { Default = 0 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
        public string Description { get; set; }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Registers nothing: channels are not kept in this stub, unlike Android, which creates the
        /// channel that later notifications are posted to.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }
}

namespace Android.Media
{
    public enum AudioSource { Mic = 1 }
    public enum OutputFormat { ThreeGpp = 1, OggAudio = 11 }
    public enum AudioEncoder { AmrNb = 1, OpusInOgg = 7 }

    /// <summary>The microphone: on Stop the output file becomes a copy of the file named by
    /// the environment variable SELVARO_MIC_FILE (an empty recording when it is unset).</summary>
    public class MediaRecorder
    {
        string outputFile;
        bool started;

        public MediaRecorder() { }
        public MediaRecorder(Android.Content.Context context) { }

        public void Reset() { outputFile = null; started = false; }
        /// <summary>
        /// The source, format, encoder, bit rate and sampling rate setters ignore their arguments,
        /// so the recording is only what Stop writes or copies.
        /// </summary>
        public void SetAudioSource(AudioSource source) { }
        public void SetOutputFormat(OutputFormat format) { }
        public void SetAudioEncoder(AudioEncoder encoder) { }
        public void SetAudioEncodingBitRate(int bitRate) { }
        public void SetAudioSamplingRate(int samplingRate) { }
        public void SetOutputFile(string path) => outputFile = path;
        public void Prepare() { if (outputFile == null) throw new InvalidOperationException("No output file set"); }
        // The microphone is taken by another app while SELVARO_MIC_FILE names a file that isn't there.
        public void Start()
        {
            var source = Environment.GetEnvironmentVariable("SELVARO_MIC_FILE");
            if (!string.IsNullOrEmpty(source) && !File.Exists(source)) throw new InvalidOperationException("start failed: the microphone is in use");
            started = true;
        }
        public void Resume() { }
        public void Release() => Reset();

        public void Stop()
        {
            if (!started) throw new InvalidOperationException("stop called in an invalid state");
            started = false;
            var source = Environment.GetEnvironmentVariable("SELVARO_MIC_FILE");
            if (string.IsNullOrEmpty(source)) File.WriteAllBytes(outputFile, []);
            else File.Copy(source, outputFile, true);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class ActionBar
    {
        public void Hide() { }
    }

    /// <summary>The night mode the app's views follow.</summary>
    public static class AppCompatDelegate
    {
        public const int ModeNightFollowSystem = -1, ModeNightNo = 1, ModeNightYes = 2;
        public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        /// <summary>Records the title, text, icon and silence it was set to, so the notification it describes can be read.</summary>
        public class Builder
        {
            public Builder(Android.Content.Context context, string channelId) { }
            public string ContentTitle { get; private set; }
            public string ContentText { get; private set; }
            public bool Silent { get; private set; }
            /// <summary>0 until set: Android refuses to post a notification without a small icon.</summary>
            public int SmallIcon { get; private set; }

            public Builder SetContentTitle(string title) { ContentTitle = title; return this; }
            public Builder SetContentText(string text) { ContentText = text; return this; }
            public Builder SetSmallIcon(int icon) { SmallIcon = icon; return this; }
            public Builder SetSilent(bool silent) { Silent = silent; return this; }
            /// <summary>
            /// Priority and auto-cancel are ignored by this stub and are not recorded on the
            /// builder.
            /// </summary>
            public Builder SetPriority(int priority) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
        }
    }
}

namespace Javax.Net.Ssl
{
    public class SSLPeerUnverifiedException(string message) : IOException(message) { }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Mipmap { public const int appicon = 0x7f0d0000; }
    }
}
