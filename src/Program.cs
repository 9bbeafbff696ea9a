using System.Security.Cryptography.X509Certificates;

namespace ObbeDor;

static class Program
{
    // STAThread: WinForms (tray, dialogs, DataObject clipboard) needs a
    // single-threaded apartment.
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack's first thing, ahead of our own startup work: on install /
        // update / uninstall it runs the lifecycle hook belonging to that
        // moment and exits, and in the normal case it is a no-op. First run
        // turns start-with-windows on, an update re-writes it if it was on,
        // and uninstall removes it.
        Velopack.VelopackApp.Build()
            .OnFirstRun(_ => Updater.SetStartWithWindows(true))
            .OnAfterUpdateFastCallback(_ => { if (Updater.StartsWithWindows) Updater.SetStartWithWindows(true); })
            .OnBeforeUninstallFastCallback(_ => Updater.SetStartWithWindows(false))
            .Run();

        // `--probe`: probe the PKCS#11 signing of the pinned certificate, or the
        // first candidate, without touching the tray or the mutex, and write the
        // report to the log on a single line.
        // Diagnostic only - a normal launch never reaches here.
        if (args.Contains("--probe"))
        {
            // `Signing.Candidates()` is the fallback when no pinned
            // thumbprint resolves.
            var cert = Signing.Find(Settings.Load().CertThumbprint)
                ?? Signing.Candidates().FirstOrDefault();
            var report = cert is null ? "no signing certificate" : Pkcs11Signer.Probe(cert);
            Log.Write("probe: " + report.Replace(Environment.NewLine, " | "));
            return;
        }

        // The mutex is named per profile so an `OBBEDOR_PROFILE=qa` build runs
        // alongside a real customer's tray on the same machine. No profile
        // keeps the original name so shipped behaviour is untouched.
        using var mutex = new Mutex(true,
            Settings.Profile == null ? @"Local\ObbeDor" : @"Local\ObbeDor-" + Settings.Profile,
            out bool first);
        // The using keeps the mutex handle open until Application.Run returns, so the name stays
        // taken for the tray's whole lifetime and a second launch returns here.
        if (!first) return; // don't run twice
        // Must run before any form or control is created, which TrayContext does.
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}
