/*
 * Builds every on-disk location under a per-user local application data folder. Getters recompute
 * paths from Root on each call, and per-server paths append the server id, so the two servers
 * never share a cache directory or a type index file.
 */
namespace EveDealer.Core.Util;

/// <summary>应用数据目录。</summary>
public static class AppPaths
{
    /// <summary>%LOCALAPPDATA%\EVE_Dealer</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EVE_Dealer");

    public static string ConfigFile => Path.Combine(Root, "config.json");

    public static string AuthDir => Path.Combine(Root, "auth");
    public static string TokenFile => Path.Combine(AuthDir, "tokens.json");

    public static string SdeDir => Path.Combine(Root, "sde");
    public static string SdePackFile => Path.Combine(SdeDir, "sde.edpack");
    public static string SdeRawDir => Path.Combine(SdeDir, "raw");
    public static string SdeMetaFile => Path.Combine(SdeDir, "sde.meta.json");

    public static string CacheRoot => Path.Combine(Root, "cache");

    /// <summary>每个服务器一份独立 ESI 缓存目录，避免两边响应互相覆盖。</summary>
    public static string GetEsiCacheDir(string serverId) => Path.Combine(CacheRoot, "esi", serverId);

    /// <summary>本地化物品名映射表（按服务器区分）。</summary>
    public static string GetTypeIndexFile(string serverId) => Path.Combine(SdeDir, $"types.{serverId}.json");

    public static string LogsDir => Path.Combine(Root, "logs");

    /// <summary>
    /// Creates every fixed directory. CreateDirectory does nothing for directories that already
    /// exist, so repeated calls are harmless; the context constructor and the first log write both
    /// call it. Per-server ESI cache directories are not created here.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(AuthDir);
        Directory.CreateDirectory(SdeDir);
        Directory.CreateDirectory(SdeRawDir);
        Directory.CreateDirectory(CacheRoot);
        Directory.CreateDirectory(LogsDir);
    }
}
