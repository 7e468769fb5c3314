namespace Quanonex.Launcher.Core;

// Чем кончилась попытка выключить автообновление игры в Steam.
public enum AutoUpdateResult { Changed, AlreadySet, SteamRunning, NoSteamManifest }
