/*
 * Runs the launcher window as three screens: Setup, Home and Settings, switched through Screen.
 * The constructor loads the saved settings and starts a launcher update check. It opens Home and
 * fetches the mod manifest when a valid game folder and a data folder are stored; otherwise it
 * opens Setup with suggested paths filled in. The manifest fetched by RefreshAsync feeds the news
 * list, status line, password flag, disk-space estimate and version warnings. Play and CheckFiles
 * both go through SyncAndLaunch, which syncs mods on a worker task, reports progress into the
 * bound properties and may start the game; Cancel signals that run's token source.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quanonex.Launcher.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Quanonex.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Loaded once when the object is built and shared by every command; only ConfirmGameDir and
    /// SaveSettings write it back to disk.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Stays null until a fetch succeeds. A failed fetch leaves the previous manifest in place.
    /// </summary>
    private Manifest? _manifest;
    /// <summary>
    /// Replaced at the start of each SyncAndLaunch, so Cancel always targets the latest run and
    /// does nothing before the first one.
    /// </summary>
    private CancellationTokenSource? _cts;
    // Подсказка о переезде на новую папку модов: CheckWarnings показывает её рядом со своими.
    private string _moveWarning = "";

    /// <summary>
    /// Each change raises notifications for IsSetup, IsHome and IsSettings through OnScreenChanged.
    /// </summary>
    [ObservableProperty] private Screen _screen;

    // Экран выбора папок.
    [ObservableProperty] private string _gameDirInput = "";
    [ObservableProperty] private string _gameDataInput = "";
    /// <summary>
    /// Rebuilt by OnGameDataInputChanged whenever the data path text changes.
    /// </summary>
    [ObservableProperty] private string _gameDataHint = "";
    [ObservableProperty] private string _setupError = "";

    // Запасное значение, пока список модов не загрузили.
    private const double DefaultNeedGb = 12;
    // Необходимый запас: сами моды плюс подушка под распаковку.
    private double NeedGb => _manifest == null ? DefaultNeedGb : _manifest.TotalBytes / 1073741824.0 + 2;

    /// <summary>
    /// Read once at construction and never refreshed.
    /// </summary>
    public int TotalRamGb { get; } = SystemInfo.TotalMemoryGb();

    public MainWindowViewModel()
    {
        // Assigns the backing fields directly, bypassing the generated setters, so no change
        // notifications fire for these starting values.
        _memoryGb = _settings.EffectiveMemoryGb();
        _lightProfile = _settings.Profile == GraphicsProfile.Light;
        _serverPassword = _settings.ServerPassword;
        // Not awaited: the constructor returns at once and LauncherUpdate is filled in later, if
        // at all.
        CheckLauncherUpdateAsync();
        // Only the game folder is validated here; a stored data folder is trusted as long as it is
        // non-empty.
        if (GameInstall.IsValid(_settings.GameDir) && !string.IsNullOrEmpty(_settings.GameDataDir))
        {
            Screen = Screen.Home;
            // Not awaited; RefreshAsync catches its own exceptions and reports them through
            // Status.
            RefreshAsync();
            return;
        }

        Screen = Screen.Setup;
        // Keeps the stored game folder if it is still valid, otherwise uses a detected suggestion,
        // otherwise leaves the field empty.
        GameDirInput = GameInstall.IsValid(_settings.GameDir) ? _settings.GameDir : GameInstall.Suggest() ?? "";
        // Setting this property also runs OnGameDataInputChanged, so the disk hint is ready when
        // Setup first shows.
        GameDataInput = string.IsNullOrEmpty(_settings.GameDataDir) ? Paths.SuggestGameData() : _settings.GameDataDir;
    }

    [ObservableProperty] private string _serverName = "quanonex: вечная зима";
    [ObservableProperty] private string _status = "Проверяем сервер…";
    [ObservableProperty] private string _warning = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _progressHeadline = "";
    [ObservableProperty] private string _progressDescription = "";
    [ObservableProperty] private string _progressPercent = "0";
    [ObservableProperty] private string _progressSpeed = "";
    public ObservableCollection<NewsItem> News { get; } = new();

    public bool IsSetup => Screen == Screen.Setup;
    public bool IsHome => Screen == Screen.Home;
    public bool IsSettings => Screen == Screen.Settings;

    partial void OnScreenChanged(Screen value)
    {
        OnPropertyChanged(nameof(IsSetup));
        OnPropertyChanged(nameof(IsHome));
        OnPropertyChanged(nameof(IsSettings));
    }

    [ObservableProperty] private string _launcherUpdate = "";
    [ObservableProperty] private int _memoryGb;
    [ObservableProperty] private bool _lightProfile;
    [ObservableProperty] private string _serverPassword = "";
    [ObservableProperty] private bool _needPassword;

    /// <summary>
    /// Only fills the text box; validation waits until ConfirmGameDir.
    /// </summary>
    public void SetPickedFolder(string path) => GameDirInput = path;
    /// <summary>
    /// Picking a bare drive root, such as D:\, is turned into a quanonex\Zomboid subfolder so the
    /// mods never land loose at the top of a drive; any other path is kept as picked.
    /// </summary>
    public void SetPickedDataFolder(string path) => GameDataInput = Path.GetPathRoot(path) == path ? Path.Combine(path, "quanonex", "Zomboid") : path;

    [RelayCommand]
    private void ConfirmGameDir()
    {
        // Trims spaces and then surrounding quotes, so a quoted pasted path is accepted.
        var dir = GameDirInput.Trim().Trim('"');
        if (!GameInstall.IsValid(dir))
        {
            SetupError = "Тут нет игры: в папке должен лежать ProjectZomboid64.exe. Выбери папку ProjectZomboid внутри steamapps\\common.";
            return;
        }
        var data = GameDataInput.Trim().Trim('"');
        // Returns null when the folder is usable, otherwise the message to show.
        var dataError = CheckDataDir(data);
        if (dataError != null) { SetupError = dataError; return; }

        SetupError = "";
        // Full paths are compared ignoring case, so d:\q\..\Mods and D:\Mods count as the same
        // folder. The move note is kept in _moveWarning because the CheckWarnings run after the
        // refresh rebuilds Warning from scratch.
        var oldData = _settings.GameDataDir;
        if (!string.IsNullOrEmpty(oldData) && !string.Equals(Path.GetFullPath(oldData), Path.GetFullPath(data), StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(Path.Combine(oldData, "mods")))
            Warning = _moveWarning = $"Моды скачаются в новую папку заново. Старую папку {oldData} можно удалить.";
        _settings.GameDir = dir;
        // Settings files are copied only when the data folder really changes. A first-time setup
        // instead clears AppliedProfile, as the else branch shows.
        if (!string.IsNullOrEmpty(oldData) && !string.Equals(Path.GetFullPath(oldData), Path.GetFullPath(data), StringComparison.OrdinalIgnoreCase))
        {
            // Перенос уже сделанных настроек — чтобы на новом диске всё не начинать с нуля.
            int moved = GameDataFiles.CopySettings(oldData, data);
            // When nothing was copied, the recorded applied profile is dropped, since nothing from
            // the old folder reached the new one.
            if (moved == 0) _settings.AppliedProfile = null;
            Log.Write($"setup: перенесено файлов настроек {moved} из {oldData}");
        }
        else if (string.IsNullOrEmpty(oldData))
            _settings.AppliedProfile = null;
        _settings.GameDataDir = data;
        _settings.Save();
        Log.Write($"setup: игра {dir}, моды {data}");
        Screen = Screen.Home;
        RefreshAsync();
    }

    private string? CheckDataDir(string data)
    {
        // Rejects relative and drive-relative paths such as D:mods, which are not fully qualified.
        if (string.IsNullOrEmpty(data) || !Path.IsPathFullyQualified(data))
            return "Укажи полный путь для модов, например D:\\quanonex\\Zomboid.";
        try
        {
            // Creates the folder if it is missing, then writes and deletes a probe file. Any
            // failure, such as denied access or a missing drive, turns into the returned message.
            // The folder stays created even if a later check fails.
            Directory.CreateDirectory(data);
            var probe = Path.Combine(data, ".quanonex-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e)
        {
            return "В папку для модов нельзя писать (" + e.Message + "). Выбери другую, не внутри Program Files.";
        }
        // A drive whose free space is unknown counts as 0 GB free.
        var free = SystemInfo.FreeDiskGb(data).GetValueOrDefault();
        // The space check is skipped when the folder already holds quanonex-mods-state.json.
        // Example: a manifest totalling 10737418240 bytes gives NeedGb 10 + 2 = 12, so a drive
        // with 8 GB free is refused.
        if (!File.Exists(Path.Combine(data, "quanonex-mods-state.json")) && free < NeedGb)
            return $"На этом диске свободно {free:0} ГБ, а модам нужно около {NeedGb:0}. Выбери другой диск.";
        return null;
    }

    partial void OnGameDataInputChanged(string value)
    {
        // When the drive is not found, the ternary stops at the first hint, so the HDD and
        // shortage checks run only for an existing drive. An unknown drive type counts as not HDD.
        var free = SystemInfo.FreeDiskGb(value.Trim().Trim('"'));
        GameDataHint = free == null ? "Такого диска нет."
            : $"Моды займут около {NeedGb:0} ГБ. На этом диске свободно {free:0} ГБ."
              + (SystemInfo.IsHdd(Path.GetPathRoot(Path.GetFullPath(value.Trim().Trim('"'))) ?? "").GetValueOrDefault() ? " Это жёсткий диск (HDD): игра будет грузиться дольше, чем с SSD." : "")
              + (free < NeedGb ? " Не хватит: выбери другой диск." : "");
    }

    [RelayCommand] private void InstallViaSteam() => GameInstall.OpenSteamInstall();

    [RelayCommand]
    private void OpenSettings() => Screen = Screen.Settings;

    [RelayCommand]
    private void ChangeGameDir()
    {
        // Refills the inputs from the saved settings; nothing is stored until ConfirmGameDir
        // succeeds.
        GameDirInput = _settings.GameDir;
        GameDataInput = string.IsNullOrEmpty(_settings.GameDataDir) ? Paths.SuggestGameData() : _settings.GameDataDir;
        Screen = Screen.Setup;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        // Memory, profile and the trimmed password are saved together, then the view returns to
        // Home.
        _settings.MemoryGb = MemoryGb;
        _settings.Profile = LightProfile ? GraphicsProfile.Light : GraphicsProfile.Normal;
        _settings.ServerPassword = ServerPassword.Trim();
        _settings.Save();
        Screen = Screen.Home;
    }

    /// <summary>
    /// Shell execution of a folder path opens it in the system file manager.
    /// </summary>
    [RelayCommand]
    private void OpenLogs() => Process.Start(new ProcessStartInfo(Paths.Root) { UseShellExecute = true });

    private async Task RefreshAsync()
    {
        try
        {
            // Uses CancellationToken.None, so Cancel cannot interrupt the manifest fetch.
            _manifest = await ModSync.FetchManifestAsync(CancellationToken.None);
            // News is cleared only after a successful fetch; on failure the old list stays.
            News.Clear();
            foreach (var n in _manifest.News) News.Add(n);
            NeedPassword = _manifest.Server.PasswordRequired;
            Status = $"{_manifest.Packs.Count} модов · {_manifest.TotalBytes / 1073741824.0:0.0} ГБ · сборка от {BuildDate(_manifest.Version)}";
            CheckWarnings();
        }
        catch (Exception e)
        {
            Status = "Сервер модов недоступен. Проверь интернет и попробуй ещё раз.";
            Log.Write("manifest: " + e);
        }
    }

    private void CheckWarnings()
    {
        // Builds the full warning text anew, replacing whatever Warning held. The move note is
        // shown once and then cleared.
        var warnings = new List<string>();
        if (_moveWarning != "") warnings.Add(_moveWarning);
        _moveWarning = "";
        var gameBuild = GameInstall.InstalledBuild(_settings.GameDir);
        // A build mismatch is reported only when both the installed build and the server build are
        // known.
        if (_manifest?.ClientBuild != null && gameBuild != null && gameBuild != _manifest.ClientBuild)
            warnings.Add($"Версия игры ({gameBuild}) не совпадает с сервером ({_manifest.ClientBuild}). Скорее всего, Steam обновил игру: напиши админу.");
        // Runs on every successful refresh; of its results, only SteamRunning produces a warning.
        if (GameInstall.EnsureNoAutoUpdate(_settings.GameDir) == AutoUpdateResult.SteamRunning)
            warnings.Add("Закрой Steam и перезапусти лаунчер: он отключит автообновление игры, чтобы она не обогнала сервер.");
        Warning = string.Join("\n", warnings);
    }

    [RelayCommand]
    private async Task Play()
    {
        // Play syncs quickly and launches the game; CheckFiles runs a full check and never
        // launches.
        await SyncAndLaunch(fullCheck: false, launch: true);
    }

    [RelayCommand]
    private async Task CheckFiles()
    {
        await SyncAndLaunch(fullCheck: true, launch: false);
    }

    private async Task SyncAndLaunch(bool fullCheck, bool launch = true)
    {
        // A single IsBusy flag stops Play and CheckFiles from running at the same time.
        if (IsBusy) return;
        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            // Retries a fetch that failed earlier. If it fails again, the method returns, Status
            // keeps the network error and the finally block clears IsBusy.
            if (_manifest == null) await RefreshAsync();
            if (_manifest == null) return;
            // Checks the saved password, not the unsaved text in the settings box, and only when
            // launching.
            if (launch && _manifest.Server.PasswordRequired && string.IsNullOrEmpty(_settings.ServerPassword))
            {
                Warning = "Впиши пароль сервера в настройках (шестерёнка): его даёт админ.";
                Screen = Screen.Settings;
                return;
            }
            // Example: EffectiveMemoryGb of 8 needs 12 GB; with 10 GB free commit, the warning
            // appears but the launch still goes ahead.
            var needMemGb = _settings.EffectiveMemoryGb() + 4;
            if (launch && SystemInfo.FreeCommitGb() < needMemGb)
                Warning = $"Свободной памяти {SystemInfo.FreeCommitGb():0} ГБ, а игре нужно около {needMemGb}. Закрой лишние программы, иначе игра может вылететь.";

            var sync = new ModSync(_settings.GameDataDir);
            // Progress<T> captures the UI synchronization context when it is created, so reports
            // from the worker task update the bound properties on the UI thread.
            var progress = new Progress<SyncProgress>(p =>
            {
                ProgressHeadline = p.Headline;
                ProgressDescription = p.Description;
                ProgressPercent = $"{p.Percent:0}";
                ProgressSpeed = p.Speed;
            });

            ProgressHeadline = "Сверяем моды с сервером";
            ProgressDescription = "";
            ProgressPercent = "0";
            // Task.Run moves the sync off the UI thread; _cts was created just above, which is why
            // the null-forgiving operator is used.
            await Task.Run(() => sync.SyncAsync(_manifest, fullCheck, progress, _cts!.Token));

            if (!launch)
            {
                Status = "Все файлы совпадают с сервером";
                return;
            }

            // The graphics profile is applied to the game files before the game starts.
            ViewpointProfiles.Apply(_settings);
            ProgressHeadline = "Запускаем игру";
            GameLauncher.Start(_settings, _manifest);
            Status = "Игра запущена";
        }
        catch (OperationCanceledException)
        {
            Status = "Отменено";
        }
        catch (Exception e)
        {
            Status = "Ошибка: " + e.Message;
            Log.Write("play: " + e);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Before any sync, _cts is null and this does nothing; after a run ends, it cancels a token no
    /// longer in use.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    private async Task CheckLauncherUpdateAsync()
    {
        // Returns a version string when an update was found, otherwise null, in which case
        // LauncherUpdate stays empty.
        var version = await Updater.CheckAndDownloadAsync();
        if (version != null) LauncherUpdate = "Вышла новая версия лаунчера " + version;
    }

    /// <summary>
    /// Parses the manifest version as a timestamp using the current culture and shows only day,
    /// month and time; any other string is shown unchanged.
    /// </summary>
    private static string BuildDate(string v) =>
        DateTime.TryParseExact(v, "yyyyMMdd-HHmmss", null, DateTimeStyles.None, out var d) ? d.ToString("dd.MM HH:mm") : v;

    [RelayCommand]
    private void RestartForUpdate() => Updater.ApplyAndRestart();
}
