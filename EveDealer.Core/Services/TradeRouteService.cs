/*
 * Finds price gaps for hauling goods between two market hubs, buying at the source's lowest sell
 * price and selling at the target's highest buy price. ScanAsync first calls SelectCandidatesAsync
 * to pick type IDs, optionally calls GetRouteJumpsAsync once for the whole scan, then runs
 * EvaluateAsync on up to five candidates at a time. Results are collected into a concurrent bag,
 * then filtered by minimum total net profit and sorted with the best first. Static data must be
 * loaded before a scan. CargoTrips and Summarize are static helpers that work on the finished
 * list.
 */
using System.Collections.Concurrent;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>
/// 路线贸易扫描服务：
/// 1. 读取起点（Source）与终点（Target）枢纽的订单簿；
/// 2. 对候选物品求出「起点最优卖价 → 终点最优买价」之间的差价；
/// 3. 按利润率（可选净利）过滤并排序，返回贸易机会列表。
/// </summary>
public sealed class TradeRouteService
{
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;
    private readonly EsiClient _esi;

    public TradeRouteService(SdeRepository sde, MarketService market, TypeCatalog catalog, EsiClient esi)
    {
        _sde = sde;
        _market = market;
        _catalog = catalog;
        _esi = esi;
    }

    /// <summary>
    /// 计算两枢纽之间的跳数（星门数）：调用 ESI <c>/route/{from}/{to}/</c>，其返回为沿星门的星系序列（含首尾端点），
    /// 跳数 = 序列长度 - 1；同一星系为 0。扫描时一次算出供全部候选复用。计算失败时返回 0（跳数仅为辅助信息）。
    /// </summary>
    public async Task<int> GetRouteJumpsAsync(int fromSystemId, int toSystemId, CancellationToken ct = default)
    {
        // Non-positive system IDs are treated as unknown and return 0 without making a request.
        if (fromSystemId <= 0 || toSystemId <= 0) return 0;
        if (fromSystemId == toSystemId) return 0;
        try
        {
            var route = await _esi.GetAsync<List<int>>($"/route/{fromSystemId}/{toSystemId}/", EsiRequestOptions.Public, ct).ConfigureAwait(false);
            // The route lists every system including both ends, so [A, B, C] gives 2 jumps; a null
            // result or a one-element route gives 0.
            return route is { Count: > 1 } ? route.Count - 1 : 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EveLog.Warn($"计算跳数失败（{fromSystemId}→{toSystemId}）：{ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// 选取待扫描的候选物品列表（按 <paramref name="request"/> 的物品来源策略直接挑选）：
    /// <list type="bullet">
    ///   <item><b><see cref="CandidateStrategy.Explicit"/></b>：取 <see cref="TradeScanRequest.ExplicitTypeIds"/>（图谱物料，已自洽），不查参考均价、不按战前均价过滤；</item>
    ///   <item><b><see cref="CandidateStrategy.HighestPrice"/></b>：候选物品池（按目录分类 / 市场分组过滤，再按战前参考均价 >0、单件货量上限过滤）按参考均价<b>降序</b>取最贵的 N 个；</item>
    ///   <item><b>其余策略</b>：同一候选池按参考均价升序排序后<b>均匀分层 N 个</b>（池子 ≤ N 时取其全部）。</item>
    /// </list>
    /// 扫描前仍以<b>实时订单簿</b> + <see cref="TradeScanRequest.MinProfitPercent"/> 过滤：参考均价只用作挑候选的代理，不再硬性过滤。
    /// 候选池只含已发布的物品；候选池为空时返回空列表。
    /// </summary>
    public async Task<List<int>> SelectCandidatesAsync(TradeScanRequest request, CancellationToken ct = default)
    {
        // 手动输入的 TypeID 列表是最高优先级（与分类筛选 / 候选策略互斥），像一般物料一样传送（图谱已自洽）。
        if (request.Strategy == CandidateStrategy.Explicit || request.ExplicitTypeIds is { Count: > 0 })
        {
            // A non-empty explicit list wins even when another strategy is set, while Explicit
            // with a null list returns empty. IDs of zero or below are dropped and duplicates are
            // removed in first-seen order. The list is capped at CandidateLimit (at least 1) but,
            // unlike the pool path below, has no 5000 ceiling.
            return request.ExplicitTypeIds?.Where(id => id > 0).Distinct().Take(Math.Max(1, request.CandidateLimit)).ToList()
                ?? new List<int>();
        }

        var data = _sde.Data ?? throw new InvalidOperationException("静态数据尚未就绪。");

        // 候选池：已发布、可交易；可选按目录分类 / 市场分组过滤。
        // 市场分组过滤（可多选）：「只在该市场分组及其所有子分组内」选物品，与物料图谱 / 配方生产深度无关。
        var pool = data.Types.Values.Where(t => t.Published);
        if (request.CategoryFilter is { Count: > 0 })
            pool = pool.Where(t => request.CategoryFilter.Contains(t.CategoryId));
        if (request.MarketGroupFilter is { Count: > 0 })
        {
            // The allowed set is the union of each selected group and all its descendants. Types
            // with no market group are then excluded.
            var allowed = new HashSet<int>();
            foreach (var anchorId in request.MarketGroupFilter)
                foreach (var id in data.DescendantMarketGroups(anchorId))
                    allowed.Add(id);
            pool = pool.Where(t => t.MarketGroupId is { } mg && allowed.Contains(mg));
        }
        // A limit of 0 or less means no limit. Types with a non-positive shipping volume are kept
        // rather than rejected.
        if (request.MaxUnitVolume > 0) pool = pool.Where(t => t.ShippingVolume <= request.MaxUnitVolume || t.ShippingVolume <= 0);

        // 取战前参考均价（无均价的物品扫描中会被跳过），作为挑候选的代理（本身仍要过 MinProfitPercent / 实时订单簿）。
        var refPrices = await _market.GetReferencePricesAsync(force: false, ct).ConfigureAwait(false);
        // A missing reference price or a null AveragePrice counts as 0 and drops the type. The
        // ascending sort is relied on by both strategies below.
        var poolWithAvg = pool.Select(t => (Type: t, Avg: refPrices.TryGetValue(t.TypeId, out var p) ? p.AveragePrice ?? 0 : 0))
                              .Where(x => x.Avg > 0)
                              .OrderBy(x => x.Avg)
                              .Select(x => x.Type)
                              .ToList();
        if (poolWithAvg.Count == 0) return new List<int>();

        // Clamps the limit to 1..5000, so a limit of 0 still scans one item.
        int k = Math.Clamp(request.CandidateLimit, 1, 5000);
        if (poolWithAvg.Count <= k)
            return poolWithAvg.Select(t => t.TypeId).ToList();   // 池子本就比上限小：扫描全部

        switch (request.Strategy)
        {
            case CandidateStrategy.HighestPrice:
                // 按参考均价降序取最贵的 N 个（池子本就已按均价升序）
                return poolWithAvg.Reverse<SdeType>().Take(k).Select(t => t.TypeId).ToList();

            default:
            {
                // 按均价排序后均匀分成 N 层，每层取中间一个物品（保证高低价都出现）
                var picked = new List<int>(k);
                // Example: 10 types and k = 4 give a width of 2.5. The picked indices are
                // floor(1.25)=1, floor(3.75)=3, floor(6.25)=6 and floor(8.75)=8, one from the
                // middle of each band. The Min guard keeps the index inside the list.
                double bucketWidth = poolWithAvg.Count / (double)k;
                for (int i = 0; i < k; i++)
                {
                    int idx = (int)Math.Min(poolWithAvg.Count - 1, Math.Floor(i * bucketWidth + bucketWidth / 2d));
                    picked.Add(poolWithAvg[idx].TypeId);
                }
                return picked.Distinct().ToList();
            }
        }
    }

    /// <summary>扫描两枢纽间的贸易机会。</summary>
    public async Task<IReadOnlyList<TradeOpportunity>> ScanAsync(TradeScanRequest request,
        IProgress<TradeScanProgress>? progress = null, CancellationToken ct = default)
    {
        if (_sde.Data is null) throw new InvalidOperationException("静态数据尚未就绪。");

        progress?.Report(new TradeScanProgress("挑选候选物品", 0, 1));
        var candidates = await SelectCandidatesAsync(request, ct).ConfigureAwait(false);
        if (candidates.Count == 0) return Array.Empty<TradeOpportunity>();

        // 跳数可选：默认不查（每扫描省一次 /route 调用）；勾选「显示货运架次」时才算。
        int jumps = request.ComputeJumps
            ? await GetRouteJumpsAsync(request.Source.SystemId, request.Target.SystemId, ct).ConfigureAwait(false)
            : 0;

        // The callbacks run concurrently, so results go into a thread-safe bag and the counter is
        // advanced with Interlocked.
        var found = new ConcurrentBag<TradeOpportunity>();
        int done = 0;
        // 两枢纽各需一次（带本地缓存）的订单簿请求；单物品内部两次并行
        await Parallel.ForEachAsync(candidates, new ParallelOptions { MaxDegreeOfParallelism = 5, CancellationToken = ct },
            async (typeId, token) =>
            {
                try
                {
                    // A failure on one item is logged at debug level and the item is skipped, so
                    // the scan continues. Cancellation is rethrown so the whole parallel loop
                    // stops.
                    var opp = await EvaluateAsync(typeId, request, jumps, token).ConfigureAwait(false);
                    if (opp is not null) found.Add(opp);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { EveLog.Debug($"扫描物品 {typeId} 失败：{ex.Message}"); }

                int n = Interlocked.Increment(ref done);
                // Progress is reported every fifth completed item and on the last one. For
                // example, 12 candidates report at 5, 10 and 12.
                if (n % 5 == 0 || n == candidates.Count)
                    progress?.Report(new TradeScanProgress($"扫描 {request.Source.Name} → {request.Target.Name}", n, candidates.Count));
            }).ConfigureAwait(false);

        // 过滤（最低总利润）+ 排序
        return found
            .Where(o => o.TotalNetProfit(request.SalesTaxPercent, request.BrokerFeePercent) >= request.MinTotalProfitIsk)
            .OrderByDescending(o => o.TotalNetProfit(request.SalesTaxPercent, request.BrokerFeePercent))
            .ToList();
    }

    /// <summary>
    /// 评估单个物品在起点→终点转移下的利润，不满足条件时返回 null。
    /// <paramref name="jumps"/> 为本扫描共用的星门跳数（由调用方一次算出传入），失败 / 未算为 0。
    /// </summary>
    public async Task<TradeOpportunity?> EvaluateAsync(int typeId, TradeScanRequest request, int jumps = 0, CancellationToken ct = default)
    {
        var data = _sde.Data;
        if (data is null) return null;

        var srcTask = _market.GetSnapshotAsync(request.Source.RegionId, request.Source.StationId, typeId, ct: ct);
        var dstTask = _market.GetSnapshotAsync(request.Target.RegionId, request.Target.StationId, typeId, ct: ct);
        // Both hub snapshots are requested in parallel. After WhenAll, reading Result does not
        // block.
        await Task.WhenAll(srcTask, dstTask).ConfigureAwait(false);
        var src = srcTask.Result;
        var dst = dstTask.Result;

        double buy = src.BestSell;   // 起点买入价 = 起点最低卖价
        double sell = dst.BestBuy;   // 终点卖出价 = 终点最高买价
        // A side with no orders yields a price of 0, which rejects the item.
        if (buy <= 0 || sell <= 0) return null;

        double profit = sell - buy;
        if (profit <= 0) return null;
        // The margin is measured against the buy price. For example, buying at 100 and selling at
        // 112 is 12%, which fails a 15% minimum.
        if (profit / buy * 100 < request.MinProfitPercent) return null;

        var type = data.GetType(typeId);
        // An unknown type gets volume 0, which always passes the volume limit here.
        double unitVolume = type?.ShippingVolume ?? 0;
        if (request.MaxUnitVolume > 0 && unitVolume > request.MaxUnitVolume) return null;

        // SourceVolume is what is offered for sale at the source, and TargetVolume is what is
        // wanted at the target.
        return new TradeOpportunity
        {
            TypeId = typeId,
            TypeName = _catalog.NameOf(typeId),
            SourceHub = request.Source.Name,
            TargetHub = request.Target.Name,
            BuyPrice = buy,
            SellPrice = sell,
            SourceVolume = src.SellVolume,
            TargetVolume = dst.BuyVolume,
            UnitVolume = unitVolume
        };
    }

    /// <summary>根据货舱容量计算一批货物所需运送次数（向上取整）。</summary>
    public static double CargoTrips(double totalVolume, double cargoCapacityM3)
        => cargoCapacityM3 > 0 ? Math.Ceiling(totalVolume / cargoCapacityM3) : 0;

    /// <summary>生成简短的扫描结果摘要，便于通知。</summary>
    public static string Summarize(IReadOnlyList<TradeOpportunity> opportunities, TradeScanRequest request)
    {
        // An empty list returns a hint suggesting a lower margin threshold or more candidates.
        if (opportunities.Count == 0)
            return $"{request.Source.Name} → {request.Target.Name}：没有找到满足条件的贸易机会（可降低利润率门槛或增加候选数量）。";

        double total = opportunities.Sum(o => o.TotalNetProfit(request.SalesTaxPercent, request.BrokerFeePercent));
        // Each opportunity's tradeable quantity times its unit volume gives the m³ it contributes
        // to the total.
        double totalVolume = opportunities.Sum(o => o.TradeableVolume * o.UnitVolume);
        // The first element is the top net-profit opportunity only when the list keeps ScanAsync's
        // descending order.
        var best = opportunities[0];
        return $"{request.Source.Name} → {request.Target.Name}：找到 {opportunities.Count} 个机会，" +
               $"合计净利约 {Fmt.Isk(total)} ISK，合计货量 {Fmt.Volume(totalVolume)}；" +
               $"最佳为 {best.TypeName}（净利 {Fmt.Isk(best.TotalNetProfit(request.SalesTaxPercent, request.BrokerFeePercent))} ISK，" +
               $"利润率 {best.UnitProfitPercent:0.#}%）。";
    }
}
