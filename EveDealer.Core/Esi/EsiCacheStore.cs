using System.Security.Cryptography;
using System.Text;
using EveDealer.Core.Util;

namespace EveDealer.Core.Esi;

/// <summary>一条缓存的 ESI 响应。</summary>
public sealed record EsiCacheEntry(string Body, string? ETag, DateTimeOffset ExpiresUtc, int Pages);

/// <summary>ESI 响应缓存。</summary>
public interface IEsiCacheStore
{
    long SizeBytes { get; }
    void Clear();
    EsiCacheEntry? TryGet(string key);
    void Put(string key, EsiCacheEntry entry);
}

/// <summary>磁盘缓存：每个请求键一个文件（文件名为键的 SHA-256）。</summary>
public sealed class FileEsiCacheStore(string dir) : IEsiCacheStore
{
    public long SizeBytes
    {
        get
        {
            try { return Directory.Exists(dir) ? Directory.EnumerateFiles(dir).Sum(f => new FileInfo(f).Length) : 0; }
            catch { return 0; }
        }
    }

    public void Clear()
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            try { File.Delete(file); }
            catch (Exception ex) { EveLog.Warn("删除缓存文件失败：" + ex.Message); }
        }
    }

    public EsiCacheEntry? TryGet(string key)
    {
        try
        {
            var path = PathOf(key);
            return File.Exists(path) ? EsiJson.Deserialize<EsiCacheEntry>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public void Put(string key, EsiCacheEntry entry)
    {
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(PathOf(key), EsiJson.Serialize(entry));
        }
        catch (Exception ex)
        {
            EveLog.Debug("写入 ESI 缓存失败：" + ex.Message);
        }
    }

    private string PathOf(string key)
        => Path.Combine(dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".json");
}
