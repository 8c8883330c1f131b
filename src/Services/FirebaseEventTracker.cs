/*
 * Sends analytics events to Firebase and reports exceptions to Crashlytics. SendEvent logs the
 * event first, then passes any attached exception to SendException. SendException drops three
 * expected exception types and records the rest with their name, message and stack trace set as
 * custom keys.
 */
using Plugin.Firebase.Analytics;
using Plugin.Firebase.Crashlytics;
using Selvaro.Constant;
using Selvaro.Interface;

namespace Selvaro.Services;

public class FirebaseEventTracker: IFirebaseEventTracker
{
    public void SendEvent(string eventId, IDictionary<string, object> parameters, Exception? exception = null)
    {
        CrossFirebaseAnalytics.Current.LogEvent(eventId, parameters);
        if (exception != null)
        {
            SendException(exception);
        }
    }

    public void SendException(Exception exception)
    {
        if (exception is ActivityNotFoundException 
            || exception is NoInternetConnectionException 
            || exception is CurrentUserNotSetException)
        {
            return;
        }

        if (exception is InternalServerErrorException serverErrorException)
        {
            exception = new InternalServerErrorException(serverErrorException.Result, true);
        }

        // A rebuilt InternalServerErrorException was never thrown, so its StackTrace is null and
        // the call-stack key falls back to an empty string.
        CrossFirebaseCrashlytics.Current.SetCustomKeys(new Dictionary<string, object>
        {
            { "ExceptionName", exception.GetType().Name },
            { "ExceptionReason", exception.Message },
            { "ExceptionCallStack", exception.StackTrace ?? string.Empty },
        });
        CrossFirebaseCrashlytics.Current.RecordException(exception);
    }
}
