// Stands in for the phone: the Essentials services (storage, network, app and device facts, browser, camera...) a real Android device gives.
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Selvaro.Device;

static class Essentials
{
    public static DeviceConnectivity Connectivity;

    // Every SetDefault/SetCurrent of Microsoft.Maui.Essentials 10.0.100 is internal: reach them by reflection.
    static void Set(Type api, object impl) => api.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
        .Single(m => m.Name is "SetDefault" or "SetCurrent" && m.GetParameters().Length == 1).Invoke(null, [impl]);

    public static void Install(string dir, Loop loop)
    {
        var prefs = new FilePreferences(Path.Combine(dir, "preferences.json"));
        var appInfo = new DeviceAppInfo();
        Set(typeof(Preferences), prefs);
        Set(typeof(SecureStorage), new FileSecureStorage(Path.Combine(dir, "securestorage.json")));
        Set(typeof(Microsoft.Maui.Networking.Connectivity), Connectivity = new());
        Set(typeof(AppInfo), appInfo);
        Set(typeof(DeviceInfo), new DeviceFacts());
        Set(typeof(DeviceDisplay), new Display());
        Set(typeof(FileSystem), new DeviceFileSystem(dir));
        Set(typeof(WebAuthenticator), new BrowserAuthenticator());
        foreach (var api in new[] { typeof(Browser), typeof(Launcher), typeof(Email), typeof(PhoneDialer) }) Set(api, new Opener());
        Set(typeof(MediaPicker), new Camera());
        // VersionTracking's own internal implementation works once Preferences and AppInfo are set.
        var vt = typeof(VersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation");
        Set(typeof(VersionTracking), Activator.CreateInstance(vt, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [prefs, appInfo], null));
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, [(Func<bool>)(() => !loop.IsDispatchRequired), (Action<Action>)(a => loop.Dispatch(a))]);
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(loop);
        PatchPlatform();
    }

    // Two platform bodies that only throw on net10.0 are replaced with Harmony (Lib.Harmony), once per process:
    // - Permissions has no hook: Permissions.CheckStatusAsync<T>()/RequestAsync<T>() do `new T()` and call
    //   BasePlatformPermission.CheckStatusAsync()/RequestAsync(); here they answer as a phone whose user granted the
    //   microphone and the camera (any other permission: Denied).
    // - FileBase.PlatformOpenReadAsync: FileResult.OpenReadAsync() (the camera's photo) opens the file.
    static bool patched;
    static void PatchPlatform()
    {
        if (patched) return;
        patched = true;
        var h = new Harmony("selvaro.device");
        foreach (var name in new[] { "CheckStatusAsync", "RequestAsync" })
            h.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), name), new HarmonyMethod(typeof(Essentials), nameof(Permission)));
        h.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), new HarmonyMethod(typeof(Essentials), nameof(OpenRead)));
    }
    static bool Permission(Permissions.BasePermission __instance, ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(__instance is Permissions.Microphone or Permissions.Camera ? PermissionStatus.Granted : PermissionStatus.Denied);
        return false;
    }
    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}

// Kept as JSON in the data folder, so settings survive a restart.
class FilePreferences(string file) : IPreferences
{
    readonly Dictionary<string, Dictionary<string, JsonElement>> all =
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(file)) : new();

    Dictionary<string, JsonElement> Of(string shared) => all.TryGetValue(shared ?? "", out var d) ? d : all[shared ?? ""] = new();
    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(all));

    public bool ContainsKey(string key, string sharedName = null) { lock (all) return Of(sharedName).ContainsKey(key); }
    public void Remove(string key, string sharedName = null) { lock (all) { Of(sharedName).Remove(key); Save(); } }
    public void Clear(string sharedName = null) { lock (all) { Of(sharedName).Clear(); Save(); } }
    public void Set<T>(string key, T value, string sharedName = null)
    {
        if (value is null) { Remove(key, sharedName); return; }
        lock (all) { Of(sharedName)[key] = JsonSerializer.SerializeToElement(value); Save(); }
    }
    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        lock (all) return Of(sharedName).TryGetValue(key, out var v) ? v.Deserialize<T>() : defaultValue;
    }
}

// As on Android (where the key store takes its time), a caller awaiting GetAsync/SetAsync resumes in a later turn of the loop.
class FileSecureStorage(string file) : ISecureStorage
{
    readonly Dictionary<string, string> d = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();
    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(d));
    public async Task<string> GetAsync(string key) { await Task.Yield(); lock (d) return d.GetValueOrDefault(key); }
    public async Task SetAsync(string key, string value) { await Task.Yield(); lock (d) { d[key] = value; Save(); } }
    public bool Remove(string key) { lock (d) { var r = d.Remove(key); Save(); return r; } }
    public void RemoveAll() { lock (d) { d.Clear(); Save(); } }
}

class DeviceConnectivity : IConnectivity
{
    public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    public void Set(bool online)
    {
        NetworkAccess = online ? NetworkAccess.Internet : NetworkAccess.None;
        Console.WriteLine($"[network] {NetworkAccess}");
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

class DeviceAppInfo : IAppInfo
{
    static readonly Version v = typeof(MainApplication).Assembly.GetName().Version;
    public string PackageName => "com.example.selvaro2";
    public string Name => "Selvaro";
    public string VersionString => v.ToString(3);
    public Version Version => v;
    public string BuildString => v.Revision.ToString();
    public void ShowSettingsUI() => Console.WriteLine("[settings] app settings");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

// A physical, non-rooted Android 14 phone.
class DeviceFacts : IDeviceInfo
{
    public string Model => "Phone";
    public string Manufacturer => "Stand-in";
    public string Name => "Phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

class Display : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
}

// The app package's files are the app's Resources/Raw, copied beside this assembly into AppPackage/ (see the .csproj).
class DeviceFileSystem(string dir) : IFileSystem
{
    static readonly string package = Path.Combine(Path.GetDirectoryName(typeof(DeviceFileSystem).Assembly.Location), "AppPackage");
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dir, "files")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(package, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(package, filename)));
}

// The system browser at sign-in: follows the authorize address's redirects until one goes to the app's callback.
// On a sign-in form the person types the next answer queued for the phone (Phone.Answers) into its field and submits it.
// Any other page that doesn't redirect (an error), or a form with no answer queued, is a user who closes the browser:
// cancelled, as on the phone.
class BrowserAuthenticator : IWebAuthenticator
{
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o) => AuthenticateAsync(o, default);
    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o, CancellationToken ct)
    {
        Console.WriteLine($"[browser] {o.Url}");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var url = o.Url;
        HttpContent form = null;
        while (true)
        {
            using var r = form == null ? await http.GetAsync(url, ct) : await http.PostAsync(url, form, ct);
            if (r.Headers.Location is not { } next)
            {
                var page = Regex.Match(await r.Content.ReadAsStringAsync(ct), "<form[^>]*action=\"([^\"]*)\".*?<input[^>]*name=\"([^\"]*)\"", RegexOptions.Singleline);
                if (!page.Success || !Phone.Answers.TryDequeue(out var typed) || typed == null)
                    throw new TaskCanceledException($"[browser] {url} answered {(int)r.StatusCode}, no redirect");
                Console.WriteLine($"[browser] {page.Groups[2].Value}: {typed}");
                url = new Uri(url, WebUtility.HtmlDecode(page.Groups[1].Value));
                form = new FormUrlEncodedContent([new(page.Groups[2].Value, typed)]);
                continue;
            }
            form = null;
            url = new Uri(url, next);
            if (url.AbsoluteUri.StartsWith(o.CallbackUrl.AbsoluteUri.TrimEnd('/'))) return new WebAuthenticatorResult(url);
        }
    }
}

// Browser, Launcher, Email and the phone dialer: each prints what it was asked to open; the browser, email and dialer keep it in Phone.Last*.
class Opener : IBrowser, ILauncher, IEmail, IPhoneDialer
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { Console.WriteLine($"[browser] {uri}"); Phone.LastBrowser = uri; return Task.FromResult(true); }
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Console.WriteLine($"[launcher] {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public bool IsComposeSupported => true;
    public Task ComposeAsync(EmailMessage m)
    {
        Console.WriteLine($"[email] {string.Join(",", m?.To ?? [])} | {m?.Subject} | {m?.Body}");
        Phone.LastEmail = m;
        return Task.CompletedTask;
    }
    public bool IsSupported => true;
    public void Open(string number) { Console.WriteLine($"[dial] {number}"); Phone.LastDial = number; }
}

// The camera takes the picture named by SELVARO_CAMERA_FILE (unset: the user backs out, null), saved into the cache as a photo is.
class Camera : IMediaPicker
{
    public bool IsCaptureSupported => true;
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
    {
        var src = Environment.GetEnvironmentVariable("SELVARO_CAMERA_FILE");
        Console.WriteLine($"[camera] {src}");
        if (string.IsNullOrEmpty(src)) return Task.FromResult<FileResult>(null);
        var dst = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(src));
        File.Copy(src, dst, true);
        return Task.FromResult(new FileResult(dst, Path.GetExtension(dst).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg"));
    }
    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
}
