/*
 * Reads the logged-in character's assets, orders, blueprints and wallet from ESI, and turns the
 * assets into an ISK valuation grouped by top-level location. SummarizeAsync runs the main path.
 * It fetches assets, resolves location names, totals quantities per type, and prices each type
 * from reference averages, optionally overriding the top N with hub quotes. It then walks each
 * asset up its container chain and groups the resulting lines by that location. When no character
 * id is passed, it comes from the SSO token, so those calls need a prior login.
 */
using System.Collections.Concurrent;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>
/// 资产评估：读取登录角色拥有的物品（ESI <c>/characters/{id}/assets/</c>）
/// 并换算成 ISK，按存放地点分组，同时提供蓝图（BPC / BPO）与个人订单的读取。
///
/// ESI 资产是递归的树：容器（集装箱、舰船机库、军舰舱室）里还装着物品，
/// 这些子物品的 <c>location_id</c> 指向容器而不是空间站。所以这里会先
/// 自底向上把每件物品回溯到顶层——空间站、结构或星系
/// ——然后再按地点分组，避免同一件货物被归错地方。
/// </summary>
public sealed class AssetService
{
    private readonly EsiClient _esi;
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;
    /// <summary>
    /// Collects every name resolved by ResolveLocationNamesAsync across calls; entries are
    /// overwritten on re-resolution and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> _locationNames = new();

    public AssetService(EsiClient esi, SdeRepository sde, MarketService market, TypeCatalog catalog)
    {
        _esi = esi;
        _sde = sde;
        _market = market;
        _catalog = catalog;
    }

    /// <summary>
    /// False when no token provider is configured at all.
    /// </summary>
    public bool IsLoggedIn => _esi.TokenProvider?.HasToken ?? false;

    private long RequireCharacterId()
    {
        // Only an EsiSsoClient holding a token yields an id; any other provider type throws here
        // even if it reports HasToken.
        if (_esi.TokenProvider is Esi.Auth.EsiSsoClient sso && sso.Token is { } token)
            return token.CharacterId;
        throw new InvalidOperationException("尚未登录角色。请先在「设置 / 角色登录」里完成 EVE SSO 授权。");
    }

    /// <summary>读取资产列表。<c>characterId</c> 为空时使用当前登录角色。</summary>
    public async Task<List<EsiCharacterAsset>> GetAssetsAsync(long? characterId = null, CancellationToken ct = default)
    {
        // An explicit id skips the login check entirely, so the request may still fail at the auth
        // layer.
        var id = characterId ?? RequireCharacterId();
        return await _esi.GetPagedAsync<EsiCharacterAsset>($"/characters/{id}/assets/",
            new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromMinutes(2) }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>读取正在挂售的个人订单。</summary>
    public async Task<List<EsiCharacterOrder>> GetOrdersAsync(long? characterId = null, CancellationToken ct = default)
    {
        var id = characterId ?? RequireCharacterId();
        // A null body from ESI becomes an empty list, so callers never see null.
        return await _esi.GetAsync<List<EsiCharacterOrder>>($"/characters/{id}/orders/",
            new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromMinutes(2) }, ct).ConfigureAwait(false) ?? [];
    }

    /// <summary>读取 BPC / BPO。</summary>
    public async Task<List<EsiBlueprint>> GetBlueprintsAsync(long? characterId = null, CancellationToken ct = default)
    {
        var id = characterId ?? RequireCharacterId();
        return await _esi.GetPagedAsync<EsiBlueprint>($"/characters/{id}/blueprints/",
            new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromMinutes(5) }, ct: ct).ConfigureAwait(false);
    }

    /// <summary>读取钱包余额（需要 esi-wallet.read_character_wallet.v1 权限）。</summary>
    public async Task<double?> GetWalletBalanceAsync(long? characterId = null, CancellationToken ct = default)
    {
        // Only EsiException is turned into a null balance; the InvalidOperationException from a
        // missing login still propagates.
        try
        {
            var id = characterId ?? RequireCharacterId();
            var wallet = await _esi.GetAsync<EsiWallet>($"/characters/{id}/wallet/",
                new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromMinutes(5) }, ct).ConfigureAwait(false);
            return wallet?.Balance;
        }
        catch (EsiException ex)
        {
            EveLog.Warn("读取钱包余额失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 汇总资产价值。
    /// <para>
    /// 先用市场参考价里的平均价给每种物品估价，无需额外的逐物品请求。
    /// </para>
    /// <para>
    /// <paramref name="precise"/> 为真时，在参考价之上再叠一遍 <paramref name="hub"/> 的精确报价：
    /// 对按「参考价 × 数量」排序的前 <paramref name="preciseTopN"/> 种物品
    /// 用买一（没有买单时用卖一）替换参考价。
    /// </para>
    /// <para>
    /// 最后把每件物品回溯到顶层地点，按地点分组汇总。
    /// </para>
    /// </summary>
    public async Task<AssetSummary> SummarizeAsync(
        TradeHub hub,
        bool precise = true,
        int preciseTopN = 250,
        long? characterId = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report("正在读取角色资产…");
        var assets = await GetAssetsAsync(characterId, ct).ConfigureAwait(false);
        // No assets means no name or price requests are made; the empty summary only carries the
        // hub name.
        if (assets.Count == 0)
            return AssetSummary.Empty with { HubName = hub.Name };

        progress?.Report($"已读取 {assets.Count:N0} 条资产，正在解析地点名称…");
        var locationNames = await ResolveLocationNamesAsync(assets, ct).ConfigureAwait(false);

        var quantityByType = new Dictionary<int, long>();
        foreach (var a in assets)
        {
            quantityByType.TryGetValue(a.TypeId, out var q);
            // Zero or negative quantities count as 1, so stacks of 5, 5 and 0 of one type total
            // 11.
            quantityByType[a.TypeId] = q + Math.Max(1, a.Quantity);
        }

        // 阶段 1：参考价（快速）
        progress?.Report($"共 {quantityByType.Count:N0} 种物品，正在取参考价…");
        var refPrices = await _market.GetReferencePricesAsync(false, ct).ConfigureAwait(false);
        var unitPrices = new Dictionary<int, double>(quantityByType.Count);
        foreach (var id in quantityByType.Keys)
        {
            // Types with no positive average price get no entry and are valued at 0 unless the
            // precise pass supplies a price.
            if (refPrices.TryGetValue(id, out var p) && p.AveragePrice.GetValueOrDefault() > 0)
                unitPrices[id] = p.AveragePrice.Value;
        }

        // 阶段 2：精确报价（覆盖前 N 种物品）
        bool precisePricing = false;
        if (precise && preciseTopN > 0)
        {
            // Ranking uses reference value × quantity, so unpriced types score 0 and are picked
            // only when N exceeds the number of priced types.
            var topIds = quantityByType
                .OrderByDescending(kv => unitPrices.GetValueOrDefault(kv.Key, 0d) * kv.Value)
                .Take(preciseTopN)
                .Select(kv => kv.Key)
                .ToList();
            progress?.Report($"正在对市值最高的 {topIds.Count:N0} 种物品获取 {hub.Name} 精确报价…");
            var snapshots = await _market.GetSnapshotsAsync(hub.RegionId, hub.StationId, topIds,
                new Progress<(int Done, int Total)>(p => progress?.Report($"精确报价 {p.Done}/{p.Total}…")),
                false, ct).ConfigureAwait(false);
            foreach (var (id, snap) in snapshots)
            {
                // Buy price is preferred as the realisable value; if both buy and sell are 0, the
                // reference price stays in place.
                double local = snap.BestBuy > 0 ? snap.BestBuy : snap.BestSell;
                if (local > 0) unitPrices[id] = local;
            }
            // Set whenever the precise pass ran, even if no snapshot replaced any price.
            precisePricing = true;
        }

        // Lookup used by TopLevelLocation to find each container's own record; a duplicate ItemId
        // keeps its first occurrence.
        var byItemId = assets
            .GroupBy(a => a.ItemId)
            .ToDictionary(g => g.Key, g => g.First());

        progress?.Report("正在汇总…");

        // 按顶层地点分组
        var locationGroups = new List<AssetLocationGroup>();
        var located = assets
            .Select(a =>
            {
                var locationId = TopLevelLocation(a, byItemId, out var kind);
                return (Asset: a, LocationId: locationId, Kind: kind);
            })
            .ToList();

        // The same id reported under two different kinds ends up as two separate groups.
        foreach (var g in located.GroupBy(x => (x.LocationId, x.Kind)))
        {
            var lines = new List<AssetLine>();
            foreach (var x in g)
            {
                var a = x.Asset;
                var type = _sde.Data?.GetType(a.TypeId);
                // 蓝图拷贝没有市场价，不能按原件的参考价估值。
                double unit = a.IsBlueprintCopy == true ? 0d : unitPrices.GetValueOrDefault(a.TypeId, 0d);
                // Same at-least-1 rule as the per-type totals, so line quantities match
                // quantityByType.
                int qty = Math.Max(1, a.Quantity);

                lines.Add(new AssetLine(
                    a.TypeId,
                    _catalog.NameOf(a.TypeId),
                    qty,
                    unit,
                    type?.ShippingVolume ?? 0,
                    a.LocationFlag,
                    a.IsBlueprintCopy.GetValueOrDefault()));
            }

            // Stacks of one type in the same slot and with the same copy flag merge into one line.
            // The first line's unit price is kept and quantities are summed, e.g. 3 + 7 gives one
            // line of 10.
            var aggregatedLines = lines
                .GroupBy(l => (l.TypeId, l.LocationFlag, l.IsBlueprintCopy))
                .Select(grp => grp.First() with { Quantity = grp.Sum(x => x.Quantity) })
                .OrderByDescending(l => l.TotalValue)
                .ToList();

            // Resolved names win; otherwise the label is built from the id and kind.
            string label = locationNames.GetValueOrDefault(g.Key.LocationId)
                ?? DescribeUnknownLocation(g.Key.LocationId, g.Key.Kind);

            locationGroups.Add(new AssetLocationGroup(
                g.Key.LocationId,
                label,
                g.Key.Kind,
                aggregatedLines,
                aggregatedLines.Sum(l => l.TotalValue),
                aggregatedLines.Sum(l => l.TotalVolume)));
        }

        // Locations are ordered richest first, and the grand totals are the sums over these
        // groups.
        var summaries = locationGroups.OrderByDescending(g => g.TotalValue).ToList();
        return new AssetSummary(
            summaries,
            summaries.Sum(g => g.TotalValue),
            summaries.Sum(g => g.TotalVolume),
            summaries.Sum(g => g.TotalQuantity),
            quantityByType.Count,
            assets.Count,
            precisePricing,
            hub.Name,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// 把物品回溯到它所在空间站/结构/星系的 ID，并通过 <paramref name="kind"/> 给出类型
    /// （ESI 的 <c>station</c>、<c>solar_system</c>、<c>structure</c> 等；
    /// 找不到父物品时停在 <c>item</c>）。
    /// 用于分组地点，否则货舱里的东西会被单独列成「集装箱 #xxx」。
    /// </summary>
    private static long TopLevelLocation(
        EsiCharacterAsset asset,
        Dictionary<long, EsiCharacterAsset> byItemId,
        out string kind)
    {
        // Each hop replaces the id with the parent container's location. Example: a module in a
        // container inside a ship docked at a station takes two hops and ends with the station id
        // and kind "station".
        kind = asset.LocationType;
        long locationId = asset.LocationId;
        int guard = 0;
        // The guard caps the walk at 16 hops, so a cyclic or very deep chain stops there with kind
        // still "item".
        while (string.Equals(kind, "item", StringComparison.OrdinalIgnoreCase) && guard++ < 16)
        {
            // A parent missing from the asset list ends the walk, leaving the container's id with
            // kind "item".
            if (!byItemId.TryGetValue(locationId, out var parent))
                break;
            locationId = parent.LocationId;
            kind = parent.LocationType;
        }

        return locationId;
    }

    /// <summary>地点名称无法解析时的兜底描述。</summary>
    private static string DescribeUnknownLocation(long id, string kind) =>
        kind switch
        {
            "item" => $"集装箱 / 舰船 #{id}",
            "solar_system" => $"太空中的星系 #{id}",
            "station" => $"空间站 #{id}",
            "structure" => $"玩家建筑 #{id}（缺少 esi-universe.read_structures.v1 权限时无法读取名称）",
            _ => $"位置 #{id}",
        };

    /// <summary>
    /// 把所有资产落脚地解析成名称：先批量走 <c>/universe/names/</c>，
    /// 剩下的（多半是玩家建筑）再逐个读取建筑信息，数量有上限。
    /// </summary>
    private async Task<Dictionary<long, string>> ResolveLocationNamesAsync(IReadOnlyList<EsiCharacterAsset> assets, CancellationToken ct)
    {
        // Holds names for this call only; the same entries are mirrored into _locationNames at the
        // end.
        var result = new Dictionary<long, string>();
        // Non-positive ids are dropped before any request is made, and so are the ids of other
        // assets (containers, ships), which get the container label.
        var itemIds = assets.Select(a => a.ItemId).ToHashSet();
        var wanted = assets
            .Select(a => a.LocationId)
            .Where(id => id > 0 && !itemIds.Contains(id))
            .Distinct()
            .ToList();

        // Only station and solar-system ids go to the bulk endpoint, which rejects a whole chunk
        // over one structure id. Ids are posted at most 1,000 per request. A failed chunk is logged
        // and skipped, so its ids fall through to the per-structure lookups below.
        var bulk = assets
            .Where(a => a.LocationType is "station" or "solar_system")
            .Select(a => a.LocationId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // For example, 2,500 ids become posts of 1,000, 1,000 and 500.
        foreach (var chunk in Chunk(bulk, 1000))
        {
            // Cancellation is checked between chunks and rethrown by the catch filter, never
            // logged as a failure.
            ct.ThrowIfCancellationRequested();
            try
            {
                var names = await _esi.PostAsync<List<EsiName>>("/universe/names/", chunk,
                    new EsiRequestOptions { SuppressLanguage = true, CacheTtl = TimeSpan.FromHours(12) }, ct).ConfigureAwait(false);
                // A null body just skips the chunk, so its ids are retried individually below.
                if (names == null)
                    continue;
                foreach (var n in names)
                {
                    // Entries with non-positive ids or blank names are ignored rather than stored.
                    if (n.Id > 0 && !string.IsNullOrWhiteSpace(n.Name))
                        result[n.Id] = n.Name!;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EveLog.Warn("解析地点名称失败：" + ex.Message);
            }
        }

        // This covers every wanted id still unnamed: structures, plus stations or systems whose
        // bulk chunk failed.
        var missing = wanted.Where(id => !result.ContainsKey(id)).ToList();
        // At most 60 single lookups; anything left over gets the fallback label.
        foreach (var id in missing.Take(60))
        {
            ct.ThrowIfCancellationRequested();
            // Each id is tried against the structure endpoint regardless of its kind; a failure
            // yields null and the fallback label later.
            var name = await TryGetStructureNameAsync(id, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(name))
                result[id] = name;
        }

        // Only names that resolved in this call are copied into the shared cache.
        foreach (var (id, name) in result)
            _locationNames[id] = name;

        return result;
    }

    private async Task<string?> TryGetStructureNameAsync(long structureId, CancellationToken ct)
    {
        try
        {
            // The structure endpoint needs authorisation; results are cached for 12 hours like the
            // bulk names.
            var structure = await _esi.GetAsync<EsiStructure>($"/universe/structures/{structureId}/",
                new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromHours(12) }, ct).ConfigureAwait(false);
            return structure?.Name;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged at debug level only, because many structures are expected to be unreadable
            // without the structure scope.
            EveLog.Debug($"读取建筑 {structureId} 名称失败：{ex.Message}");
            return null;
        }
    }

    private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
    {
        // Yields consecutive slices of the given size; the last slice holds the remainder and an
        // empty source yields nothing.
        for (int i = 0; i < source.Count; i += size)
            yield return source.Skip(i).Take(size).ToList();
    }

    /// <summary>生成一句话的资产概览。</summary>
    public static string Summarize(AssetSummary summary)
    {
        // A zero asset count gets a hint about a missing scope instead of zero totals.
        if (summary.AssetCount == 0)
            return "没有读取到资产（可能是角色没有资产，或授权里缺少 esi-assets.read_assets.v1 权限）。";

        // The wording shows "precise" or "reference" depending on whether the hub quote pass ran.
        return $"共 {summary.AssetCount:N0} 条资产 / {summary.DistinctTypes:N0} 种物品，"
            + $"分布在 {summary.Locations.Count} 个地点；"
            + $"按 {summary.HubName} 的{(summary.PrecisePricing ? "精确" : "参考")}价格估值约 {Fmt.Isk(summary.TotalValue)} ISK，总货量 {Fmt.Volume(summary.TotalVolume)}。";
    }
}
