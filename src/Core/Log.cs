namespace Quanonex.Launcher.Core;

// Лог лаунчера в Paths.Root. Пишут из разных потоков; сбой записи не роняет программу.
public static class Log
{
    static readonly object Lock = new();

    public static void Write(string message)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Paths.Root);
                File.AppendAllText(Path.Combine(Paths.Root, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
