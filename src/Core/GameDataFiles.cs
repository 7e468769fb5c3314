/*
 * Seeds a game data folder with settings taken from another folder, copying only what the target
 * lacks, so nothing at the destination is ever overwritten. Any exception stops the copying and is
 * logged, and the returned count covers only the files copied before that point.
 */
namespace Quanonex.Launcher.Core;

public static class GameDataFiles
{
    static readonly string[] Files =
    [
        "options.ini", "viewpoint.properties", "viewpoint-live.properties", "viewpoint-frame-caps.properties",
    ];
    static readonly string[] Dirs = ["InputBindings"];

    // Завести себе из чужой папки только то, чего нет: своё уже есть —
    // своё и оставляем. Возвращает, сколько файлов тронули.
    public static int CopySettings(string from, string to)
    {
        int copied = 0;
        try
        {
            Directory.CreateDirectory(to);
            foreach (var f in Files)
            {
                var src = Path.Combine(from, f);
                var dst = Path.Combine(to, f);
                if (File.Exists(src) && !File.Exists(dst)) { File.Copy(src, dst); copied++; }
            }
            foreach (var d in Dirs)
            {
                var src = Path.Combine(from, d);
                var dst = Path.Combine(to, d);
                // Directories are all-or-nothing: if the target directory already exists, none of
                // its missing files are filled in.
                if (!Directory.Exists(src) || Directory.Exists(dst)) continue;
                foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(src, file);
                    var target = Path.Combine(dst, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                    copied++;
                }
            }
        }
        catch (Exception ex) { Log.Write("settings copy: " + ex.Message); }
        return copied;
    }
}
