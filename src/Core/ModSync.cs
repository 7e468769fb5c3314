/*
 * Brings the mods folder of a game data directory in line with a manifest fetched from a fixed URL
 * or from QUANONEX_MANIFEST_URL. SyncAsync loads a JSON state file that records, for each
 * installed pack, its archive hash and the hash of each extracted file. It deletes packs the
 * manifest dropped, chooses which packs to download and, in full mode, rehashes the recorded files
 * of the rest. Each download streams to a temp file, is checked against the manifest SHA-256, is
 * extracted into mods/<name> and is recorded in the state at once, so a stopped run keeps every
 * pack it finished.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quanonex.Launcher.Core;

/// <summary>
/// One progress report of a sync; Percent runs from 0 to 100 by bytes of work in the current phase.
/// </summary>
public sealed record SyncProgress(string Headline, string Description, double Percent, string Speed);

// Приводит <gameDataDir>/mods к манифесту сервера: каждый пак — zip, распакованный в mods/<name>.
public sealed class ModSync(string gameDataDir)
{
    public const string ManifestUrl = "https://mods.quanonex.example/manifest.json";

    static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, which covers both the
    /// manifest and the state file; indentation keeps the state file readable.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Forces a comma decimal separator in the speed text whatever the current culture is, for
    /// example "2,0".
    /// </summary>
    static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };

    // QUANONEX_MANIFEST_URL подменяет сервер модов (так запуски и тесты ходят на эту машину).
    static Uri ManifestUri =>
        new(Environment.GetEnvironmentVariable("QUANONEX_MANIFEST_URL") is { Length: > 0 } url ? url : ManifestUrl);

    readonly string _mods = Path.Combine(gameDataDir, "mods");
    readonly string _stateFile = Path.Combine(gameDataDir, "quanonex-mods-state.json");

    /// <summary>
    /// Throws on an HTTP or JSON failure; callers catch it.
    /// </summary>
    public static async Task<Manifest> FetchManifestAsync(CancellationToken ct) =>
        await Http.GetFromJsonAsync<Manifest>(ManifestUri, Json, ct) ?? throw new InvalidDataException("пустой манифест");

    /// <summary>
    /// Progress has two phases, checking and then downloading, and each phase runs its percent from
    /// 0 by bytes. Cancellation is checked before each file or pack and is passed into every read
    /// and write.
    /// </summary>
    public async Task SyncAsync(Manifest manifest, bool full, IProgress<SyncProgress> progress, CancellationToken ct)
    {
        var state = LoadState();
        Directory.CreateDirectory(_mods);

        // Паки, которых сервер больше не раздаёт, удаляем; чужие папки в mods не трогаем.
        foreach (var name in state.Keys.Except(manifest.Packs.Select(p => p.Name)).ToList())
        {
            DeleteDir(Path.Combine(_mods, name));
            state.Remove(name);
            // State is saved after each removal, so the file matches the disk if a later step
            // throws.
            SaveState(state);
        }

        // Качаем пак, которого нет в состоянии, с другим хешем или с удалённой папкой.
        var fetch = manifest.Packs.Where(p => !state.TryGetValue(p.Name, out var s)
            || !s.Sha256.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(Path.Combine(_mods, p.Name))).ToList();
        if (full)
        {
            // Полная проверка: каждый записанный файл хешируется заново.
            var check = manifest.Packs.Except(fetch).ToList();
            // Only files that still exist count toward the total, so missing files add no bytes. A
            // pack that fails the check breaks out early, so this phase may stop short of 100.
            long total = check.SelectMany(p => state[p.Name].Files.Keys.Select(f => new FileInfo(Path.Combine(_mods, p.Name, f))))
                .Where(f => f.Exists).Sum(f => f.Length), done = 0;
            foreach (var pack in check)
                foreach (var (rel, sha) in state[pack.Name].Files)
                {
                    ct.ThrowIfCancellationRequested();
                    progress.Report(new("Проверяем файлы", pack.Name, Percent(done, total), ""));
                    var file = new FileInfo(Path.Combine(_mods, pack.Name, rel));
                    // Both hashes come from HashFile in lowercase, so a plain comparison is
                    // enough. The break adds a damaged pack to fetch once, and its remaining files
                    // go unchecked.
                    if (!file.Exists || HashFile(file.FullName) != sha) { fetch.Add(pack); break; }
                    done += file.Length;
                }
        }

        // need comes from the manifest sizes and got from the bytes actually read; Percent caps
        // the result at 100 if a server sends more bytes than it declared.
        long need = fetch.Sum(p => p.Size), got = 0;
        var buffer = new byte[81920];
        foreach (var pack in fetch)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new("Скачиваем моды", pack.Name, Percent(got, need), ""));
            // The temp name takes the pack name plus a 32-digit GUID, so it never reuses a
            // leftover file; the finally block deletes it on success, failure or cancellation.
            var tmp = Path.Combine(gameDataDir, $"{pack.Name}.{Guid.NewGuid():N}.download");
            try
            {
                using (var response = await Http.GetAsync(new Uri(ManifestUri, pack.Url), HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    await using var from = await response.Content.ReadAsStreamAsync(ct);
                    await using var to = File.Create(tmp);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var clock = Stopwatch.StartNew();
                    // mark is the byte count at the start of the current speed window.
                    long mark = got;
                    int n;
                    while ((n = await from.ReadAsync(buffer, ct)) > 0)
                    {
                        await to.WriteAsync(buffer.AsMemory(0, n), ct);
                        sha.AppendData(buffer, 0, n);
                        got += n;
                        // Reports come at most about every 250 ms. If 524288 bytes arrive in 0.25
                        // s, the speed is 524288 / 0.25 / 1048576, shown as "2,0 МБ/с".
                        if (clock.ElapsedMilliseconds < 250) continue;
                        var speed = ((got - mark) / clock.Elapsed.TotalSeconds / 1048576).ToString("0.0", Comma) + " МБ/с";
                        progress.Report(new("Скачиваем моды", pack.Name, Percent(got, need), speed));
                        clock.Restart();
                        mark = got;
                    }
                    // Битый или подменённый пак не ставим.
                    if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(pack.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"{pack.Name}: sha256 не совпадает с манифестом");
                }
                // The using block has already closed the temp file. The old folder is removed
                // first, so files the new pack no longer has disappear and the extraction finds no
                // existing files in its way.
                var target = Path.Combine(_mods, pack.Name);
                DeleteDir(target);
                ZipFile.ExtractToDirectory(tmp, target);
                // Relative paths are keyed with the platform separator, and the hashes are taken
                // from the extracted files so that a later full check can compare them.
                state[pack.Name] = new PackState
                {
                    Sha256 = pack.Sha256,
                    Files = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
                        .ToDictionary(f => Path.GetRelativePath(target, f), HashFile),
                };
                SaveState(state);
                Log.Write($"sync: {pack.Name} установлен");
            }
            finally { File.Delete(tmp); }
        }
        // The final report always says 100, even when nothing was fetched.
        progress.Report(new("Моды совпадают с сервером", "", 100, ""));
    }

    /// <summary>
    /// An empty phase counts as finished. With done 50 and total 200 the result is 25.
    /// </summary>
    static double Percent(long done, long total) => total == 0 ? 100 : Math.Min(100, done * 100.0 / total);

    static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex matches what the state stores; the archive comparison above ignores case
        // because the manifest may use either case.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    static void DeleteDir(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    // Что стоит в mods: sha256 пака и каждого распакованного файла.
    sealed class PackState
    {
        public string Sha256 { get; set; } = "";
        public Dictionary<string, string> Files { get; set; } = [];
    }

    /// <summary>
    /// With no state file, or a file holding JSON null, the state is empty: every pack gets
    /// downloaded and nothing is deleted.
    /// </summary>
    Dictionary<string, PackState> LoadState() =>
        File.Exists(_stateFile) ? JsonSerializer.Deserialize<Dictionary<string, PackState>>(File.ReadAllText(_stateFile), Json) ?? [] : [];

    /// <summary>
    /// The whole state is rewritten on every call.
    /// </summary>
    void SaveState(Dictionary<string, PackState> state) => File.WriteAllText(_stateFile, JsonSerializer.Serialize(state, Json));
}
