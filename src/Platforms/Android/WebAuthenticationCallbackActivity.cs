/*
 * Receives the browser redirect whose scheme is App.CallbackUri and hands it to MAUI's
 * WebAuthenticator through the base class. NoHistory keeps it off the back stack.
 */
using Android.App;
using Android.Content.PM;

namespace Selvaro;

[Activity(NoHistory = true, LaunchMode = LaunchMode.SingleTop, Exported = true)]
[IntentFilter(new[] { Android.Content.Intent.ActionView },
    DataScheme = App.CallbackUri,
    Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
public class WebAuthenticationCallbackActivity : Microsoft.Maui.Authentication.WebAuthenticatorCallbackActivity
{
}
