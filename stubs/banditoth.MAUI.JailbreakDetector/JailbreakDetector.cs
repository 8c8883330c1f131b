// Stand-in for banditoth.MAUI.JailbreakDetector: only the members Selvaro calls.
using banditoth.MAUI.JailbreakDetector.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;

namespace banditoth.MAUI.JailbreakDetector
{
    public class JailbreakSettings
    {
        public int MaximumPossibilityPercentage { get; set; }
        public int MaximumWarningCount { get; set; }
        public bool CanThrowException { get; set; }
    }

    public static class JailbreakDetectorExtensions
    {
        public static MauiAppBuilder ConfigureJailbreakProtection(this MauiAppBuilder builder, Action<JailbreakSettings> configure)
        {
            var settings = new JailbreakSettings();
            configure?.Invoke(settings);
            builder.Services.AddSingleton<IJailbreakDetector>(new JailbreakDetector(settings));
            return builder;
        }
    }

    /// <summary>Reads the device facts it can: a virtual device, and an `su` binary on the usual paths.
    /// Each found fact is a warning; the device counts as rooted when the warnings or their share of
    /// the checks pass the configured maxima.</summary>
    public class JailbreakDetector(JailbreakSettings settings) : IJailbreakDetector
    {
        static readonly string[] SuPaths = ["/system/bin/su", "/system/xbin/su", "/sbin/su", "/su/bin/su"];

        public bool IsSupported() => true;

        public Task<bool> IsRootedOrJailbrokenAsync()
        {
            try
            {
                int warnings = (DeviceInfo.DeviceType != DeviceType.Physical ? 1 : 0) + (SuPaths.Any(File.Exists) ? 1 : 0);
                int possibility = warnings * 100 / 2;
                return Task.FromResult(warnings > settings.MaximumWarningCount || possibility > settings.MaximumPossibilityPercentage);
            }
            catch when (!settings.CanThrowException)
            {
                return Task.FromResult(false);
            }
        }
    }
}

namespace banditoth.MAUI.JailbreakDetector.Interfaces
{
    public interface IJailbreakDetector
    {
        bool IsSupported();
        Task<bool> IsRootedOrJailbrokenAsync();
    }
}
