using Microsoft.Win32;
using Velopack;

namespace ObbeDor;

/// <summary>
/// The program's place in Windows: whether it starts with the user's session, and the
/// releases Velopack installs over it.
/// </summary>
public static class Updater
{
    /// <summary>Where Velopack looks for newer releases.</summary>
    public const string Feed = "https://app.signer-portal.example/downloads/obbedor";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Named per profile as Program names its mutex, so a test profile never
    /// changes how the installed agent starts.</summary>
    private static string Name => Settings.Profile == null ? "ObbeDor" : "ObbeDor-" + Settings.Profile;

    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) != null;
        }
    }

    /// <summary>Writes the start command into the current user's Run key, or removes it.</summary>
    public static void SetStartWithWindows(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
        else key.DeleteValue(Name, false);
    }

    /// <summary>
    /// Downloads a newer release and applies it with a restart, but only while idle() says
    /// nothing would be cut off. Never throws: an update is not worth the tray.
    /// </summary>
    public static async Task CheckAsync(Func<bool> idle)
    {
        try
        {
            var manager = new UpdateManager(Feed);
            if (!manager.IsInstalled)
            {
                Log.Write("update: not installed by Velopack, no check");
                return;
            }
            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                Log.Write("update: up to date");
                return;
            }
            var version = update.TargetFullRelease.Version;
            await manager.DownloadUpdatesAsync(update);
            if (!idle())
            {
                Log.Write($"update {version}: downloaded, not applied while busy");
                return;
            }
            Log.Write($"update {version}: applying and restarting");
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception e)
        {
            Log.Write("update check failed: " + e.GetType().Name + " " + e.Message);
        }
    }
}
