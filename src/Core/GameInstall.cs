/*
 * Finds and inspects a Steam install of the game. IsValid checks for the executable, the bundled
 * Java and the jar. Suggest searches every Steam library for a valid install. The app manifest two
 * folders above the game directory supplies the installed build id, and EnsureNoAutoUpdate edits
 * that manifest only while Steam is not running, after making a backup.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Quanonex.Launcher.Core;

public static class GameInstall
{
    public const string SteamAppId = "108600";

    public static bool IsValid(string? dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && File.Exists(Path.Combine(dir, "ProjectZomboid64.exe"))
        && File.Exists(Path.Combine(dir, "jre64", "bin", "java.exe"))
        && File.Exists(Path.Combine(dir, "projectzomboid.jar"));

    // Стим-библиотеки перечислены в libraryfolders.vdf; одной регистровой строкой их не достать.
    public static string? Suggest()
    {
        try
        {
            var steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            if (string.IsNullOrEmpty(steam)) return null;
            var roots = new List<string> { steam };
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                    roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            // The case-insensitive Distinct drops the main Steam path when the vdf lists it again,
            // and the first valid candidate in list order is returned.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var candidate = Path.GetFullPath(Path.Combine(root, "steamapps", "common", "ProjectZomboid"));
                // The drive letter is uppercased, so c:\Games\... becomes C:\Games\....
                if (candidate.Length > 1 && candidate[1] == ':')
                    candidate = char.ToUpperInvariant(candidate[0]) + candidate[1..];
                if (IsValid(candidate)) return candidate;
            }
        }
        catch (Exception ex) { Log.Write("suggest: " + ex.Message); }
        return null;
    }

    // Manifest лежит в steamapps, игра — в steamapps/common/ProjectZomboid.
    public static string? AppManifestPath(string gameDir)
    {
        // For <library>\steamapps\common\<game>, the grandparent is steamapps. The result is null
        // when gameDir is too shallow or the manifest file is absent.
        var root = Directory.GetParent(gameDir)?.Parent?.FullName;
        if (root is null) return null;
        var path = Path.Combine(root, $"appmanifest_{SteamAppId}.acf");
        return File.Exists(path) ? path : null;
    }

    public static string? InstalledBuild(string gameDir)
    {
        var acf = AppManifestPath(gameDir);
        if (acf is null) return null;
        // Returns null when there is no manifest or no numeric buildid entry.
        var m = Regex.Match(File.ReadAllText(acf), @"""buildid""\s+""(\d+)""");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static bool SteamRunning() => Process.GetProcessesByName("steam").Length > 0;

    // Ставит AutoUpdateBehavior=1 в appmanifest игры; пока Steam запущен, файл не трогаем.
    public static AutoUpdateResult EnsureNoAutoUpdate(string gameDir)
    {
        var acf = AppManifestPath(gameDir);
        if (acf is null) return AutoUpdateResult.NoSteamManifest;
        var text = File.ReadAllText(acf);
        var m = Regex.Match(text, @"""AutoUpdateBehavior""\s+""(\d+)""");
        // This check comes before the Steam check, so an install that is already set reports
        // AlreadySet even with Steam open.
        if (m.Success && m.Groups[1].Value == "1") return AutoUpdateResult.AlreadySet;
        if (SteamRunning()) return AutoUpdateResult.SteamRunning;

        // The backup is overwritten on every change, so it holds the manifest as it was just
        // before the latest edit.
        File.Copy(acf, acf + ".quanonex-backup", overwrite: true);
        // When the key exists, only its digits are replaced in place, for example "0" becomes "1".
        // Otherwise a new key line is inserted after each StateFlags entry.
        text = m.Success
            ? text.Remove(m.Groups[1].Index, m.Groups[1].Length).Insert(m.Groups[1].Index, "1")
            : Regex.Replace(text, @"(""StateFlags""\s+""\d+"")", "$1\n\t\"AutoUpdateBehavior\"\t\t\"1\"");
        File.WriteAllText(acf, text);
        Log.Write("steam: AutoUpdateBehavior=1 для " + acf);
        return AutoUpdateResult.Changed;
    }

    public static void OpenSteamInstall() =>
        Process.Start(new ProcessStartInfo($"steam://install/{SteamAppId}") { UseShellExecute = true });
}
