/*
 * Types that the mod server's manifest JSON deserializes into: the client build, the game server
 * address, JVM options, Java agent paths, the packs to install and the news items. Every string
 * and list property starts non-null, so a key missing from the JSON leaves an empty value rather
 * than null.
 */
namespace Quanonex.Launcher.Core;

/// <summary>
/// The mod server's manifest (JSON, camelCase keys). Pack URLs are relative to the manifest's URL.
/// </summary>
public sealed class Manifest
{
    public string Version { get; set; } = ""; // yyyyMMdd-HHmmss
    /// <summary>
    /// Stays null when the server does not name a client build.
    /// </summary>
    public string? ClientBuild { get; set; }
    public ServerInfo Server { get; set; } = new();
    public JvmInfo Jvm { get; set; } = new();
    public List<string> JavaAgents { get; set; } = [];
    public List<ModPack> Packs { get; set; } = [];
    public List<NewsItem> News { get; set; } = [];

    /// <summary>
    /// Sum of the Size of every listed pack. With no packs it is 0.
    /// </summary>
    public long TotalBytes => Packs.Sum(p => p.Size);
}

public sealed class ServerInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool PasswordRequired { get; set; }
}

public sealed class JvmInfo
{
    public string Gc { get; set; } = "";
}

public sealed class ModPack
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class NewsItem
{
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
