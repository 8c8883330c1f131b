// Stands in for the phone's UI: one UI thread with its message loop, and handlers whose platform view is a plain object.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Selvaro.Device;

// The UI thread: every post, dispatch, timer tick and await continuation runs here, one at a time, in order.
public sealed class Loop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    internal Action AfterEach;

    public Loop()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable()) { Run(work); Run(AfterEach); }
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    static void Run(Action a)
    {
        try { a?.Invoke(); }
        catch (Exception e) { Console.Error.WriteLine($"[crash] {e}"); }
    }

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    // Runs f on the UI thread and waits for it (inline when already there).
    public T Invoke<T>(Func<T> f)
    {
        if (!IsDispatchRequired) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }
    public void Invoke(Action a) => Invoke(() => { a(); return 0; });

    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    public bool Dispatch(Action action) { queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(Loop loop) : IDispatcherTimer
    {
        System.Threading.Timer t;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            IsRunning = true;
            t = new System.Threading.Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { IsRunning = false; t?.Dispose(); }
    }
}

// The services the handlers see: the app's own, plus what the phone's platform brings (its handlers and its alert dialogs).
sealed class PlatformServices(IServiceProvider app) : IServiceProvider, IKeyedServiceProvider
{
    readonly HandlersFactory handlers = new();

    public object GetService(Type t) => t == typeof(IMauiHandlersFactory) ? handlers : app.GetService(t);
    public object GetKeyedService(Type t, object key) => key switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => Dialogs.Alert,
        "Microsoft.Maui.Controls.DisplayActionSheet" => Dialogs.ActionSheet,
        "Microsoft.Maui.Controls.DisplayPrompt" => Dialogs.Prompt,
        _ => ((IKeyedServiceProvider)app).GetKeyedService(t, key),
    };
    public object GetRequiredKeyedService(Type t, object key) =>
        GetKeyedService(t, key) ?? throw new InvalidOperationException($"No service {t} keyed {key}");
}

// Alerts, action sheets and prompts are printed and answered from Phone.Answers, taken in order: for an alert, the answer
// is the button pressed (accept or cancel text); for an action sheet, the button chosen; for a prompt, the text typed
// (null = cancel). With no answer queued: an alert is accepted, an action sheet gets its first button (cancel if none),
// a prompt is cancelled.
static class Dialogs
{
    static string Next() => Phone.Answers.TryDequeue(out var a) ? a : null;

    public static readonly Func<Page, AlertArguments, Task<bool>> Alert = (page, a) =>
    {
        var answer = Next() ?? a.Accept ?? a.Cancel;
        Console.WriteLine($"[alert] {a.Title} | {a.Message} | {a.Accept}/{a.Cancel} -> {answer}");
        return Task.FromResult(a.Accept != null && answer == a.Accept);
    };
    public static readonly Func<Page, ActionSheetArguments, Task<string>> ActionSheet = (page, a) =>
    {
        var answer = Next() ?? a.Buttons?.FirstOrDefault() ?? a.Cancel;
        Console.WriteLine($"[sheet] {a.Title} | {string.Join("/", a.Buttons ?? [])} | {a.Destruction}/{a.Cancel} -> {answer}");
        return Task.FromResult(answer);
    };
    public static readonly Func<Page, PromptArguments, Task<string>> Prompt = (page, a) =>
    {
        var answer = Next();
        Console.WriteLine($"[prompt] {a.Title} | {a.Message} | {a.Accept}/{a.Cancel} -> {answer ?? "(cancel)"}");
        return Task.FromResult(answer);
    };
}

// Controls' own handlers throw on net10.0: every element gets a headless one instead.
sealed class HandlersFactory : IMauiHandlersFactory
{
    public Type GetHandlerType(Type t) =>
        typeof(IApplication).IsAssignableFrom(t) ? typeof(AppHandler) :
        typeof(IWindow).IsAssignableFrom(t) ? typeof(WindowHandler) : typeof(ViewHandler);
    public IElementHandler GetHandler(Type t) => (IElementHandler)Activator.CreateInstance(GetHandlerType(t));
    public IElementHandler GetHandler<T>() where T : IElement => GetHandler(typeof(T));
    public object GetService(Type t) => GetHandler(t);
    public IMauiHandlersCollection GetCollection() => throw new NotSupportedException();

    sealed class ViewHandler() : ViewHandler<IView, object>(ViewMapper)
    {
        protected override object CreatePlatformView() => new();
    }
    sealed class WindowHandler() : ElementHandler<IWindow, object>(ElementMapper), IWindowHandler
    {
        protected override object CreatePlatformElement() => new();
    }
    sealed class AppHandler() : ElementHandler<IApplication, object>(ElementMapper)
    {
        protected override object CreatePlatformElement() => new();
    }
}
