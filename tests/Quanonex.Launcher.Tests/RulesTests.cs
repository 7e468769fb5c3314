/*
 * Tests of the launcher's rules that need no server: the memory default, the graphics profile
 * written into viewpoint-live.properties, Steam's appmanifest autoupdate switch and the copying of
 * old game settings.
 */
using Quanonex.Launcher.Core;

namespace Quanonex.Launcher.Tests;

public class RulesTests
{
    [Fact]
    public void EffectiveMemoryGb_TakesTheSetValue_ElseEightForTheLightProfile()
    {
        Assert.Equal(6, new AppSettings { MemoryGb = 6, Profile = GraphicsProfile.Light }.EffectiveMemoryGb());
        // A MemoryGb of -1 means no value was set, and the Light profile then yields 8.
        Assert.Equal(8, new AppSettings { MemoryGb = -1, Profile = GraphicsProfile.Light }.EffectiveMemoryGb());
    }

    [Fact]
    public void ViewpointProfiles_SetsItsOwnKeys_KeepsOthers_AndLeavesAnAppliedProfileAlone()
    {
        using var env = new TestEnv();
        var file = Path.Combine(env.Data, "viewpoint-live.properties");
        Directory.CreateDirectory(env.Data);
        File.WriteAllLines(file, ["graphics.mode=Modern", "shader.bloom=true"]);
        var settings = new AppSettings { GameDataDir = env.Data, Profile = GraphicsProfile.Light };

        ViewpointProfiles.Apply(settings);
        var lines = File.ReadAllLines(file);
        Assert.Contains("graphics.mode=Vanilla", lines);
        Assert.Contains("pack.default.renderScale=50", lines);
        Assert.Contains("shader.bloom=true", lines);
        // Apply records the applied profile in the saved settings, which Load reads back.
        Assert.Equal(GraphicsProfile.Light, AppSettings.Load().AppliedProfile);

        File.WriteAllText(file, "graphics.mode=Modern");
        ViewpointProfiles.Apply(settings);
        // Because Light is already recorded as applied, a second Apply leaves the edited file
        // untouched.
        Assert.Equal("graphics.mode=Modern", File.ReadAllText(file));
    }

    [Fact]
    public void GameInstall_ReadsTheBuild_AndSwitchesOffAutoUpdate()
    {
        using var env = new TestEnv();
        var game = env.Game();
        var acf = Path.Combine(env.Dir, "steam", "steamapps", "appmanifest_108600.acf");
        var original = File.ReadAllText(acf);
        // The build number is read from the copied appmanifest_108600.acf.
        Assert.Equal("17654321", GameInstall.InstalledBuild(game));

        Assert.Equal(AutoUpdateResult.Changed, GameInstall.EnsureNoAutoUpdate(game));
        // The new key goes on the line after StateFlags, indented with a tab and separated from
        // its value by two tabs.
        Assert.Matches("\"StateFlags\"\\s+\"\\d+\"\n\t\"AutoUpdateBehavior\"\t\t\"1\"", File.ReadAllText(acf));
        // The first change keeps the untouched file as .quanonex-backup.
        Assert.Equal(original, File.ReadAllText(acf + ".quanonex-backup"));
        Assert.Equal(AutoUpdateResult.AlreadySet, GameInstall.EnsureNoAutoUpdate(game));

        // An existing AutoUpdateBehavior of "0" before StateFlags is rewritten to "1" instead of
        // being added a second time.
        File.WriteAllText(acf, original.Replace("\"StateFlags\"", "\"AutoUpdateBehavior\"\t\t\"0\"\n\t\"StateFlags\""));
        Assert.Equal(AutoUpdateResult.Changed, GameInstall.EnsureNoAutoUpdate(game));
        Assert.Contains("\"AutoUpdateBehavior\"\t\t\"1\"", File.ReadAllText(acf));
        Assert.DoesNotContain("\"0\"", File.ReadAllText(acf));
        // The data folder has no steamapps manifest above it, so nothing is changed.
        Assert.Equal(AutoUpdateResult.NoSteamManifest, GameInstall.EnsureNoAutoUpdate(env.Data));
    }

    [Fact]
    public void CopySettings_CopiesWhatIsMissing_AndKeepsExistingFiles()
    {
        using var env = new TestEnv();
        var from = Path.Combine(env.Dir, "old");
        Directory.CreateDirectory(Path.Combine(from, "InputBindings", "pad"));
        File.WriteAllText(Path.Combine(from, "options.ini"), "old");
        File.WriteAllText(Path.Combine(from, "viewpoint.properties"), "old");
        File.WriteAllText(Path.Combine(from, "InputBindings", "pad", "keys.txt"), "old");
        Directory.CreateDirectory(env.Data);
        File.WriteAllText(Path.Combine(env.Data, "options.ini"), "mine");

        // The expected 2 matches the two files missing from the target, viewpoint.properties and
        // the nested keys.txt; options.ini is skipped because the target already has one.
        Assert.Equal(2, GameDataFiles.CopySettings(from, env.Data));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(env.Data, "options.ini")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(env.Data, "viewpoint.properties")));
        Assert.True(File.Exists(Path.Combine(env.Data, "InputBindings", "pad", "keys.txt")));
    }
}
