/*
 * Reads market data from ESI and turns it into price summaries: best buy and sell prices with
 * listed volumes, order-book depth, trade history, global reference prices and market-group paths.
 * Order lists and the snapshots built from them are kept in two in-memory caches. A snapshot
 * request goes through the order cache first and then through the pure BuildSnapshot aggregator.
 * The batch scan and the multi-hub comparison both run through GetSnapshotAsync, so they share
 * those caches. Reference prices and market groups have their own caches, and ClearMemo resets all
 * of them together.
 */
using System.Collections.Concurrent;
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>
/// 市场数据：订单聚合成本地最优价、成交历史、全局参考价（ESI /markets/prices）。
/// 订单与 snapshot 先查进程内缓存（按 区域+类型 缓存 5 分钟）再打 ESI。
/// 并发获取全部市场订单只在批量扫描里用 <see cref="GetSnapshotsAsync"/>。
/// </summary>
public sealed class MarketService
{
    /// <summary>
    /// Supplies every remote call; the constructor takes it and it is the only outside dependency.
    /// </summary>
    private readonly EsiClient _esi;

    /// <summary>全局参考价（adjusted/average），30 分钟刷新一次。</summary>
    private IReadOnlyDictionary<int, EsiMarketPrice>? _refPrices;
    /// <summary>
    /// Starting at MinValue keeps the reference-price cache stale until the first successful fetch
    /// sets it.
    /// </summary>
    private DateTimeOffset _refPricesAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Pairs a value with its fetch time so both memos can use the same freshness test.
    /// </summary>
    private sealed record CacheBox<T>(DateTimeOffset At, T Value)
    {
        /// <summary>
        /// Freshness is checked against the current clock each time an entry is read, so stale
        /// entries are never removed, only skipped and replaced.
        /// </summary>
        public bool IsFresh => DateTimeOffset.UtcNow - At < MemoTtl;
    }

    private static readonly TimeSpan MemoTtl = TimeSpan.FromMinutes(5);

    /// <summary>(区域ID, 类型ID) → 订单集合。</summary>
    private readonly ConcurrentDictionary<(int, int), CacheBox<List<EsiMarketOrder>>> _orderMemo = new();

    /// <summary>(区域, 站/空, 类型) → 聚合后的 snapshot，配合订单缓存省一次聚合。</summary>
    private readonly ConcurrentDictionary<(int, long, int), CacheBox<MarketSnapshot>> _snapshotMemo = new();

    /// <summary>
    /// Lets only one reference-price download run at a time, so callers that miss the cache
    /// together do not all call /markets/prices/.
    /// </summary>
    private readonly SemaphoreSlim _refGate = new(1, 1);

    public MarketService(EsiClient esi) => _esi = esi;

    /// <summary>拿区域里某物品的**全部**市场订单（含其他星系），带缓存。</summary>
    public async Task<List<EsiMarketOrder>> GetOrdersAsync(int regionId, int typeId, bool force = false, CancellationToken ct = default)
    {
        var key = (regionId, typeId);
        // With force set, the cached entry is skipped but still replaced below, so the next call
        // without force gets the new data.
        if (!force && _orderMemo.TryGetValue(key, out var hit) && hit.IsFresh) return hit.Value;

        var orders = await _esi.GetPagedAsync<EsiMarketOrder>(
            $"/markets/{regionId}/orders/?type_id={typeId}&order_type=all",
            new EsiRequestOptions { ForceRefresh = force }, ct: ct).ConfigureAwait(false);

        // Two callers that miss the same key at once each fetch, and the later write replaces the
        // earlier one.
        _orderMemo[key] = new CacheBox<List<EsiMarketOrder>>(DateTimeOffset.UtcNow, orders);
        return orders;
    }

    /// <summary>某个交易站的最优买卖价与挂单量。任意空间站 ID（区域内每个空间站都能当中心站用，不限于 60003760）。</summary>
    public async Task<MarketSnapshot> GetSnapshotAsync(int regionId, long stationId, int typeId, bool force = false, CancellationToken ct = default)
    {
        var key = (regionId, stationId, typeId);
        if (!force && _snapshotMemo.TryGetValue(key, out var hit) && hit.IsFresh) return hit.Value;

        // Force is passed down, so a forced snapshot also refetches the region's orders instead of
        // reusing a cached list.
        var orders = await GetOrdersAsync(regionId, typeId, force, ct).ConfigureAwait(false);
        var snap = BuildSnapshot(typeId, regionId, stationId, orders);
        _snapshotMemo[key] = new CacheBox<MarketSnapshot>(DateTimeOffset.UtcNow, snap);
        return snap;
    }

    /// <summary>
    /// 批量取 snapshot，用于"全站扫描"。固定 10 个工作协程并发跑，每个物品单独查一次区域订单。
    /// ESI 偶发失败不阻塞整批——记进日志，该物品填空 snapshot 后继续往下；取消会一路冒上去。
    /// </summary>
    public async Task<IReadOnlyDictionary<int, MarketSnapshot>> GetSnapshotsAsync(
        int regionId, long stationId, IReadOnlyCollection<int> typeIds,
        IProgress<(int Done, int Total)>? progress = null,
        bool force = false, CancellationToken ct = default)
    {
        var result = new ConcurrentDictionary<int, MarketSnapshot>();
        // done is shared by the parallel workers, so it is increased only through Interlocked
        // below.
        var total = typeIds.Count; var done = 0;

        await Parallel.ForEachAsync(
            typeIds,
            new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = ct },
            async (typeId, token) =>
            {
                try
                {
                    var snap = await GetSnapshotAsync(regionId, stationId, typeId, force, token).ConfigureAwait(false);
                    result[typeId] = snap;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    EveLog.Warn($"取物品 {typeId} 行情失败：{ex.Message}");
                    // A failed item still gets an entry tagged with its ids, so the result has one
                    // key per distinct typeId. That fallback is not written to the snapshot memo,
                    // so a later call tries again.
                    result[typeId] = MarketSnapshot.Empty with { TypeId = typeId, RegionId = regionId, LocationId = stationId };
                }
                // Counts failed items too, so progress reaches Total when the batch ends.
                var d = Interlocked.Increment(ref done);
                progress?.Report((d, total));
            }).ConfigureAwait(false);
        return result;
    }

    /// <summary>多交易站的同一物品报价，用于跨城套利。</summary>
    public async Task<List<(TradeHub Hub, MarketSnapshot Snapshot)>> CompareHubsAsync(int typeId, IReadOnlyList<TradeHub> hubs, bool force = false, CancellationToken ct = default)
    {
        var list = new List<(TradeHub, MarketSnapshot)>(hubs.Count);
        foreach (var hub in hubs)
        {
            // Hubs are queried one after another, so cancellation is checked before each request.
            ct.ThrowIfCancellationRequested();
            try
            {
                var snap = await GetSnapshotAsync(hub.RegionId, hub.StationId, typeId, force, ct).ConfigureAwait(false);
                list.Add((hub, snap));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EveLog.Warn($"取 {hub.Name} 的 {typeId} 行情失败：{ex.Message}");
                // Each hub keeps a row in the output even when its request fails, so the list
                // stays the same length and order as hubs.
                list.Add((hub, MarketSnapshot.Empty));
            }
        }
        return list;
    }

    /// <summary>
    /// 成交历史（ESI /markets/{region}/history/?type_id=X）。
    /// ESI 回 404，或对冷门物品回 400 "No market orders found" 时不视为真错误，返回空集合让规则层忽略。
    /// </summary>
    public async Task<List<EsiMarketHistoryItem>> GetHistoryAsync(int regionId, int typeId, CancellationToken ct = default, bool forceRefresh = false)
    {
        try
        {
            var options = forceRefresh
                ? EsiRequestOptions.Public with { ForceRefresh = true }
                : EsiRequestOptions.Public;
            var data = await _esi.GetAsync<List<EsiMarketHistoryItem>>(
                $"/markets/{regionId}/history/?type_id={typeId}", options, ct)
                .ConfigureAwait(false);
            // A null body is returned as an empty list, the same as the 404 and 400 cases below.
            return data ?? [];
        }
        catch (EsiException ex) when (ex.IsNotFound)
        {
            return [];
        }
        catch (EsiException ex) when (ex.IsBadRequest)
        {
            // ESI 对"该物品无成交历史"返回 400——当作"无历史数据"而不是硬失败。
            EveLog.Debug($"物品 {typeId} 在区域 {regionId} 没有成交历史（ESI 400）：{ex.Message}");
            return [];
        }
    }

    /// <summary>全局参考价（adjusted_price / average_price），30 分钟进程内缓存。</summary>
    public async Task<IReadOnlyDictionary<int, EsiMarketPrice>> GetReferencePricesAsync(bool force = false, CancellationToken ct = default)
    {
        if (!force && _refPrices is not null && DateTimeOffset.UtcNow - _refPricesAt < TimeSpan.FromMinutes(30))
            return _refPrices;

        await _refGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after getting the gate, because another caller may have refreshed the
            // data while this one waited.
            if (!force && _refPrices is not null && DateTimeOffset.UtcNow - _refPricesAt < TimeSpan.FromMinutes(30))
                return _refPrices;

            var data = await _esi.GetAsync<List<EsiMarketPrice>>("/markets/prices/", EsiRequestOptions.Public, ct)
                .ConfigureAwait(false) ?? [];
            // Entries with TypeId 0 or below are dropped. ToDictionary throws if a TypeId repeats,
            // and in that case the fields below are not changed, so the previous cache stays in
            // place.
            _refPrices = data.Where(p => p.TypeId > 0).ToDictionary(p => p.TypeId);
            _refPricesAt = DateTimeOffset.UtcNow;
            EveLog.Info($"已获取全局参考价 {_refPrices.Count:N0} 条。");
            return _refPrices;
        }
        finally { _refGate.Release(); }
    }

    /// <summary>某物品的全局参考（调整）价，没有则 0。</summary>
    public async Task<double> GetAdjustedPriceAsync(int typeId, CancellationToken ct = default)
    {
        var prices = await GetReferencePricesAsync(ct: ct).ConfigureAwait(false);
        // Returns 0 both when the type has no entry and when its AdjustedPrice is null.
        return prices.TryGetValue(typeId, out var p) ? p.AdjustedPrice ?? 0d : 0d;
    }

    /// <summary>市场分组的缓存。多数物品共享分组，进程内存一下比反复收 ESI 划算。</summary>
    private readonly ConcurrentDictionary<int, (int? ParentGroupId, string Name)> _groupMemo = new();

    /// <summary>
    /// 从市场根分组到物品所在分组的路径，各级名称以 " / " 连接，根在最前面（最多 12 级）。
    /// 没有分组或分组已被删返回空串（不是 null，省得面板写 null guard）。
    /// </summary>
    public async Task<string> GetMarketGroupPathAsync(int? marketGroupId, CancellationToken ct = default)
    {
        // Null, 0 and negative ids all give an empty string without any request.
        if (marketGroupId is not (> 0)) return string.Empty;

        var parts = new List<string>();
        var guard = 0; // 防成环
        // The guard allows at most 12 lookups, so a parent chain that loops back on itself still
        // ends.
        for (int? id = marketGroupId; id is > 0 && guard++ < 12;)
        {
            ct.ThrowIfCancellationRequested();
            var entry = await GetMarketGroupAsync((int)id, ct).ConfigureAwait(false);
            // A missing or failed group ends the walk, so the result holds only the names found
            // below it.
            if (entry is null) break;
            parts.Add(entry.Value.Name);
            id = entry.Value.ParentGroupId;
        }
        // Names were collected from the item's group up toward the root. For example, group 5 with
        // parent 3 and then no parent gives "name3 / name5".
        parts.Reverse();
        return string.Join(" / ", parts);
    }

    private async Task<(int? ParentGroupId, string Name)?> GetMarketGroupAsync(int groupId, CancellationToken ct)
    {
        // Only successful lookups are stored, so a group that failed or returned 404 is fetched
        // again on the next call.
        if (_groupMemo.TryGetValue(groupId, out var cached)) return cached;
        try
        {
            var info = await _esi.GetAsync<EsiMarketGroupInfo>(
                $"/markets/groups/{groupId}/",
                new EsiRequestOptions { CacheTtl = TimeSpan.FromHours(12) }, ct)
                .ConfigureAwait(false);
            if (info is null) return null;
            var entry = (info.ParentGroupId, info.Name);
            _groupMemo[groupId] = entry;
            return entry;
        }
        catch (EsiException ex) when (ex.IsNotFound)
        {
            // 某些虚拟/已删除的市场类型：ESI 以 404 返回，我们就当它已经走到路径头了。
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EveLog.Debug($"读取市场分组 {groupId} 失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 把某个订单列表聚合成本地 snapshot（纯函数，可直接测）。stationId ≤ 0 代表"不按站过滤"
    /// （当作整个区域算总量）；非零就只算那个站的挂单量。
    /// </summary>
    public static MarketSnapshot BuildSnapshot(int typeId, int regionId, long stationId, IEnumerable<EsiMarketOrder> orders)
    {
        double bestSell = 0, bestBuy = 0;
        long totalSell = 0, totalBuy = 0;
        int sellOrders = 0, buyOrders = 0;

        foreach (var o in orders)
        {
            // With stationId 0 or below, every order in the region is counted.
            if (stationId > 0 && o.LocationId != stationId) continue;
            if (o.IsBuyOrder)
            {
                if (o.Price > bestBuy) bestBuy = o.Price;
                totalBuy += o.VolumeRemain;
                buyOrders++;
            }
            else
            {
                // bestSell starts at 0, so the first sell order always sets it. If there are no
                // sell orders it stays 0, and the same holds for bestBuy.
                if (bestSell <= 0 || o.Price < bestSell) bestSell = o.Price;
                totalSell += o.VolumeRemain;
                sellOrders++;
            }
        }

        return new MarketSnapshot(typeId, regionId, stationId, bestSell, bestBuy, totalSell, totalBuy, sellOrders, buyOrders);
    }

    /// <summary>
    /// 把一批订单聚合成"深度"：沿最优价由近及远累加，按 <paramref name="maxVolume"/> 截断。
    /// （纯函数，便于单测；与 ESI 抓取解耦。）
    /// </summary>
    public static MarketDepth BuildDepth(IEnumerable<EsiMarketOrder> orders, bool buySide, long stationId, long maxVolume = 0)
    {
        // 卖盘由低到高，买盘由高到低——最优价在前。
        var pool = orders
            .Where(o => o.IsBuyOrder == buySide && (stationId <= 0 || o.LocationId == stationId))
            .Select(o => (o.Price, Volume: (long)o.VolumeRemain))
            .Where(x => x.Price > 0 && x.Volume > 0)
            .OrderBy(x => buySide ? -x.Price : x.Price)
            .ToList();
        // Covers no matching orders and orders that all have zero price or zero volume.
        if (pool.Count == 0) return MarketDepth.Empty;

        double notional = 0; long filled = 0;
        double top = pool[0].Price, worst = pool[0].Price;
        foreach (var (price, volume) in pool)
        {
            // maxVolume 0 or below means no cap. For example, sells of 5 at 10 and 10 at 11 with
            // maxVolume 8 take 5 at 10 and then 3 at 11.
            long take = maxVolume > 0 ? Math.Min(volume, Math.Max(0, maxVolume - filled)) : volume;
            if (take <= 0) break;
            notional += price * take; filled += take; worst = price;
            // Continuing the example: filled reaches 8 and the loop stops, with worst 11 and
            // notional 83.
            if (maxVolume > 0 && filled >= maxVolume) break;
        }
        // In the example, vwap is 83 / 8 = 10.375. If nothing was filled, vwap is 0 rather than a
        // division by zero.
        double vwap = filled > 0 ? notional / filled : 0;
        return new MarketDepth(top, worst, vwap, filled, notional);
    }

    /// <summary>按基准取价：买一/卖一退化到另一侧；平均价依赖 /markets/prices/ 的调整价，缺失时退化到中间价。</summary>
    public static double ResolvePrice(MarketSnapshot snapshot, PriceBasis basis, double averagePrice = 0) => basis switch
    {
        PriceBasis.Sell => snapshot.BestSell > 0 ? snapshot.BestSell : snapshot.BestBuy,
        PriceBasis.Buy => snapshot.BestBuy > 0 ? snapshot.BestBuy : snapshot.BestSell,
        PriceBasis.Average => averagePrice > 0 ? averagePrice : snapshot.MidPrice,
        _ => snapshot.MidPrice
    };

    /// <summary>清空全部进程内缓存（订单/快照/分组 memo 与参考价）。</summary>
    public void ClearMemo()
    {
        // Does not take _refGate, so a reference-price download already running can still write
        // its result after the clear.
        _orderMemo.Clear();
        _snapshotMemo.Clear();
        _groupMemo.Clear();
        _refPrices = null;
        _refPricesAt = DateTimeOffset.MinValue;
    }
}

/// <summary>
/// Carries one input row. The record does not compute or check TotalPrice against Quantity and
/// UnitPrice.
/// </summary>
public sealed record PiInputLine(
    int TypeId,
    string Name,
    long Quantity,     // 输入方要买的数量
    double UnitPrice,
    double TotalPrice);
