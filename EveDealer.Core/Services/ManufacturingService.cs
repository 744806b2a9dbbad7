/*
 * Works out the cost and revenue of manufacturing a product from static blueprint data, market
 * snapshots, reference prices and ESI industry cost indices. AnalyzeAsync resolves the blueprint
 * through Resolve and gathers every type that may need a price with CollectRecursive. It then
 * fetches snapshots and reference prices once and builds a material tree with BuildNode, giving
 * buildable intermediates a self-build cost. The industry systems list is cached for an hour
 * behind a semaphore and shared by every GetCostIndexAsync call.
 */
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>工业计算：任意材料递归展开、成本指数。</summary>
public sealed class ManufacturingService
{
    private readonly EsiClient _esi;
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;

    /// <summary>
    /// Null until the first fetch; _systemsAt starts at MinValue so the first freshness check
    /// always fails.
    /// </summary>
    private IReadOnlyList<EsiIndustrySystem>? _systems;
    private DateTimeOffset _systemsAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Single-slot gate so that only one caller at a time fetches from ESI.
    /// </summary>
    private readonly SemaphoreSlim _systemsGate = new(1, 1);

    public ManufacturingService(EsiClient esi, SdeRepository sde, MarketService market, TypeCatalog catalog)
    {
        _esi = esi;
        _sde = sde;
        _market = market;
        _catalog = catalog;
    }

    /// <summary>获取星系指定活动的成本指数（0.0x）。</summary>
    public async Task<double> GetCostIndexAsync(int systemId, string activity = "manufacturing", CancellationToken ct = default)
    {
        var systems = await GetIndustrySystemsAsync(ct).ConfigureAwait(false);
        var system = systems.FirstOrDefault(s => s.SolarSystemId == systemId);
        // A missing system or activity yields 0, and AnalyzeAsync turns a non-positive index into
        // a note in the result.
        if (system == null)
        {
            return 0d; // 无基建数据 → 保守按 0（由计算器在结果中提示）
        }

        var entry = system.CostIndices.FirstOrDefault(c => string.Equals(c.Activity, activity, StringComparison.OrdinalIgnoreCase));
        return entry?.CostIndex ?? 0d;
    }

    public async Task<IReadOnlyList<EsiIndustrySystem>> GetIndustrySystemsAsync(CancellationToken ct = default)
    {
        // Lock-free fast path; the same check is repeated inside the gate so callers that queued
        // behind a fetch reuse its list instead of fetching again.
        if (_systems != null && DateTimeOffset.UtcNow - _systemsAt < TimeSpan.FromHours(1))
        {
            return _systems;
        }

        await _systemsGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_systems != null && DateTimeOffset.UtcNow - _systemsAt < TimeSpan.FromHours(1))
            {
                return _systems;
            }

            // A null response becomes an empty list that is still cached for an hour, so every
            // index lookup returns 0 until the cache expires.
            var list = await _esi.GetAsync<List<EsiIndustrySystem>>("/industry/systems/", EsiRequestOptions.Public, ct).ConfigureAwait(false)
                       ?? new List<EsiIndustrySystem>();
            _systems = list;
            _systemsAt = DateTimeOffset.UtcNow;
            EveLog.Info($"已获取 {list.Count:N0} 个星系的工业成本指数。");
            return _systems;
        }
        finally
        {
            // Released in finally so a failed or cancelled fetch does not leave the gate held;
            // cancellation during WaitAsync throws before the try block, so nothing is released
            // then.
            _systemsGate.Release();
        }
    }

    /// <summary>解析给定产物的蓝图（支持蓝图 typeId 或产物 typeId）。</summary>
    public (SdeBlueprint Blueprint, SdeActivity Activity, int ProductTypeId, long QuantityPerRun)? Resolve(int typeId)
    {
        var data = _sde.Data;
        if (data == null)
        {
            return null;
        }

        // The id is first tried as a blueprint; if that gives no manufacturing activity, it is
        // retried as a product id.
        var blueprint = data.GetBlueprint(typeId);
        var activity = blueprint?.Manufacturing;
        if (activity == null)
        {
            blueprint = data.GetBlueprintForProduct(typeId);
            activity = blueprint?.Manufacturing;
        }

        if (blueprint == null || activity == null || activity.Products.Count == 0)
        {
            return null;
        }

        // When the id was a blueprint id, no product matches and the first product is used; the
        // per-run quantity is raised to at least 1.
        var product = activity.Products.FirstOrDefault(p => p.TypeId == typeId) is { TypeId: > 0 } match ? match : activity.Products[0];
        return (blueprint, activity, product.TypeId, Math.Max(1, product.Quantity));
    }

    /// <summary>递归分析生产成本。</summary>
    public async Task<ManufacturingResult?> AnalyzeAsync(ManufacturingRequest request, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // Missing static data throws here, whereas Resolve alone returns null.
        var data = _sde.Data ?? throw new InvalidOperationException("静态数据尚未就绪。");
        var resolved = Resolve(request.TypeId);
        if (resolved == null)
        {
            return null;
        }

        var (blueprint, activity, productTypeId, outputPerRun) = resolved.Value;
        int runs = Math.Max(1, request.Runs);
        int me = Math.Clamp(request.MePercent, 0, 100);
        int te = Math.Clamp(request.TePercent, 0, 100);

        // 收集候选价格范围：顶层材料 + 递归展开出的各级材料。
        var typeSet = new HashSet<int> { productTypeId };
        foreach (var m in activity.Materials)
        {
            typeSet.Add(m.TypeId);
        }

        if (request.Recursive && request.RecursiveDepth > 0)
        {
            // Prefetch stops at MaxDistinctMaterials, so deeper types may get no snapshot and
            // price from MarketSnapshot.Empty. Collection counts the top-level materials as depth 1,
            // one more than BuildNode does, so its limit is one deeper as well.
            CollectRecursive(data, activity, 1, request.RecursiveDepth + 1, typeSet, request.MaxDistinctMaterials);
        }

        // Reports the total before any fetch so progress shows the full type count from the start.
        progress?.Report((0, typeSet.Count));
        var snapshots = await _market.GetSnapshotsAsync(request.Hub.RegionId, request.Hub.StationId, typeSet.ToList(), progress, false, ct).ConfigureAwait(false);
        var refPrices = await _market.GetReferencePricesAsync(false, ct).ConfigureAwait(false);
        double costIndex = await GetCostIndexAsync(request.SystemId, "manufacturing", ct).ConfigureAwait(false);

        // Falls back to MarketSnapshot.Empty when no snapshot was fetched, and passes the
        // reference average price, or 0, for ResolvePrice to use.
        double PriceOf(int typeId, PriceBasis basis) => MarketService.ResolvePrice(
            snapshots.GetValueOrDefault(typeId, MarketSnapshot.Empty),
            basis,
            refPrices.TryGetValue(typeId, out var rp) ? rp.AveragePrice ?? 0d : 0d);

        // 树：每一层是采用「市场采购」还是「自制」由其有效成本递归决定。
        var materials = new List<MaterialNode>(activity.Materials.Count);
        foreach (var mat in activity.Materials)
        {
            // Example: base 10, runs 5, ME 10 gives ceil(9) = 9 per run, so 45.
            long quantity = AdjustQuantity(mat.Quantity, runs, me);
            if (quantity <= 0)
            {
                continue;
            }

            // Each top-level material gets a fresh ancestor set seeded with the product, so a
            // material equal to the product is never expanded.
            var node = BuildNode(data, mat.TypeId, quantity, depth: 0, request, PriceOf, costIndex, new HashSet<int> { productTypeId });
            if (node != null)
            {
                materials.Add(node);
            }
        }

        // 顶层材料的 EIV（按 ME 调整后的数量）。
        double eiv = 0d;
        foreach (var mat in activity.Materials)
        {
            long quantity = AdjustQuantity(mat.Quantity, runs, me);
            if (quantity <= 0)
            {
                continue;
            }

            // EIV prefers the ESI adjusted price and uses the market average only when that is
            // missing or zero; only top-level materials count, as intermediate job fees are added
            // inside BuildNode.
            double adjusted = refPrices.TryGetValue(mat.TypeId, out var rp) ? rp.AdjustedPrice ?? 0d : 0d;
            if (adjusted <= 0)
            {
                adjusted = PriceOf(mat.TypeId, PriceBasis.Average);
            }

            eiv += adjusted * quantity;
        }

        // Example: index 0.05, facility tax 1%, SCC 4% gives 0.10, so an EIV of 1,000,000 costs
        // 100,000.
        double costFactor = costIndex + request.FacilityTaxPercent / 100d + request.SccSurchargePercent / 100d;
        double jobCost = eiv * costFactor;

        long totalOutput = outputPerRun * runs;
        // Sales tax is clamped to 0–100; a price of 100 with 8% tax yields 92 per unit.
        double sellUnitPrice = PriceOf(productTypeId, request.RevenueBasis) * (1d - Math.Clamp(request.SalesTaxPercent, 0d, 100d) / 100d);
        double revenue = sellUnitPrice * totalOutput;

        double materialCost = materials.Sum(n => n.EffectiveCost);
        double marketMaterialCost = materials.Sum(n => n.MarketCost);
        double materialVolume = materials.Sum(n => n.UnitVolume * n.Quantity);
        // TE scales time linearly: 3600 s, 2 runs, TE 20 gives 5760 s.
        double seconds = activity.Seconds * runs * (1d - te / 100d);

        var notes = new List<string>();
        if (costIndex <= 0)
        {
            notes.Add($"星系 {request.SystemId} 没有可用的工业成本指数，工业费按 0 计算。");
        }
        // Added only when at least one top-level material was actually expanded.
        if (request.Recursive && materials.Any(n => n.Children.Count > 0))
        {
            notes.Add("材料成本已按「市场采购 / 自制」中更便宜的一侧计算。");
        }

        notes.Add("材料量按每 run 向上取整后乘以 runs（保守口径，runs=1 时与游戏完全一致）。");

        return new ManufacturingResult
        {
            BlueprintTypeId = blueprint.BlueprintTypeId,
            BlueprintName = _catalog.NameOf(blueprint.BlueprintTypeId),
            ProductTypeId = productTypeId,
            ProductName = _catalog.NameOf(productTypeId),
            OutputPerRun = outputPerRun,
            TotalOutput = totalOutput,
            Runs = runs,
            MePercent = me,
            TePercent = te,
            JobSeconds = seconds,
            Materials = materials,
            MaterialCost = materialCost,
            MaterialCostAllMarket = marketMaterialCost,
            Eiv = eiv,
            CostIndex = costIndex,
            JobCost = jobCost,
            ProductUnitRevenue = sellUnitPrice,
            ProductRevenue = revenue,
            MaterialVolume = materialVolume,
            HubName = request.Hub.Name,
            Notes = string.Join("  ", notes)
        };
    }

    public static long AdjustQuantity(long baseQuantity, int runs, int mePercent)
    {
        if (baseQuantity <= 0)
        {
            return 0;
        }

        // 每 run 按 max(1, ceil(base × (1-ME/100)))：量很小时不会被 ME 压成 0，至少消耗 1；
        // 先按单 run 取整，再乘以 runs。
        int safeRuns = Math.Max(1, runs);
        int safeMe = Math.Clamp(mePercent, 0, 100);
        // Rounding is per run: base 3, ME 10, runs 10 gives ceil(2.7) = 3, so 30, not ceil(27) =
        // 27; base 1 at ME 10 still gives 1.
        long perRun = (long)Math.Ceiling(baseQuantity * (1d - safeMe / 100d));
        return Math.Max(1, perRun) * safeRuns;
    }

    /// <summary>
    /// Types already in the set are not descended again, which also stops cycles; the top-level
    /// materials, which the caller adds first, are still descended. The type cap can stop partway
    /// through a material list.
    /// </summary>
    private static void CollectRecursive(SdeData data, SdeActivity activity, int depth, int maxDepth, HashSet<int> sink, int maxTypes)
    {
        // Depth 1 is the top-level material list; the cap is checked again inside the loop because
        // each Add can reach it.
        if (depth > maxDepth || sink.Count >= maxTypes)
        {
            return;
        }

        foreach (var mat in activity.Materials)
        {
            if (sink.Count >= maxTypes)
            {
                return;
            }

            // At depth 1 the caller has already added these types, so a failed Add is ignored
            // there; deeper, a type already present is not descended again.
            if (!sink.Add(mat.TypeId) && depth > 1)
            {
                continue; // 共享中间件只计一次
            }

            var childBp = data.GetBlueprintForProduct(mat.TypeId)?.Manufacturing;
            if (childBp != null)
            {
                CollectRecursive(data, childBp, depth + 1, maxDepth, sink, maxTypes);
            }
        }
    }

    /// <summary>为一种材料构建子树；数量无效时返回 null。</summary>
    private MaterialNode? BuildNode(SdeData data, int typeId, long quantity, int depth, ManufacturingRequest request,
        Func<int, PriceBasis, double> priceOf, double costIndex, HashSet<int> ancestors)
    {
        if (quantity <= 0)
        {
            return null;
        }

        // The node is priced at CostBasis; an unknown type gets a shipping volume of 0.
        var type = data.GetType(typeId);
        var node = new MaterialNode
        {
            TypeId = typeId,
            Name = _catalog.NameOf(typeId),
            Quantity = quantity,
            UnitPrice = priceOf(typeId, request.CostBasis),
            UnitVolume = type?.ShippingVolume ?? 0d,
            Depth = depth
        };

        var childActivity = data.GetBlueprintForProduct(typeId)?.Manufacturing;
        node.Buildable = childActivity != null;
        // Expansion stops when the type has no blueprint, recursion is off, the depth limit is
        // reached, the type is on the current path, or the blueprint lists no products; top-level
        // nodes are depth 0.
        if (childActivity == null || !request.Recursive || depth >= request.RecursiveDepth || ancestors.Contains(typeId) || childActivity.Products.Count == 0)
        {
            return node;
        }

        // 该中间件需要自制多少次：根据其蓝图的产出量反推。
        long perRunOutput = Math.Max(1, childActivity.Products.FirstOrDefault(p => p.TypeId == typeId)?.Quantity ?? childActivity.Products[0].Quantity);
        int runs = (int)Math.Ceiling(quantity / (double)perRunOutput);

        // Added before descending and removed after, so the set holds only the current path:
        // siblings may expand the same type and only cycles are blocked.
        ancestors.Add(typeId);
        var children = new List<MaterialNode>();
        double selfBuildCost = 0d;
        foreach (var m in childActivity.Materials)
        {
            // Intermediates use the request's ME, clamped inside AdjustQuantity.
            long qty = AdjustQuantity(m.Quantity, runs, request.MePercent);
            if (qty <= 0)
            {
                continue;
            }

            var child = BuildNode(data, m.TypeId, qty, depth + 1, request, priceOf, costIndex, ancestors);
            if (child != null)
            {
                children.Add(child);
                selfBuildCost += child.EffectiveCost;
            }
        }

        ancestors.Remove(typeId);

        // A buildable type whose materials all yield nothing stays a market-only leaf with
        // Expanded left false.
        if (children.Count == 0)
        {
            return node;
        }

        double childMarketSum = children.Sum(c => c.MarketCost);
        double factor = costIndex + request.FacilityTaxPercent / 100d + request.SccSurchargePercent / 100d;
        node.Children = children;
        // The job fee is approximated from the children's market cost: children effective 900,
        // market 1000, factor 0.1 gives 1000.
        node.BuildCost = selfBuildCost + childMarketSum * factor;
        node.Expanded = true;
        return node;
    }

    /// <summary>在可制造产物里模糊搜索。</summary>
    public IReadOnlyList<TypeSearchResult> SearchBuildable(string query, int limit = 50)
    {
        var data = _sde.Data;
        if (data == null)
        {
            return Array.Empty<TypeSearchResult>();
        }

        // Requests four times the limit because the blueprint filter removes entries; the result
        // can still hold fewer than the limit.
        return _catalog.Search(query, limit * 4, publishedOnly: true)
            .Where(r => data.BlueprintByProduct.ContainsKey(r.TypeId))
            .Take(limit)
            .ToList();
    }
}
