using System.Runtime.Serialization;

namespace MigrationHelpers;

/// <summary>
/// The application properties that the app's earlier (Xamarin.Forms) version kept in
/// "PropertyStore.forms" in the app data folder. Empty where that file does not exist.
/// </summary>
public class LegacyApplication
{
    public static LegacyApplication Current { get; } = new();

    public IDictionary<string, object> Properties { get; } = Load();

    static Dictionary<string, object> Load()
    {
        string path = Path.Combine(FileSystem.AppDataDirectory, "PropertyStore.forms");
        if (!File.Exists(path))
        {
            return [];
        }
        using var stream = File.OpenRead(path);
        return (Dictionary<string, object>?)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream) ?? [];
    }
}

/// <summary>
/// The secure storage of the app's earlier (Xamarin.Essentials) version: its own shared preferences
/// file, named after the package.
/// </summary>
public static class LegacySecureStorage
{
    static string SharedName => AppInfo.PackageName + ".xamarinessentials";

    public static Task<string?> GetAsync(string key) => Task.FromResult(Preferences.Default.Get<string?>(key, null, SharedName));

    public static bool Remove(string key)
    {
        bool found = Preferences.Default.ContainsKey(key, SharedName);
        Preferences.Default.Remove(key, SharedName);
        return found;
    }
}
