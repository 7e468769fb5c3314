/*
 * Keeps the launcher's saved choices as indented JSON in Paths.SettingsFile. Load falls back to a
 * default instance when the file is missing, unreadable or deserializes to null, and logs the
 * reason. EffectiveMemoryGb turns the stored memory setting into the heap size in gigabytes.
 */
using System.IO;
using System.Text.Json;

namespace Quanonex.Launcher.Core;

public sealed class AppSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string GameDir { get; set; } = "";
    public string GameDataDir { get; set; } = "";
    public int MemoryGb { get; set; } // 0 = сам посчитать по графическому профилю
    public GraphicsProfile Profile { get; set; }
    public GraphicsProfile? AppliedProfile { get; set; }
    public string ServerPassword { get; set; } = "";

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(Paths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Paths.SettingsFile)) ?? new();
        }
        catch (Exception ex) { Log.Write("settings: не прочитались, беру по умолчанию: " + ex.Message); }
        return new();
    }

    /// <summary>
    /// Unlike Load, Save lets IO and serialization exceptions reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Paths.Root);
        File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// A positive MemoryGb wins. Otherwise the Light profile or under 24 GB of RAM gives 8, under
    /// 32 GB gives 10, and anything else gives 12; for example, a non-Light profile with 28 GB
    /// gives 10.
    /// </summary>
    public int EffectiveMemoryGb()
    {
        if (MemoryGb > 0) return MemoryGb;
        var ram = SystemInfo.TotalMemoryGb();
        if (Profile == GraphicsProfile.Light || ram < 24) return 8;
        if (ram < 32) return 10;
        return 12;
    }
}
