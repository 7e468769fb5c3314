/*
 * Tests the first-run setup screen: a folder without the game is refused, a valid one saves both
 * folders and switches to Home.
 */
using Quanonex.Launcher.Core;
using Quanonex.Launcher.ViewModels;

namespace Quanonex.Launcher.Tests;

public class SetupTests
{
    [Fact]
    public void ConfirmGameDir_RefusesAFolderWithoutTheGame_ThenSavesBothFoldersAndGoesHome()
    {
        using var env = new TestEnv();
        var game = env.Game();
        var vm = new MainWindowViewModel();
        Assert.Equal(Screen.Setup, vm.Screen);

        vm.GameDirInput = env.Dir;
        vm.GameDataInput = env.Data;
        vm.ConfirmGameDirCommand.Execute(null);
        // The temp root holds no game, so an error is set and the screen stays on Setup.
        Assert.NotEqual("", vm.SetupError);
        Assert.True(vm.IsSetup);

        // Sets the game folder the way the folder picker would.
        vm.SetPickedFolder(game);
        vm.ConfirmGameDirCommand.Execute(null);
        Assert.Equal("", vm.SetupError);
        Assert.True(vm.IsHome);
        var saved = AppSettings.Load();
        Assert.Equal((game, env.Data), (saved.GameDir, saved.GameDataDir));
    }
}
