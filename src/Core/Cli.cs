/*
 * Runs the launcher without a window when --sync or --launch is present. It loads settings, checks
 * the game and mod folders, fetches the server manifest, syncs mods into GameDataDir with
 * throttled console progress, and with --launch applies viewpoint profiles and starts the game.
 * Say sends every message to both the console and the log. Run returns 2 for a missing folder
 * setting, 1 for any exception and 0 otherwise.
 */
namespace Quanonex.Launcher.Core;

// Запуск без окна: синк и игра.
// --sync     только синхронизировать моды
// --launch   синхронизировать моды и запустить клиент
// Папки берутся те же, что у окна: из настроек.
public static class Cli
{
    public static bool IsCli(string[] args) => args.Any(a => a is "--sync" or "--launch");

    public static int Run(string[] args)
    {
        var settings = AppSettings.Load();
        try
        {
            if (!GameInstall.IsValid(settings.GameDir)) { Say("папка игры не задана или в ней нет игры: " + settings.GameDir); return 2; }
            if (string.IsNullOrEmpty(settings.GameDataDir)) { Say("папка для модов не задана: выбери её в окне лаунчера"); return 2; }

            // GetAwaiter().GetResult() blocks and rethrows the original exception unwrapped, so
            // the catch below receives it directly.
            var manifest = ModSync.FetchManifestAsync(CancellationToken.None).GetAwaiter().GetResult();
            Say($"manifest {manifest.Version}: {manifest.Packs.Count} модов, clientBuild {manifest.ClientBuild}, у игрока {GameInstall.InstalledBuild(settings.GameDir)}");

            // A report is printed only when its headline, percent and speed differ from the last
            // printed line; a change in the description alone is not printed.
            var last = "";
            var progress = new SyncProgressPrinter(p =>
            {
                var line = $"{p.Headline} {p.Percent:0}% {p.Speed}";
                if (line != last) { Say(line + " " + p.Description); last = line; }
            });
            // --full is only read here, and on its own it does not make IsCli treat the run as
            // headless.
            new ModSync(settings.GameDataDir).SyncAsync(manifest, args.Contains("--full"), progress, CancellationToken.None)
                .GetAwaiter().GetResult();
            Say("моды совпадают с сервером");

            if (args.Contains("--launch"))
            {
                // Profiles are applied only after the sync has succeeded and before the process
                // starts.
                ViewpointProfiles.Apply(settings);
                var proc = GameLauncher.Start(settings, manifest);
                Say("игра запущена, pid " + proc.Id);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Say("ОШИБКА " + ex);
            return 1;
        }
    }

    static void Say(string msg) { Console.WriteLine(msg); Log.Write("cli: " + msg); }

    // Прогресс приходит часто; печатать на каждый — консоль сама тормозит синк.
    sealed class SyncProgressPrinter(Action<SyncProgress> onReport) : IProgress<SyncProgress>
    {
        long _last;
        public void Report(SyncProgress value)
        {
            var now = Environment.TickCount64;
            // Reports within 2000 ms of the last printed one are dropped unless Percent has
            // reached 100, so a finished state is always passed to onReport.
            if (now - _last < 2000 && value.Percent < 100) return;
            _last = now;
            onReport(value);
        }
    }
}
