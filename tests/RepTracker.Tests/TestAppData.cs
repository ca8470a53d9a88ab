using Xunit;

// The stores share one folder under %AppData%, so tests that point it elsewhere run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepTracker.Tests;

internal static class TestAppData
{
    /// <summary>Points %AppData% (XDG_CONFIG_HOME on Linux) at a new empty temp folder and returns
    /// the store folder below it. Refuses on Windows, which ignores XDG_CONFIG_HOME.</summary>
    public static string Fresh()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "The store tests run on Linux only: Windows ignores XDG_CONFIG_HOME, so they would write into the user's real %AppData%/SCOverlay/RepTracker.");
        var root = Directory.CreateTempSubdirectory("reptracker-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "RepTracker");
    }

    public static bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(25);
        }
        return true;
    }
}
