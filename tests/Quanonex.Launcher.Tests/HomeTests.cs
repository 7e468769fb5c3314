/*
 * Tests of the home screen's view model and of cancelling a sync, each in its own TestEnv with a
 * served manifest.
 */
using Quanonex.Launcher.Core;
using Quanonex.Launcher.ViewModels;

namespace Quanonex.Launcher.Tests;

public class HomeTests
{
    [Fact]
    public void Home_ShowsTheManifest_WarnsOfAnotherGameBuild_AndSwitchesOffAutoUpdate()
    {
        using var env = new TestEnv();
        new AppSettings { GameDir = env.Game(), GameDataDir = env.Data }.Save();
        env.Serve(new Manifest
        {
            Version = "20261201-183000",
            ClientBuild = "17000000",
            Server = new ServerInfo { PasswordRequired = true },
            Packs = [env.Pack("Winter", ("snow.lua", "snow"))],
            News = [new NewsItem { Title = "Вайп" }],
        });

        var vm = new MainWindowViewModel();
        Assert.True(vm.IsHome);
        // The manifest loads in the background, so this polls up to 100 × 50 ms until a Warning
        // appears.
        for (var i = 0; i < 100 && vm.Warning == ""; i++) Thread.Sleep(50);
        Assert.StartsWith("1 модов", vm.Status);
        // Version "20261201-183000" is shown as day.month hour:minute, "01.12 18:30".
        Assert.EndsWith("01.12 18:30", vm.Status);
        Assert.Equal("Вайп", Assert.Single(vm.News).Title);
        Assert.True(vm.NeedPassword);
        // The installed build 17654321 is read from the copied appmanifest and compared with
        // ClientBuild 17000000.
        Assert.Contains("(17654321) не совпадает с сервером (17000000)", vm.Warning);
        Assert.Contains("\"AutoUpdateBehavior\"\t\t\"1\"", File.ReadAllText(Path.Combine(env.Dir, "steam", "steamapps", "appmanifest_108600.acf")));
    }

    [Fact]
    public async Task Cancel_StopsTheSync_AndLeavesNothingBehind()
    {
        using var env = new TestEnv();
        env.ServeManifest(env.Pack("Winter", ("snow.lua", "snow")));
        var manifest = await ModSync.FetchManifestAsync(CancellationToken.None);
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ModSync(env.Data).SyncAsync(manifest, false, new CancelOnReport(cts), cts.Token));
        // The first report comes just before the first request and cancels it, so GetAsync throws.
        // finally deletes a temp file that was never created, and no state file is saved, which
        // leaves only the empty mods folder.
        Assert.Equal([env.Mods], Directory.GetFileSystemEntries(env.Data));
        Assert.Empty(Directory.GetFileSystemEntries(env.Mods));
    }

    sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<SyncProgress>
    {
        /// <summary>
        /// Cancels on every report; after the first one the later calls change nothing.
        /// </summary>
        public void Report(SyncProgress value) => cts.Cancel();
    }
}
