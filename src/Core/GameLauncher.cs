/*
 * Builds and starts the game's Java process from settings and the server manifest. The command
 * line has fixed JVM flags, the manifest's GC option, a heap size from EffectiveMemoryGb, and one
 * -javaagent per manifest agent jar under GameDataDir\mods. It ends with the main class, the cache
 * directory, an auto-connect to the manifest's server and the password when one is set.
 */
using System.Diagnostics;

namespace Quanonex.Launcher.Core;

public static class GameLauncher
{
    // Память соответствует выбранному графическому профилю, если не задана явно.
    public static Process Start(AppSettings s, Manifest m)
    {
        var gameDir = s.GameDir;
        var gameDataDir = s.GameDataDir;
        var mods = Path.Combine(gameDataDir, "mods");
        var cmd = new List<string>
        {
            "-Djava.awt.headless=true",
            "--enable-native-access=ALL-UNNAMED",
            "--add-exports=java.base/jdk.internal.misc=ALL-UNNAMED",
            "-Dzomboid.steam=1", "-Dzomboid.znetlog=1",
            "-XX:-CreateCoredumpOnCrash", "-XX:-OmitStackTraceInFastThrow",
            m.Jvm.Gc,
            $"-Xmx{s.EffectiveMemoryGb()}g",
            "-Djava.library.path=./win64/;./",
        };
        foreach (var agent in m.JavaAgents)
        {
            // Agent paths use forward slashes and are rebased onto the mods folder, so X/agent.jar
            // becomes <GameDataDir>\mods\X\agent.jar.
            var jar = Path.Combine(mods, agent.Replace('/', Path.DirectorySeparatorChar));
            // Агентам ZombieBuddy нужно явное разрешение =policy=allow-all.
            var policy = agent.StartsWith("ZombieBuddy/", StringComparison.Ordinal) ? "=policy=allow-all" : "";
            cmd.Add("-javaagent:" + jar + policy);
        }
        cmd.AddRange(["-cp", "./;projectzomboid.jar", "zombie.gameStates.MainScreenState",
            "-nosteam", "-cachedir=" + gameDataDir, "+connect", $"{m.Server.Host}:{m.Server.Port}"]);
        if (!string.IsNullOrEmpty(s.ServerPassword)) { cmd.Add("+password"); cmd.Add(s.ServerPassword); }

        var jreBin = Path.Combine(gameDir, "jre64", "bin");
        var javaw = Path.Combine(jreBin, "javaw.exe");
        // javaw.exe is used when present, otherwise java.exe, which IsValid requires.
        var psi = new ProcessStartInfo(File.Exists(javaw) ? javaw : Path.Combine(jreBin, "java.exe"))
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each argument itself, so paths with spaces need no manual quoting.
        foreach (var a in cmd) psi.ArgumentList.Add(a);
        psi.Environment["_JAVA_OPTIONS"] = ""; // чужие _JAVA_OPTIONS не подмешиваются
        // Any argument equal to the password is shown as *** in the log.
        Log.Write("launch: " + Path.GetFileName(psi.FileName) + " " + string.Join(' ', cmd.Select(a => a == s.ServerPassword ? "***" : a)));
        // A null from Process.Start, meaning no process was started, becomes an exception.
        return Process.Start(psi) ?? throw new InvalidOperationException("java не запустилась");
    }
}
