/*
 * Manages the in-memory SdeData. It first tries the compact pack written by SdePack. Failing that,
 * it downloads each table dump from BaseUrl into RawDir, decompresses them into memory, passes the
 * text to SdeBuilder.Build, and saves the result as a pack plus a JSON meta file. EnsureAsync runs
 * callers one at a time through a single-slot semaphore, so concurrent requests do not download or
 * build twice. Ready is raised whenever data is loaded or built. The remaining members report disk
 * usage, read the meta file, delete local files and query the source's Last-Modified date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EveDealer.Core.Esi;
using EveDealer.Core.Util;

namespace EveDealer.Core.Sde;

/// <summary>
/// 负责把“内置 SDE”的生命周期管起来：下载 gz → 构建 → 打成紧凑缓存 → 之后按需加载。
///
/// 目录约定（位于 AppPaths.SdeDir）：
///   raw/*.sql.gz   官方 dump（随时可删、随时重下）
///   sde.edpack     构建好的紧凑缓存（GZip(二进制)），v-bump 时整体失效重建
///   sde.meta.json  来源 / 下载时间 / 体积，用于展示
/// </summary>
public sealed class SdeRepository
{
    public SdeRepository(string? baseUrl = null, string? sdeDir = null)
    {
        // Table URLs are formed as BaseUrl + file name with no separator added, so BaseUrl has to
        // end with one.
        BaseUrl = baseUrl ?? SdeTables.DefaultBaseUrl;
        SdeDir = sdeDir ?? AppPaths.SdeDir;
        RawDir = Path.Combine(SdeDir, "raw");
        PackPath = Path.Combine(SdeDir, "sde.edpack");
        MetaPath = Path.Combine(SdeDir, "sde.meta.json");
    }

    public string BaseUrl { get; }
    public string SdeDir { get; }
    public string RawDir { get; }
    public string PackPath { get; }
    public string MetaPath { get; }

    /// <summary>
    /// Set by TryLoadFromPack, EnsureAsync and BuildFromRawAsync, and cleared by ClearLocalData;
    /// only the EnsureAsync path holds _gate while doing so.
    /// </summary>
    private SdeData? _data;
    public SdeData? Data => _data;
    public bool IsReady => _data is not null;

    /// <summary>SDE 就绪（含首次加载完成）时触发一次。订阅方用来有计划地回填需要 SDE 的面板。</summary>
    public event Action<SdeData>? Ready;

    /// <summary>
    /// A single static client is shared by every repository instance for downloads and HEAD checks.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// One-slot semaphore; it is not re-entrant, so code running inside EnsureAsync must not await
    /// EnsureAsync again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("EVE_Dealer/0.1 (+SDE bootstrap)");
        c.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
        return c;
    }

    // ---------------------------------------------------------------- 加载

    /// <summary>仅从缓存读，不联网。成果是同步 API（Reactions/Naming 直接读静态索引）用它。</summary>
    public SdeData? TryLoadFromPack()
    {
        var data = SdePack.TryLoad(PackPath);
        if (data is not null)
        {
            _data = data;
            EveLog.Info($"已从缓存加载 SDE：物品 {data.Types.Count:N0}，蓝图 {data.Blueprints.Count:N0}");
            // Handlers run synchronously on the caller's thread, without the gate.
            Ready?.Invoke(data);
        }
        return data;
    }

    /// <summary>
    /// 确保 SDE 可用。优先用缓存（秒级）；没有缓存才下载 + 构建。
    /// forceDownload 强制重下原始表；forceRebuild 强制重新构建（不重下）。
    /// </summary>
    public async Task<SdeData> EnsureAsync(
        IProgress<SdeProgress>? progress = null,
        bool forceRebuild = false,
        bool forceDownload = false,
        CancellationToken ct = default)
    {
        // Waiting honours ct, so a cancelled caller leaves without ever holding the gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Either force flag skips both the in-memory copy and the pack; forceRebuild alone
            // still reuses raw files already on disk.
            if (_data is not null && !forceRebuild && !forceDownload) return _data;

            if (!forceRebuild && !forceDownload)
            {
                var fromPack = SdePack.TryLoad(PackPath);
                if (fromPack is not null)
                {
                    _data = fromPack;
                    // Ready handlers run while the gate is still held.
                    Ready?.Invoke(fromPack);
                    return fromPack;
                }
            }

            return await BuildFromRawAsync(progress, forceDownload, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SdeData> BuildFromRawAsync(IProgress<SdeProgress>? progress, bool forceDownload, CancellationToken ct)
    {
        Directory.CreateDirectory(RawDir);

        // 1) 下载（已有的跳过）
        var tables = SdeTables.All;
        var dumps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Sums the compressed sizes of raw files on disk, whether already cached or just
        // downloaded; this total is only stored in the meta file.
        long totalBytes = 0;
        for (int i = 0; i < tables.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = tables[i];
            string path = Path.Combine(RawDir, spec.FileName);
            // A file at path is trusted as complete, because DownloadTableAsync only moves a
            // download there after it finishes.
            if (File.Exists(path) && !forceDownload)
            {
                totalBytes += new FileInfo(path).Length;
                progress?.Report(new SdeProgress("检查静态数据", i + 1, tables.Count, spec.Name + " 已缓存"));
                continue;
            }
            progress?.Report(new SdeProgress("下载静态数据", i, tables.Count, spec.Name + " · " + spec.Purpose));
            try
            {
                await DownloadTableAsync(spec, path, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!spec.Required)
            {
                EveLog.Warn($"可选表 {spec.Name} 下载失败，已跳过：{ex.Message}");
                continue;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"下载 SDE 表 {spec.Name}（{spec.Purpose}）失败：{ex.Message}\n" +
                                                    $"下载地址：{BaseUrl}{spec.FileName}\n" +
                                                    $"请检查网络，或在设置页把 SDE 源换成其它镜像后重试。", ex);
            }
            if (File.Exists(path)) totalBytes += new FileInfo(path).Length;
            progress?.Report(new SdeProgress("下载静态数据", i + 1, tables.Count, spec.Name));
        }

        // 2) 解压 + 解析（内存里）
        for (int i = 0; i < tables.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = tables[i];
            string path = Path.Combine(RawDir, spec.FileName);
            // Tables without a file, such as a skipped optional one, get no entry in dumps.
            if (!File.Exists(path)) continue;
            progress?.Report(new SdeProgress("解析静态数据", i, tables.Count, spec.Name));
            // Decompression runs on the thread pool; every table's full text stays in memory in
            // dumps until Build returns.
            string text = await Task.Run(() => ReadGzipText(path), ct).ConfigureAwait(false);
            dumps[spec.Name] = text;
        }

        // 3) 构建
        progress?.Report(new SdeProgress("构建索引", 0, 1, "正在组装物品与蓝图数据…"));
        var sw = Stopwatch.StartNew();
        // Build receives the dumps keyed by table Name (case-insensitive) plus the source URL,
        // with its messages sent to the info log.
        var data = await Task.Run(() => SdeBuilder.Build(dumps, BaseUrl, msg => EveLog.Info(msg)), ct).ConfigureAwait(false);
        sw.Stop();
        progress?.Report(new SdeProgress("保存缓存", 0, 1, $"构建耗时 {sw.Elapsed.TotalSeconds:0.0}s"));

        // 4) 落盘缓存
        try
        {
            SdePack.Save(data, PackPath);
            // TableCount counts only tables actually parsed, so skipped optional tables are left
            // out.
            File.WriteAllText(MetaPath, EsiJson.SerializePretty(new SdeMeta
            {
                DownloadedUtc = DateTimeOffset.UtcNow,
                SourceUrl = BaseUrl,
                TableCount = dumps.Count,
                TotalBytes = totalBytes,
            }));
            EveLog.Info($"SDE 缓存已写入 {PackPath}（{new FileInfo(PackPath).Length / 1024.0 / 1024.0:0.0} MB）");
        }
        catch (Exception ex)
        {
            EveLog.Warn($"写入 SDE 缓存失败（不影响本次使用）：{ex.Message}");
        }

        _data = data;
        progress?.Report(new SdeProgress("完成", 1, 1));
        Ready?.Invoke(data);
        return data;
    }

    private async Task DownloadTableAsync(SdeTableSpec spec, string targetPath, CancellationToken ct)
    {
        string url = BaseUrl + spec.FileName;
        string temp = targetPath + ".tmp";
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
            // Without a Content-Length header, expected stays 0 and the size check below is
            // skipped.
            long expected = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var dst = File.Create(temp))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    written += read;
                }
                // For example, a header of 1,000,000 bytes with a stream ending at 999,000 throws
                // here; the target file is untouched and the partial temp file stays behind.
                if (expected > 0 && written != expected)
                    throw new IOException($"下载不完整：期望 {expected} 字节，实际 {written} 字节");
            }
        }
        // Replacement happens only after the temp file is closed, so a forced re-download
        // overwrites the old dump only on success.
        if (File.Exists(targetPath)) File.Delete(targetPath);
        File.Move(temp, targetPath);
    }

    private static string ReadGzipText(string path)
    {
        using var fs = File.OpenRead(path);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var sr = new StreamReader(gz, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    // ---------------------------------------------------------------- 用户区域的管理操作（设置页）

    /// <summary>是否已有原始表（判断“更新 SDE”是只重建还是需要重下）。</summary>
    public bool HasRawDumps => File.Exists(Path.Combine(RawDir, "invTypes.sql.gz"));

    public long RawDumpBytes
    {
        get
        {
            try
            {
                // Any IO error while listing or measuring files is reported as 0 bytes.
                return Directory.Exists(RawDir)
                    ? Directory.EnumerateFiles(RawDir, "*.sql.gz").Sum(f => new FileInfo(f).Length) : 0;
            }
            catch { return 0; }
        }
    }

    public long PackBytes
    {
        get
        {
            try { return File.Exists(PackPath) ? new FileInfo(PackPath).Length : 0; }
            catch { return 0; }
        }
    }

    public SdeMeta? ReadMeta()
    {
        // Returns null both when the file is missing and when it cannot be read or parsed.
        try { return File.Exists(MetaPath) ? EsiJson.Deserialize<SdeMeta>(File.ReadAllText(MetaPath)) : null; }
        catch { return null; }
    }

    /// <summary>删除全部本地 SDE 数据（原始表 + 缓存）。删除全量数据功能用。</summary>
    public void ClearLocalData()
    {
        TryDelete(PackPath);
        TryDelete(MetaPath);
        // Failure to remove the raw directory is logged, not thrown, so the pack and meta
        // deletions above still count.
        try { if (Directory.Exists(RawDir)) Directory.Delete(RawDir, recursive: true); }
        catch (Exception ex) { EveLog.Warn("清理 SDE 原始数据失败：" + ex.Message); }
        // IsReady becomes false and no event is raised; SdeData references already handed out keep
        // working.
        _data = null;
        EveLog.Info("已清除本地 SDE 数据。");
    }

    /// <summary>对源站发一次 HEAD，看有没有更新（只看 Last-Modified，失败返回 null）。</summary>
    public async Task<DateTimeOffset?> CheckRemoteTimestampAsync(CancellationToken ct = default)
    {
        try
        {
            // Only the invTypes dump is queried, and its date stands for the whole source.
            using var req = new HttpRequestMessage(HttpMethod.Head, BaseUrl + "invTypes.sql.gz");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            // Null when the server sends no Last-Modified header.
            return resp.Content.Headers.LastModified;
        }
        catch (Exception ex) { EveLog.Warn("检查 SDE 更新失败：" + ex.Message); return null; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

/// <summary>
/// JSON record written once per successful build by BuildFromRawAsync and read back by ReadMeta;
/// TotalBytes is the compressed size of the raw dumps.
/// </summary>
public sealed class SdeMeta
{
    public DateTimeOffset DownloadedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SourceUrl { get; set; } = SdeTables.DefaultBaseUrl;
    public int TableCount { get; set; }
    public long TotalBytes { get; set; }
}
