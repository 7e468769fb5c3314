/*
 * End-to-end tests of the command-line entry. Each test saves settings into its own TestEnv,
 * points the launcher at the loopback mod server and checks the exit code and the files on disk.
 * The expected exit codes are 0 on success, 1 when a pack fails its hash and 2 without a data
 * folder.
 */
using Quanonex.Launcher.Core;

namespace Quanonex.Launcher.Tests;

public class CliTests
{
    [Fact]
    public void Sync_InstallsPacks_ThenFetchesOnlyTheChangedOne_AndDeletesTheDropped()
    {
        using var env = new TestEnv();
        // Save writes settings.json under the test's own launcher folder, which Cli.Run then
        // reads.
        new AppSettings { GameDir = env.Game(), GameDataDir = env.Data }.Save();
        var agent = env.Pack("ZombieBuddy", ("agent.jar", "agent"));
        env.ServeManifest(agent, env.Pack("Winter", ("media/snow.lua", "v1")), env.Pack("Old", ("old.txt", "old")));

        Assert.Equal(0, Cli.Run(["--sync"]));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(env.Mods, "Winter", "media", "snow.lua")));
        Assert.True(File.Exists(Path.Combine(env.Data, "quanonex-mods-state.json")));

        // A folder the launcher never installed, which must survive the next sync.
        Directory.CreateDirectory(Path.Combine(env.Mods, "MyOwn"));
        env.ServeManifest(agent, env.Pack("Winter", ("media/snow.lua", "v2")));
        // Clearing the request list makes the next assertion see only the second run.
        env.Requests.Clear();
        Assert.Equal(0, Cli.Run(["--sync"]));

        // Only the manifest and the changed Winter pack are requested. ZombieBuddy is unchanged
        // and is not downloaded, and Old is deleted without any request.
        Assert.Equal(["/manifest.json", "/packs/Winter.zip"], env.Requests);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(env.Mods, "Winter", "media", "snow.lua")));
        Assert.False(Directory.Exists(Path.Combine(env.Mods, "Old")));
        Assert.True(Directory.Exists(Path.Combine(env.Mods, "MyOwn")));
    }

    [Fact]
    public void Sync_FetchesADamagedFileAgainOnlyWithFull()
    {
        using var env = new TestEnv();
        new AppSettings { GameDir = env.Game(), GameDataDir = env.Data }.Save();
        env.ServeManifest(env.Pack("Winter", ("snow.lua", "snow")));
        Assert.Equal(0, Cli.Run(["--sync"]));
        var file = Path.Combine(env.Mods, "Winter", "snow.lua");
        // The recorded pack hash still matches and the folder exists, so a plain sync does not
        // notice the edit.
        File.WriteAllText(file, "damaged");

        Assert.Equal(0, Cli.Run(["--sync"]));
        Assert.Equal("damaged", File.ReadAllText(file));
        // --full rehashes the recorded files, finds the mismatch and downloads Winter again.
        Assert.Equal(0, Cli.Run(["--sync", "--full"]));
        Assert.Equal("snow", File.ReadAllText(file));
    }

    [Fact]
    public void Sync_WithAWrongSha256_Exits1AndInstallsNothing()
    {
        using var env = new TestEnv();
        new AppSettings { GameDir = env.Game(), GameDataDir = env.Data }.Save();
        var pack = env.Pack("Winter", ("snow.lua", "snow"));
        pack.Sha256 = new string('0', 64);
        env.ServeManifest(pack);

        Assert.Equal(1, Cli.Run(["--sync"]));
        Assert.False(Directory.Exists(Path.Combine(env.Mods, "Winter")));
        // The temp download is deleted in finally and no state file is written, so the data folder
        // holds no top-level files; only the empty mods folder remains.
        Assert.Empty(Directory.GetFiles(env.Data));
    }

    [Fact]
    public void Sync_WithoutADataFolder_Exits2()
    {
        using var env = new TestEnv();
        new AppSettings { GameDir = env.Game() }.Save();
        // No GameDataDir is saved here.
        Assert.Equal(2, Cli.Run(["--sync"]));
    }

    [Fact]
    public void Launch_StartsTheClientWithMemoryAgentServerAndPassword()
    {
        using var env = new TestEnv();
        var game = env.Game();
        new AppSettings { GameDir = game, GameDataDir = env.Data, MemoryGb = 6, ServerPassword = "secret" }.Save();
        env.ServeManifest(env.Pack("ZombieBuddy", ("agent.jar", "agent")));

        Assert.Equal(0, Cli.Run(["--launch"]));
        var argsFile = Path.Combine(game, "launch-args.txt");
        // The started client runs separately; this waits up to 100 × 100 ms for launch-args.txt to
        // appear, then 200 ms more so that it is fully written.
        for (var i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        var args = File.ReadAllLines(argsFile);
        Assert.Equal(game, args[0]);
        // MemoryGb 6 becomes -Xmx6g.
        Assert.Contains("-Xmx6g", args);
        // The manifest's agent path ZombieBuddy/agent.jar resolves under the mods folder and gains
        // the =policy=allow-all suffix.
        Assert.Contains("-javaagent:" + Path.Combine(env.Mods, "ZombieBuddy", "agent.jar") + "=policy=allow-all", args);
        Assert.Equal(["+connect", "127.0.0.1:16261", "+password", "secret"], args[^4..]);
        Assert.True(File.Exists(Path.Combine(env.Data, "viewpoint-live.properties")));
    }
}
