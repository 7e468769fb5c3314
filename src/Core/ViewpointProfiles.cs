/*
 * Writes the selected graphics preset into viewpoint-live.properties under the game data
 * directory. Only the preset's own key=value lines change and all other lines stay in place, then
 * the applied profile is recorded in settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quanonex.Launcher.Core;

// Готовые профили графики. Пишет их в viewpoint-live.properties в каталоге
// данных игры, меняя только свои ключи.
public static class ViewpointProfiles
{
    // Красиво (по умолчанию): режим Modern, тени 2 каскада 2048, облака.
    private static readonly Dictionary<string, string> Beautiful = new()
    {
        ["graphics.mode"] = "Modern",
        ["graphics.halfTextures"] = "false",
        ["pack.default.shadowResolution"] = "2048",
        ["pack.default.shadowCascades"] = "2",
        ["pack.default.clouds"] = "true",
        ["pack.default.renderScale"] = "67",
    };

    /// <summary>
    /// Holds the same keys as Beautiful. A key that appears in only one set would keep the other
    /// profile's value after switching.
    /// </summary>
    private static readonly Dictionary<string, string> Light = new()
    {
        ["graphics.mode"] = "Vanilla",
        ["graphics.halfTextures"] = "true",
        ["pack.default.shadowResolution"] = "1024",
        ["pack.default.shadowCascades"] = "1",
        ["pack.default.clouds"] = "false",
        ["pack.default.renderScale"] = "50"
    };

    public static void Apply(AppSettings s)
    {
        // Skips the write when this profile is already applied, so hand edits to these keys
        // survive until the profile changes.
        if (s.AppliedProfile == s.Profile) return;
        var path = Path.Combine(s.GameDataDir, "viewpoint-live.properties");
        var set = s.Profile == GraphicsProfile.Light ? Light : Beautiful;
        var lines = File.Exists(path)
            ? File.ReadAllLines(path).ToList()
            : new List<string>();
        foreach (var (key, value) in set)
        {
            // Меняем только свои ключи, не трогая прочие настройки/шейдеров.
            var idx = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.Ordinal));
            if (idx >= 0) lines[idx] = key + "=" + value;
            else lines.Add(key + "=" + value);
        }
        Directory.CreateDirectory(s.GameDataDir);
        File.WriteAllLines(path, lines);
        // Marked applied and saved only after the write succeeds, so a failed write is tried again
        // on the next call.
        s.AppliedProfile = s.Profile;
        s.Save();
        Log.Write($"viewpoint: применён профиль {s.Profile}");
    }
}
