using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace Quanonex.Launcher.Core;

// Самообновление через Velopack: проверка и скачивание, затем применение
// с перезапуском.
public static class Updater
{
    public const string FeedUrl = "https://launcher-updates.example/launcher";

    private static UpdateInfo? _pending;

    // Проверить и скачать; возвращает версию, если готова к установке.
    public static async Task<string?> CheckAndDownloadAsync()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
            // When the app is not running from an installed copy, the update check is skipped.
            if (!mgr.IsInstalled) return null; // запуск не из установки (например, dev)
            var update = await mgr.CheckForUpdatesAsync();
            if (update is null) return null;
            await mgr.DownloadUpdatesAsync(update);
            // The downloaded update is kept only in memory, so ApplyAndRestart works only in this
            // process after a successful download.
            _pending = update;
            Log.Write("update: скачана версия " + update.TargetFullRelease.Version);
            return update.TargetFullRelease.Version.ToString();
        }
        catch (Exception e)
        {
            // Any failure in checking or downloading is logged and reported as "no update", so
            // startup is never blocked.
            Log.Write("update: " + e.Message);
            return null;
        }
    }

    // Применить уже скачанное и перезапуститься.
    public static void ApplyAndRestart()
    {
        // Without a pending download, this call does nothing and the app does not restart.
        if (_pending is null) return;
        var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
        mgr.ApplyUpdatesAndRestart(_pending);
    }
}
