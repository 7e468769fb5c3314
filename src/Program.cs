using Avalonia;
using Quanonex.Launcher.Core;
using Velopack;

namespace Quanonex.Launcher;

public static class Program
{
    // Velopack первым: при установке и обновлении он сам решает, продолжать ли запуск.
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        if (Cli.IsCli(args)) return Cli.Run(args);
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
