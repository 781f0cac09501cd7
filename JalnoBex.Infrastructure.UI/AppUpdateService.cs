/*
 * Checks for a newer release at startup through Velopack's GitHub source, then downloads and
 * applies it while sending progress text to report. The result tells the caller either to keep
 * starting up or that the app is restarting.
 */
using Velopack;
using Velopack.Exceptions;
using Velopack.Sources;

namespace JalnoBex.Infrastructure.UI;

internal static class AppUpdateService
{
    private const string UpdateRepositoryUrl = "https://github.com/example-dev/sample-app";

    public static async Task<StartupUpdateResult> ApplyAvailableUpdateAsync(Action<string> report)
    {
        if (string.IsNullOrWhiteSpace(UpdateRepositoryUrl))
            return StartupUpdateResult.Continue;

        try
        {
            report("Buscando actualización...");
            // No access token is given and prereleases are excluded.
            var manager = new UpdateManager(new GithubSource(UpdateRepositoryUrl, null, false));
            var update = await manager.CheckForUpdatesAsync();
            // Null means no newer release, so startup continues.
            if (update == null)
                return StartupUpdateResult.Continue;

            report("Descargando actualización...");
            await manager.DownloadUpdatesAsync(update, progress => report($"Descargando actualización... {progress}%"));
            report("Instalando actualización...");
            // Applies the downloaded package and restarts the app; Restarting tells the caller to
            // stop its own startup.
            manager.ApplyUpdatesAndRestart(update);
            return StartupUpdateResult.Restarting;
        }
        catch (NotInstalledException)
        {
            // A copy that Velopack did not install ends the check silently.
            return StartupUpdateResult.Continue;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            report("No se pudo buscar la actualización. Abriendo Posly...");
            // Any other failure is logged to standard error, and its message stays visible for 1.2
            // seconds before startup continues.
            await Task.Delay(1200);
            return StartupUpdateResult.Continue;
        }
    }
}
