// ApplicationConfiguration.cs — the standard WinForms startup scaffolding.

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before any window exists, or WinForms throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Forms rescale per monitor DPI: on net48 App.config carries that (DpiAwareness PerMonitorV2).
    }
}
