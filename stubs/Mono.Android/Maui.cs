// Stand-in for MAUI's Android-only start classes (Microsoft.Maui on net10.0-android): only what Selvaro calls.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui
{
    /// <summary>The activity: the host sets Intent, then calls PerformCreate / PerformNewIntent.</summary>
    public class MauiAppCompatActivity : Android.App.Activity
    {
        public AndroidX.AppCompat.App.ActionBar SupportActionBar { get; } = new();
    }

    /// <summary>The application: the host constructs it and calls OnCreate, which builds the MauiApp.</summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract Hosting.MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }
}

namespace Microsoft.Maui.Authentication
{
    public class WebAuthenticatorCallbackActivity : Android.App.Activity { }
}

namespace Microsoft.Maui.ApplicationModel
{
    // Essentials' own Platform class has no AppContext on net10.0: this extension adds Android's.
    public static class PlatformAndroidExtensions
    {
        extension(Platform)
        {
            public static Android.Content.Context AppContext => Android.App.Application.Context;
        }
    }
}
