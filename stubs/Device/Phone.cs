// Stands in for the phone: Android's part of the start (application, activity, window, lifecycle, notification taps).
using System.Collections.Concurrent;
using System.Reflection;
using Android.Content;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Platform;

namespace Selvaro.Device;

public sealed class Phone
{
    /// <summary>Answers to the next alerts, action sheets and prompts, in order (see Dialogs in Headless.cs), and the user
    /// name typed on the identity stand-in's sign-in page (BrowserAuthenticator).</summary>
    public static readonly ConcurrentQueue<string> Answers = new();
    /// <summary>What the app last asked the phone to open.</summary>
    public static Uri LastBrowser;
    public static EmailMessage LastEmail;
    public static string LastDial;
    /// <summary>The UI thread, shared by every start in this process.</summary>
    public static readonly Loop Loop = new();

    public MainApplication Android { get; }
    public MainActivity Activity { get; }
    public Application App { get; }
    public Window Window { get; }
    /// <summary>The page on screen: the top modal page, else the shell's or navigation page's current page.</summary>
    public Page Page => Loop.Invoke(() => (Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page) switch
    {
        Shell s => s.CurrentPage,
        NavigationPage n => n.CurrentPage,
        var p => p,
    });

    readonly MauiContext context;

    /// <summary>Starts the app as Android does, in the data folder given, else $SELVARO_DEVICE_DIR, else one under the temp folder.</summary>
    public static Phone Start(string dataDir = null) => Loop.Invoke(() => new Phone(dataDir
        ?? Environment.GetEnvironmentVariable("SELVARO_DEVICE_DIR") ?? Path.Combine(Path.GetTempPath(), "selvaro-device")));

    Phone(string dir)
    {
        Essentials.Install(Directory.CreateDirectory(dir).FullName, Loop);
        Android = new MainApplication(IntPtr.Zero, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
        Android.OnCreate();
        context = new MauiContext(new PlatformServices(Android.Services));
        App = (Application)Android.Application;
        App.ToHandler(context);
        App.DescendantAdded += (_, e) => Attach(e.Element);
        App.PageAppearing += (_, p) => { if (p is not (Shell or NavigationPage)) Console.WriteLine($"[page] {p.GetType().Name}"); };
        Activity = new MainActivity();
        Activity.PerformCreate(null);
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(context));
        Window.ToHandler(context);
        // Controls subscribes the window's alert manager only from platform code: the phone's window does it here.
        var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
        alerts.GetType().GetMethod("Subscribe").Invoke(alerts, null);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Loop.AfterEach = Show;
    }

    void Attach(object e)
    {
        if (e is VisualElement { Handler: null } v) v.ToHandler(context);
    }

    // After each piece of UI work the shell makes the page of its current content, as the screen would.
    void Show()
    {
        if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController c }) c.GetOrCreateContent();
    }

    public void Sleep() => Loop.Invoke(() => { ((IWindow)Window).Deactivated(); ((IWindow)Window).Stopped(); });
    public void Resume() => Loop.Invoke(() => { ((IWindow)Window).Resumed(); ((IWindow)Window).Activated(); });
    public void SetOnline(bool online) => Loop.Invoke(() => Essentials.Connectivity.Set(online));

    /// <summary>A tap on a notification whose data is given: Android hands it to the activity as an intent with extras.</summary>
    public void Tap(Dictionary<string, string> data)
    {
        var intent = new Intent();
        foreach (var (k, v) in data) intent.PutExtra(k, v);
        Loop.Invoke(() => Activity.PerformNewIntent(intent));
    }

    /// <summary>Runs code on the UI thread and waits for it.</summary>
    public void Run(Action a) => Loop.Invoke(a);
    public T Run<T>(Func<T> f) => Loop.Invoke(f);
    public void Run(Func<Task> f) => Loop.Invoke(f).GetAwaiter().GetResult();

    /// <summary>Waits until the condition, checked on the UI thread, holds; false after the timeout.</summary>
    public bool WaitUntil(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
            if (Loop.Invoke(condition)) return true;
        return false;
    }

    /// <summary>Usage: Selvaro.Device [--notification FILE] [--run-seconds N]. FILE has key=value lines: the data of a
    /// notification tapped once the app has started. Runs N seconds if given, else until stdin closes; stdin lines are
    /// commands: sleep, resume, online, offline, tap FILE, answer TEXT.</summary>
    public static void Main(string[] args)
    {
        string Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 ? args[i + 1] : null;
        var phone = Start();
        if (Arg("--notification") is { } file) phone.Tap(ReadData(file));
        var commands = Task.Run(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                var (cmd, rest) = (line.Split(' ', 2)[0], line.Split(' ', 2).ElementAtOrDefault(1));
                switch (cmd)
                {
                    case "sleep": phone.Sleep(); break;
                    case "resume": phone.Resume(); break;
                    case "online": phone.SetOnline(true); break;
                    case "offline": phone.SetOnline(false); break;
                    case "tap": phone.Tap(ReadData(rest)); break;
                    case "answer": Answers.Enqueue(rest); break;
                }
            }
        });
        if (Arg("--run-seconds") is { } seconds) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(seconds)));
        else commands.Wait();
    }

    static Dictionary<string, string> ReadData(string file) => File.ReadAllLines(file).Where(l => l.Contains('='))
        .ToDictionary(l => l[..l.IndexOf('=')].Trim(), l => l[(l.IndexOf('=') + 1)..].Trim());
}
