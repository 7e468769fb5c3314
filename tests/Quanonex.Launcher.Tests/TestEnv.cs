/*
 * Test fixture giving each test its own temp folder, an HTTP server on a loopback port and a copy
 * of the Steam tree from stubs/steam. It points the launcher at them through XDG_DATA_HOME and
 * QUANONEX_MANIFEST_URL. Both variables are process-wide, so the assembly attribute turns off
 * parallel tests. Pack builds zips under Served/packs, and ServeManifest writes the manifest.json
 * that the server returns.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Quanonex.Launcher.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quanonex.Launcher.Tests;

// One test's world: its own launcher folder (XDG_DATA_HOME), a data folder, a copy of the stand-in
// game, and a mod server on a loopback port that serves files from Served and records the paths asked.
sealed class TestEnv : IDisposable
{
    /// <summary>
    /// Each TestEnv gets a fresh, uniquely named temp folder, deleted again in Dispose.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("quanonex-test-").FullName;
    public string Data => Path.Combine(Dir, "data");
    public string Mods => Path.Combine(Data, "mods");
    public string Served => Path.Combine(Dir, "served");
    /// <summary>
    /// Paths requested from the server, in arrival order; additions are made under a lock on this
    /// list.
    /// </summary>
    public readonly List<string> Requests = [];
    readonly HttpListener _listener = new();

    public TestEnv()
    {
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, and Paths reads it on each access,
        // so launcher settings and logs land inside this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "appdata"));
        Directory.CreateDirectory(Path.Combine(Served, "packs"));
        // Binding port 0 lets the OS choose a free port, which is released at once for
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Environment.SetEnvironmentVariable("QUANONEX_MANIFEST_URL", $"http://127.0.0.1:{port}/manifest.json");
        // The serve loop runs unawaited for the lifetime of the fixture.
        _ = Serve();
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            // A request for "/packs/Winter.zip" maps to Served/packs/Winter.zip; any path without
            // a file gets 404 and an empty body.
            var file = Path.Combine(Served, path.TrimStart('/'));
            if (File.Exists(file)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    // A pack zip under Served/packs, described as the manifest lists it.
    public ModPack Pack(string name, params (string Path, string Text)[] files)
    {
        var zip = Path.Combine(Served, "packs", name + ".zip");
        // Removing the old zip lets the same name be built again with new contents, as the Winter
        // v1 and v2 test does; Create mode writes to a fresh file.
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(path).Open())) writer.Write(text);
        var bytes = File.ReadAllBytes(zip);
        // Url is relative to the manifest; Sha256 is the lowercase hash of the zip bytes and Size
        // is their count, as ModSync checks them.
        return new ModPack { Name = name, Url = "packs/" + name + ".zip", Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Size = bytes.Length };
    }

    public void ServeManifest(params ModPack[] packs) => Serve(new Manifest
    {
        Version = "20261201-183000",
        Server = new ServerInfo { Host = "127.0.0.1", Port = 16261, PasswordRequired = true },
        Jvm = new JvmInfo { Gc = "-XX:+UseZGC" },
        JavaAgents = ["ZombieBuddy/agent.jar"],
        Packs = [.. packs],
    });

    public void Serve(Manifest manifest) =>
        File.WriteAllText(Path.Combine(Served, "manifest.json"), JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web));

    // A copy of stubs/steam, so the stand-in client and the appmanifest are changed here only.
    public string Game()
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "steam"))) stubs = Path.GetDirectoryName(stubs)!;
        var from = Path.Combine(stubs, "stubs", "steam");
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(Dir, "steam", Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to, overwrite: true);
        }
        // The game folder inside the copy; the appmanifest sits two levels up, under
        // steam/steamapps.
        return Path.Combine(Dir, "steam", "steamapps", "common", "ProjectZomboid");
    }

    public void Dispose()
    {
        _listener.Close();
        // An IOException while deleting leaves the temp folder behind instead of failing the test.
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
