// Stand-in for CommunityToolkit.Maui (not served by NuGet here): only the members Selvaro calls.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui.Views
{
    // The popup API before v12. Shown as a logical child of the page on top, so its XAML bindings,
    // resources and code-behind work; the Task of ShowPopupAsync ends with the result given to Close.
    public class Popup : ContentView
    {
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), default(Size));
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.White);
        static readonly List<Popup> open = new();
        TaskCompletionSource<object> result;

        public Size Size { get => (Size)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public View Anchor { get; set; }

        // Host hook: the popup on top (null if none).
        public static Popup Current { get { lock (open) return open.LastOrDefault(); } }

        internal Task<object> Show(Page page)
        {
            var host = page.Navigation.ModalStack.LastOrDefault() ?? (page as Shell)?.CurrentPage ?? page;
            result = new TaskCompletionSource<object>();
            host.AddLogicalChild(this);
            lock (open) open.Add(this);
            Console.WriteLine($"[popup] {GetType().Name}");
            return result.Task;
        }

        public void Close(object result = null)
        {
            lock (open) open.Remove(this);
            (Parent as Element)?.RemoveLogicalChild(this);
            this.result?.TrySetResult(result);
        }

        public Task CloseAsync(object result = null, CancellationToken token = default)
        {
            Close(result);
            return Task.CompletedTask;
        }
    }

    public static class PopupExtensions
    {
        public static Task<object> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default) => popup.Show(page);
    }
}

namespace CommunityToolkit.Maui.Core
{
    public interface IPopupService
    {
        void ShowPopup<TViewModel>();
    }
}

namespace CommunityToolkit.Maui
{
    // Shows the popup registered for a view model by AddTransientPopup, resolved from the app's services.
    public class PopupService(IServiceProvider services) : IPopupService
    {
        internal static readonly Dictionary<Type, Type> Popups = new();

        public void ShowPopup<TViewModel>()
        {
            var popup = (Popup)services.GetRequiredService(Popups[typeof(TViewModel)]);
            if (popup.BindingContext is not TViewModel)
                popup.BindingContext = services.GetRequiredService(typeof(TViewModel));
            _ = popup.Show(Application.Current.Windows[0].Page);
        }
    }

    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            builder.Services.AddSingleton<IPopupService, PopupService>();
            return builder;
        }

        public static IServiceCollection AddTransientPopup<TPopup, TViewModel>(this IServiceCollection services)
            where TPopup : Popup where TViewModel : class
        {
            PopupService.Popups[typeof(TViewModel)] = typeof(TPopup);
            return services.AddTransient<TPopup>().AddTransient<TViewModel>();
        }
    }
}
