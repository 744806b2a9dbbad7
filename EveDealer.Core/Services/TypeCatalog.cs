/*
 * Resolves type IDs to display names and search results, putting localized names from ESI in front
 * of the SDE names. Localized names come from a JSON cache file read at construction, or from
 * SyncLocalizedNamesAsync. That method lists type IDs, resolves names in batches, merges them with
 * the previous set, rewrites the cache and invalidates the search indexes. Search lazily builds
 * two sorted arrays under a shared lock, one by display name and one by English name, and combines
 * an exact ID hit, binary-search prefix hits and a linear substring scan. ValuationLine holds
 * per-item prices and reprocessing totals and derives a recommendation from them.
 */
using System.Text.Json.Serialization;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

public sealed record TypeSyncProgress(string Stage, int Done, int Total)
{
    /// <summary>
    /// A Total of zero or less yields 0, and the ratio is clamped to 0..1; Done 3 of Total 4 gives
    /// 0.75, and Done 5 of Total 4 gives 1.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(Done / (double)Total, 0, 1);
}

public sealed class TypeCatalog
{
    /// <summary>
    /// _sde and _esi are null only on the test-injection constructor, and Data prefers
    /// _injectedData when it is set.
    /// </summary>
    private readonly SdeRepository? _sde;
    private readonly EsiClient? _esi;
    private readonly SdeData? _injectedData;
    private readonly string _cacheFile;
    /// <summary>
    /// A null index means it must be rebuilt on the next search; InvalidateIndex resets both
    /// indexes together.
    /// </summary>
    private CatalogEntry[]? _index;
    private CatalogEntry[]? _englishIndex;
    /// <summary>
    /// The sync replaces this whole dictionary instead of mutating it, so a concurrent reader sees
    /// either the old set or the new set.
    /// </summary>
    private Dictionary<int, string> _localized = [];
    /// <summary>
    /// The lock guards only the index builds and invalidation; _localized is read and written
    /// without it.
    /// </summary>
    private readonly object _gate = new();

    public TypeCatalog(SdeRepository sde, EsiClient esi, string? cacheFile = null)
    {
        _sde = sde;
        _esi = esi;
        // The default path is keyed by the ESI profile id, so each server profile keeps its own
        // cache file.
        _cacheFile = cacheFile ?? AppPaths.GetTypeIndexFile(esi.Profile.Id);
        // Runs synchronously in the constructor; any read or parse failure is only logged and
        // leaves the catalog with no localized names.
        LoadCachedLocalized();
    }

    /// <summary>仅供测试注入。</summary>
    internal TypeCatalog(SdeData data, IReadOnlyDictionary<int, string>? localizedNames = null)
    {
        _injectedData = data;
        _localized = localizedNames == null ? [] : new Dictionary<int, string>(localizedNames);
        _cacheFile = string.Empty;
        // A test instance given names counts as synced now, so HasLocalizedNames and
        // LocalizedSyncedUtc agree.
        if (_localized.Count > 0) LocalizedSyncedUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>SDE 是否已经就绪；未就绪时所有查询都返回“未知物品”。</summary>
    private SdeData? Data => _injectedData ?? _sde?.Data;
    public int LocalizedNameCount => _localized.Count;
    public DateTimeOffset? LocalizedSyncedUtc { get; private set; }
    public bool HasLocalizedNames => _localized.Count > 0;

    private void LoadCachedLocalized()
    {
        try
        {
            if (!File.Exists(_cacheFile)) return;
            var file = EsiJson.Deserialize<LocalizedFile>(File.ReadAllText(_cacheFile));
            // A missing, null or empty file keeps _localized empty and LocalizedSyncedUtc null.
            if (file == null || file.Names.Count == 0) return;
            _localized = file.Names;
            LocalizedSyncedUtc = file.SyncedUtc;
            EveLog.Info($"已载入本地化物品名 {_localized.Count:N0} 条（同步于 {file.SyncedUtc.ToLocalTime():yyyy-MM-dd HH:mm}）");
        }
        catch (Exception ex) { EveLog.Warn("读取本地化物品名失败：" + ex.Message); }
    }

    /// <summary>
    /// 从 ESI 拉取**当前服务器语言**的全部物品名（中文服务器得到中文名）。
    /// 这一步与精炼价格是两件事：价格必须按英文名匹配 SDE，中文名只用于显示，
    /// 因此单独缓存，绝不覆盖 SDE 原始数据。
    /// </summary>
    public async Task<int> SyncLocalizedNamesAsync(IProgress<TypeSyncProgress>? progress = null, CancellationToken ct = default)
    {
        // Both guards run before any network call: the instance must come from the public
        // constructor, and the SDE must be loaded, because the final log compares against it.
        if (_sde == null || _esi == null) throw new InvalidOperationException("该 TypeCatalog 实例是测试注入构造的，不支持联网同步物品名。");
        if (!_sde.IsReady || Data == null) throw new InvalidOperationException("静态数据（SDE）尚未就绪，无法同步物品名。");

        progress?.Report(new TypeSyncProgress("获取物品列表", 0, 1));
        // Set from the paging callback only so the log line can report the page count.
        var pages = 0;
        var ids = await _esi.GetPagedAsync<int>("/universe/types/",
            new EsiRequestOptions { CacheTtl = TimeSpan.FromHours(6) },
            onPage: (page, total) => { pages = total; progress?.Report(new TypeSyncProgress("获取物品列表", page, total)); }, ct: ct).ConfigureAwait(false);
        if (ids.Count == 0) throw new InvalidOperationException("ESI 没有返回任何物品 ID。");

        // Non-positive IDs are dropped and duplicates removed before batching.
        var distinct = ids.Where(id => id > 0).Distinct().ToList();
        EveLog.Info($"ESI 返回物品 {distinct.Count:N0} 个（{pages} 页），开始拉取本地化名称…");

        var names = new Dictionary<int, string>(distinct.Count);
        const int BatchSize = 1000; // ESI 单次上限
        // Ceiling division; for example, 2500 IDs give (2500 + 999) / 1000 = 3 batches of 1000,
        // 1000 and 500.
        var batches = (distinct.Count + BatchSize - 1) / BatchSize;
        for (var b = 0; b < batches; b++)
        {
            // Cancellation is checked between batches; the catch below excludes
            // OperationCanceledException, so cancellation propagates while any other batch failure
            // is logged and that batch is skipped.
            ct.ThrowIfCancellationRequested();
            var batch = distinct.Skip(b * BatchSize).Take(BatchSize).ToList();
            try
            {
                var resolved = await _esi.PostAsync<List<EsiName>>("/universe/names/", batch,
                    new EsiRequestOptions { SuppressLanguage = true, CacheTtl = TimeSpan.FromHours(12) }, ct).ConfigureAwait(false);
                // Entries with a non-positive id or a blank name are ignored; a repeated id keeps
                // the last name seen.
                if (resolved != null)
                    foreach (var n in resolved)
                        if (n.Id > 0 && !string.IsNullOrWhiteSpace(n.Name)) names[(int)n.Id] = n.Name!;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EveLog.Warn($"第 {b + 1}/{batches} 批名称解析失败：{ex.Message}");
            }
            progress?.Report(new TypeSyncProgress("解析本地化名称", b + 1, batches));
        }

        // If every batch failed, the old names, indexes and cache file stay as they were.
        if (names.Count == 0) throw new InvalidOperationException("ESI 未能解析出任何物品名称，请稍后重试。");
        // IDs of failed batches keep the names from the previous sync.
        foreach (var (id, old) in _localized) names.TryAdd(id, old);

        // The new set is swapped in before invalidating, so the next index build uses it.
        _localized = names;
        LocalizedSyncedUtc = DateTimeOffset.UtcNow;
        InvalidateIndex();

        try
        {
            // A failed write is only logged; the in-memory names are already updated and are used
            // until restart.
            File.WriteAllText(_cacheFile, EsiJson.SerializePretty(new LocalizedFile
            {
                ServerId = _esi.Profile.Id,
                SyncedUtc = LocalizedSyncedUtc.Value,
                Names = names
            }));
        }
        catch (Exception ex) { EveLog.Warn("保存本地化物品名失败：" + ex.Message); }

        // Counts names that differ from the SDE name, for the log only.
        var changed = names.Count(kv => Data.Types.TryGetValue(kv.Key, out var t) && !string.Equals(t.Name, kv.Value, StringComparison.Ordinal));
        EveLog.Info($"本地化物品名同步完成：{names.Count:N0} 条，其中 {changed:N0} 条与 SDE 英文名不同。");
        // The count includes names carried over from the previous sync.
        return names.Count;
    }

    /// <summary>优先返回本地化名称（中文服务器），否则回退到 SDE 英文名。只用于显示。</summary>
    public string NameOf(int typeId)
        => _localized.TryGetValue(typeId, out var name) ? name : Data?.TypeName(typeId) ?? $"未知物品 #{typeId}";

    public IReadOnlyList<TypeSearchResult> Search(string query, int limit = 50, bool publishedOnly = true)
    {
        var data = Data;
        // No SDE or a blank query gives an empty list instead of an error.
        if (data == null || string.IsNullOrWhiteSpace(query)) return Array.Empty<TypeSearchResult>();
        var q = query.Trim();
        var index = EnsureIndex(data);          // 按**显示名**（本地化优先）排序 → 中文查询走这里
        var englishIndex = EnsureEnglishIndex(data);

        var matches = new List<CatalogEntry>(limit);
        var seen = new HashSet<int>();

        // TypeId 精确命中优先
        if (int.TryParse(q, out var exactId) && data.Types.TryGetValue(exactId, out var byId))
        {
            // An exact ID hit is added even when publishedOnly is set and the type is unpublished.
            matches.Add(ToEntry(byId));
            seen.Add(exactId);
        }

        // ① 本地化名（中文服务器）按前缀匹配
        AddPrefixMatches(index, q, e => e.Name, publishedOnly, seen, matches, limit);
        // ② 英文名**始终**也参与（物品详情页同时显示中英文，不能因为已有中文名就搜不到英文名）
        AddPrefixMatches(englishIndex, q, e => e.EnglishName, publishedOnly, seen, matches, limit);

        // ③ 子串匹配：线性扫描全部物品
        if (matches.Count < limit)
        {
            // Scans the display index, which holds every type, and tests both names; the seen set
            // keeps earlier prefix hits from being added twice.
            foreach (var e in index)
            {
                if (matches.Count >= limit) break;
                if (publishedOnly && !e.Published) continue;
                if ((e.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                     e.EnglishName.Contains(q, StringComparison.OrdinalIgnoreCase)) &&
                    seen.Add(e.TypeId)) matches.Add(e);
            }
        }

        // Ranking puts entries with a prefix match on either name first, then published ones, then
        // shorter names. For example, for query "34" the ID hit for type 34 ranks below any name
        // starting with "34" unless its own name does too.
        return matches
            .OrderByDescending(e => Matches(e, q))
            .ThenByDescending(e => e.Published)
            .ThenBy(e => Math.Min(e.Name.Length, e.EnglishName.Length))
            .Take(limit)
            .Select(e => DescribeEntry(data, e))
            .ToList();
    }

    /// <summary>把按 key 升序排列的索引里以 q（大小写不敏感）开头的条目追加进结果。</summary>
    private static void AddPrefixMatches(CatalogEntry[] index, string q, Func<CatalogEntry, string> keyOf,
        bool publishedOnly, HashSet<int> seen, List<CatalogEntry> matches, int limit)
    {
        // Starts at the first key not below q; the loop can stop at the first key without the
        // prefix because the array is sorted with the same case-insensitive comparison.
        for (var i = LowerBound(index, q, keyOf); i < index.Length && matches.Count < limit; i++)
        {
            var e = index[i];
            if (!keyOf(e).StartsWith(q, StringComparison.OrdinalIgnoreCase)) break;
            if (publishedOnly && !e.Published) continue;
            if (seen.Add(e.TypeId)) matches.Add(e);
        }
    }

    public TypeSearchResult? Describe(int typeId)
    {
        var data = Data;
        // Returns null for an unknown type or when no SDE is loaded.
        return data != null && data.Types.TryGetValue(typeId, out var t) ? DescribeEntry(data, ToEntry(t)) : null;
    }

    /// <summary>
    /// The English name is passed only when it differs from the display name; otherwise null is
    /// passed.
    /// </summary>
    private TypeSearchResult DescribeEntry(SdeData data, CatalogEntry e)
        => new(e.TypeId, e.Name, data.GroupName(e.GroupId), data.CategoryName(e.CategoryId),
            data.MarketGroupPath(e.MarketGroupId), e.Volume, e.PackagedVolume, e.PortionSize, e.Published,
            e.MarketGroupId, e.HasDistinctEnglish ? e.EnglishName : null);

    /// <summary>本地化名称同步完成后调用，强制下次搜索重建索引。</summary>
    public void InvalidateIndex() { lock (_gate) { _index = null; _englishIndex = null; } }

    private static CatalogEntry ToEntry(SdeType t, string displayName) => new()
    {
        TypeId = t.TypeId,
        Name = displayName,
        EnglishName = t.Name,
        GroupId = t.GroupId,
        CategoryId = t.CategoryId,
        MarketGroupId = t.MarketGroupId,
        Volume = t.Volume,
        PackagedVolume = t.PackagedVolume,
        PortionSize = t.PortionSize,
        Published = t.Published
    };

    /// <summary>
    /// The display name goes through NameOf, so a localized name overrides the SDE name here.
    /// </summary>
    private CatalogEntry ToEntry(SdeType t) => ToEntry(t, NameOf(t.TypeId));

    private CatalogEntry[] EnsureIndex(SdeData data)
    {
        // Unlocked fast path; the second check under the lock stops two threads from both building
        // the index.
        if (_index != null) return _index;
        lock (_gate)
        {
            if (_index != null) return _index;
            var list = new List<CatalogEntry>(data.Types.Count);
            foreach (var t in data.Types.Values)
                list.Add(ToEntry(t));
            // Must use the same OrdinalIgnoreCase comparison as LowerBound, or the binary search
            // would start at the wrong position.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _index = list.ToArray();
            return _index;
        }
    }

    /// <summary>
    /// 按**英文名**排序的索引。物品详情页需要同时显示中英文（中文服务器更是如此），
    /// 而“显示名”索引里中文名排在前面，英文搜索此前会完全找不到物品。
    /// 按需构建：纯英文使用时不会额外占用内存与构建时间。
    /// </summary>
    private CatalogEntry[] EnsureEnglishIndex(SdeData data)
    {
        if (_englishIndex != null) return _englishIndex;
        lock (_gate)
        {
            if (_englishIndex != null) return _englishIndex;
            // Only entries whose English name differs from the display name go here. The others
            // are already reachable through the display index, which is read under the same lock
            // so an invalidation cannot slip in between.
            var list = EnsureIndex(data).Where(e => e.HasDistinctEnglish).ToList();
            // Sorted by English name with the comparison LowerBound uses, so prefix search over
            // EnglishName works.
            list.Sort((a, b) => string.Compare(a.EnglishName, b.EnglishName, StringComparison.OrdinalIgnoreCase));
            _englishIndex = list.ToArray();
            return _englishIndex;
        }
    }

    /// <summary>二分查找：第一个 key &gt;= q 的位置。用于前缀搜索，避免全表扫描。</summary>
    private static int LowerBound(CatalogEntry[] sorted, string key, Func<CatalogEntry, string> keyOf)
    {
        // The search returns a position in 0..Length; Length means every key is below q.
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            // Computes the midpoint without overflowing lo + hi. For keys [a, b, b, c] and key b,
            // the search narrows to position 1, the first b.
            var mid = lo + ((hi - lo) >> 1);
            if (string.Compare(keyOf(sorted[mid]), key, StringComparison.OrdinalIgnoreCase) < 0) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Both return false when no SDE is loaded.
    /// </summary>
    public bool HasBlueprint(int typeId) => Data?.GetBlueprintForProduct(typeId) != null;
    public bool CanReprocess(int typeId) => Data?.CanReprocess(typeId) ?? false;

    /// <summary>
    /// Used only for ordering results; it does not filter them.
    /// </summary>
    private static bool Matches(CatalogEntry e, string q)
        => e.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) || e.EnglishName.StartsWith(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ESI 本地化物品名缓存。带服务器标识，切换账号/服务器时会被重新拉取，
    /// 避免把另一个服务器的名称误用于当前查询。
    /// </summary>
    private sealed class LocalizedFile
    {
        [JsonPropertyName("server_id")] public string ServerId { get; set; } = string.Empty;
        [JsonPropertyName("synced_utc")] public DateTimeOffset SyncedUtc { get; set; }
        [JsonPropertyName("names")] public Dictionary<int, string> Names { get; set; } = [];
    }

    private sealed class CatalogEntry
    {
        public int TypeId;
        /// <summary>显示名：本地化名称优先（中文服务器），回退英文名。</summary>
        public string Name = string.Empty;
        public string EnglishName = string.Empty;
        public int GroupId;
        public int CategoryId;
        public int? MarketGroupId;
        public double Volume;
        public double PackagedVolume;
        /// <summary>
        /// Defaults to 1 when the SDE value is not copied in.
        /// </summary>
        public int PortionSize = 1;
        public bool Published;

        /// <summary>本地化名称与英文名不同时才返回 EnglishName，否则前端会显示两次同一个名字。</summary>
        public bool HasDistinctEnglish => !string.Equals(Name, EnglishName, StringComparison.Ordinal);
    }
}

public sealed record ReprocessLine(int TypeId, string Name, long Quantity, double UnitPrice, double TotalPrice);

/// <summary>
/// Each total is computed from its unit value times Quantity, so only unit values and Quantity need
/// to be set.
/// </summary>
public sealed class ValuationLine
{
    public int TypeId { get; init; }
    public string Name { get; set; } = string.Empty;
    public long Quantity { get; set; }
    public double UnitSell { get; set; }
    public double UnitBuy { get; set; }
    public double UnitAverage { get; set; }
    public double TotalSell => UnitSell * Quantity;
    public double TotalBuy => UnitBuy * Quantity;
    public double TotalAverage => UnitAverage * Quantity;
    public double UnitVolume { get; set; }
    public double TotalVolume => UnitVolume * Quantity;

    public bool CanReprocess { get; set; }
    public long Portions { get; set; }
    public int PortionSize { get; set; } = 1;
    public double ReprocessGross { get; set; }
    public double ReprocessNet { get; set; }
    /// <summary>
    /// A positive value means the net reprocessing value beats selling the whole quantity at the
    /// buy price.
    /// </summary>
    public double RefineGain => ReprocessNet - TotalBuy;
    public List<ReprocessLine> ReprocessOutputs { get; set; } = [];

    public string Recommendation
    {
        get
        {
            if (!CanReprocess) return "不可精炼";
            var gain = RefineGain;
            // The gain must exceed 2% of TotalBuy. For example, with TotalBuy 1000 and net 1030
            // the gain is 30 (3%), giving 精炼更划算, while net 1010 (1%) falls through to 两者接近. A
            // positive gain with TotalBuy 0 also gives 两者接近.
            if (gain > 0 && TotalBuy > 0 && gain / Math.Max(1, TotalBuy) > 0.02) return "精炼更划算";
            if (gain < 0) return "直接卖更划算";
            return "两者接近";
        }
    }
}
