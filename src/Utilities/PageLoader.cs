/*
 * Runs an async or plain method while Shell.Current.IsBusy is set to true, after first waiting 300
 * ms, then clears the busy flag.
 */
namespace Selvaro.Utilities;

public static class PageLoader
{
    public static async Task LoadAsync(Func<Task> targetMethod)
    {
        await Task.Delay(300);
        Shell.Current.IsBusy = true;

        await targetMethod();

        Shell.Current.IsBusy = false;
    }

    public static async Task Load(Action targetMethod)
    {
        // Delay is a workaround for CS1998 warning
        await Task.Delay(300);
        Shell.Current.IsBusy = true;
        targetMethod();
        Shell.Current.IsBusy = false;
    }
}
