/*
 * Logs managed heap and process working-set sizes in whole megabytes, rounded down.
 */
namespace Selvaro.Utilities;

public static class SystemHelper
{
    public static void PrintTotalMemoryUsage()
    {
        App.Log($" -> MEMORY: managed heap {GC.GetTotalMemory(false) / 1024 / 1024} MB, process {Environment.WorkingSet / 1024 / 1024} MB");
    }
}
