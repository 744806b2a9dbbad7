/*
 * Builds a per-cycle profit table for planetary production schematics from the static data and
 * live hub prices. ComputeTiers walks the schematic graph once and assigns each product a level
 * from its inputs' levels. AnalyzeAsync then gathers every input and output type of every
 * schematic, fetches hub snapshots and reference prices in one batch, and prices each schematic's
 * inputs and first output through a shared local resolver. The result comes back sorted by profit
 * per hour, which Summarize depends on when it treats the first line as the best.
 */
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>一条行星工业配方的单循环分析结果。</summary>
public sealed record PiProductLine
{
    public int SchematicId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Tier { get; init; }
    public int OutputTypeId { get; init; }
    public string OutputName { get; init; } = string.Empty;
    public long OutputQuantity { get; init; }
    public IReadOnlyList<PiInputLine> Inputs { get; init; } = Array.Empty<PiInputLine>();
    public int CycleTime { get; init; }
    public double OutputUnitPrice { get; init; }
    public double OutputRevenue { get; init; }
    public double InputCost { get; init; }
    public double Profit { get; init; }
    /// <summary>
    /// Zero when revenue is not positive, so a schematic whose output has no price never divides by
    /// zero.
    /// </summary>
    public double MarginPercent => OutputRevenue > 0d ? Profit / OutputRevenue * 100d : 0d;
    /// <summary>
    /// Cycle time is in seconds: a profit of 1000 over an 1800-second cycle gives 1000 / 1800 ×
    /// 3600 = 2000 per hour.
    /// </summary>
    public double ProfitPerHour => CycleTime <= 0 ? 0d : Profit / CycleTime * 3600d;
    public double OutputVolume { get; init; }
    /// <summary>
    /// Shipping volume moved per hour, scaled the same way as ProfitPerHour.
    /// </summary>
    public double VolumePerHour => CycleTime <= 0 ? 0d : OutputVolume * 3600d / CycleTime;
    public string TierLabel => $"P{Tier}";
    public string InputSummary => string.Join(" + ", Inputs.Select(i => $"{i.Name}×{i.Quantity}"));
}

/// <summary>
/// 行星工业（PI）分析：从 SDE 的配方表推导「P1→P2→P3→P4」生产链，
/// 结合交易枢纽的实时价格算出每条配方的单循环利润与每小时利润。
///   * 数量、周期、材料全部来自 SDE；
///   * 层级由依赖关系机械推导，而不是人工标注。
/// 原材料按市场价计入成本。
/// </summary>
public sealed class PlanetaryService
{
    /// <summary>
    /// Supplies the schematic data; AnalyzeAsync requires its Data to be loaded.
    /// </summary>
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;

    public PlanetaryService(SdeRepository sde, MarketService market, TypeCatalog catalog)
    {
        _sde = sde;
        _market = market;
        _catalog = catalog;
    }

    /// <summary>
    /// 计算每个 PI 产物的层级（P1–P4）。从输出反推：
    ///   tier(x) = max(0, tier(inputs of the schematic producing x)) + 1
    /// 同一产物若出现在多个配方的输出里（极少数），取第一个产生它的配方。
    /// </summary>
    public static Dictionary<int, int> ComputeTiers(SdeData data)
    {
        // 每个 PI 产物对应的配方（一条）
        var producer = new Dictionary<int, int>();
        // TryAdd keeps the first schematic met in the dictionary's enumeration order, so later
        // producers of the same type are ignored.
        foreach (var scheme in data.Schematics.Values)
        {
            foreach (var output in scheme.Outputs)
            {
                producer.TryAdd(output.TypeId, scheme.SchematicId);
            }
        }

        var memo = new Dictionary<int, int>();
        // The keys are copied first because TierOf writes to memo, not producer, but each
        // top-level call starts with a fresh visiting set.
        foreach (var typeId in producer.Keys.ToList())
        {
            TierOf(typeId, data, producer, memo, []);
        }

        // The memo also holds the schematic inputs reached during recursion, so raw materials
        // appear with level 0.
        return memo; // key = 产物 typeId，value = 层级（0 表示没有对应配方，即纯原材料）
    }

    private static int TierOf(
        int typeId,
        SdeData data,
        Dictionary<int, int> producer,
        Dictionary<int, int> memo,
        HashSet<int> visiting)
    {
        // Memoisation makes each type's level computed once, even when many schematics share it as
        // an input.
        if (memo.TryGetValue(typeId, out var cached))
        {
            return cached;
        }

        if (!producer.TryGetValue(typeId, out var schemeId))
        {
            // 不是任何配方的输出，视作原材料（P0 或市场物品）
            memo[typeId] = 0;
            return 0;
        }

        // Add fails only when the type is already on the current recursion path, which means a
        // cycle.
        if (!visiting.Add(typeId))
        {
            // 防御性：理论上游戏数据不会成环，万一成环就退到 P1，避免死循环
            memo[typeId] = 1;
            return 1;
        }

        var scheme = data.Schematics[schemeId];
        var maxInput = 0;
        foreach (var input in scheme.Inputs)
        {
            // Example: a product made from two level-1 inputs gets max(1, 1) + 1 = 2, and a
            // level-1 product made from raw materials gets 0 + 1.
            var tier = TierOf(input.TypeId, data, producer, memo, visiting);
            if (tier > maxInput)
            {
                maxInput = tier;
            }
        }

        // Removed after its inputs are done so a type reached again by a different, non-cyclic
        // path is not mistaken for a cycle.
        visiting.Remove(typeId);
        memo[typeId] = maxInput + 1;
        return memo[typeId];
    }

    public async Task<List<PiProductLine>> AnalyzeAsync(
        TradeHub hub,
        PriceBasis costBasis = PriceBasis.Sell,
        PriceBasis revenueBasis = PriceBasis.Buy,
        double salesTaxPercent = 4.5,
        IProgress<(int CurrentPage, int TotalPages)>? progress = null,
        CancellationToken ct = default)
    {
        // Fails fast rather than returning an empty table when the static data is not loaded yet.
        var data = _sde.Data ?? throw new InvalidOperationException("静态数据尚未就绪。");
        if (data.Schematics.Count == 0)
        {
            return []; // SDE 不含行星工业数据
        }

        var tiers = ComputeTiers(data);
        var typeIds = new HashSet<int>();
        foreach (var scheme in data.Schematics.Values)
        {
            foreach (var input in scheme.Inputs)
            {
                typeIds.Add(input.TypeId);
            }

            foreach (var output in scheme.Outputs)
            {
                typeIds.Add(output.TypeId);
            }
        }

        // Reports a starting point before any market pages are fetched; the snapshot call receives
        // the same progress sink afterwards.
        progress?.Report((0, typeIds.Count));
        var snapshots = await _market.GetSnapshotsAsync(hub.RegionId, hub.StationId, typeIds.ToList(),
            progress, ct: ct).ConfigureAwait(false);
        // Reference averages serve as the fallback when the hub has no usable order for a type.
        var refPrices = await _market.GetReferencePricesAsync(ct: ct).ConfigureAwait(false);
        // 销售税按百分比从产出收入中扣除。
        var feeFactor = 1d - Math.Clamp(salesTaxPercent, 0d, 100d) / 100d;

        // Inputs use costBasis and outputs revenueBasis, so by default inputs are bought at sell
        // prices and outputs sold into buy orders.
        var lines = new List<PiProductLine>(data.Schematics.Count);
        foreach (var scheme in data.Schematics.Values)
        {
            // 没有输出的配方跳过；有输出时只取第一个输出
            if (scheme.Outputs.Count == 0)
            {
                continue;
            }

            var output = scheme.Outputs[0];
            var inputs = new List<PiInputLine>(scheme.Inputs.Count);
            double inputCost = 0d;
            foreach (var input in scheme.Inputs)
            {
                var unit = ResolvePrice(input.TypeId, costBasis);
                var total = unit * input.Quantity;
                inputCost += total;
                inputs.Add(new PiInputLine(input.TypeId, _catalog.NameOf(input.TypeId),
                    input.Quantity, unit, total));
            }

            // Tax is taken off the unit price: at 4.5% the factor is 0.955, so a gross price of
            // 100 becomes 95.5 before multiplying by the output quantity.
            var gross = ResolvePrice(output.TypeId, revenueBasis);
            var outputUnitPrice = gross * feeFactor;
            var outputRevenue = outputUnitPrice * output.Quantity;
            // A type missing from the static data contributes zero shipping volume below.
            var outputType = data.GetType(output.TypeId);

            lines.Add(new PiProductLine
            {
                SchematicId = scheme.SchematicId,
                Name = _catalog.NameOf(output.TypeId),
                Tier = tiers.GetValueOrDefault(output.TypeId, 0),
                OutputTypeId = output.TypeId,
                OutputName = _catalog.NameOf(output.TypeId),
                OutputQuantity = output.Quantity,
                Inputs = inputs.OrderByDescending(i => i.TotalPrice).ToList(),
                CycleTime = scheme.CycleTime,
                OutputUnitPrice = outputUnitPrice,
                OutputRevenue = outputRevenue,
                InputCost = inputCost,
                Profit = outputRevenue - inputCost,
                OutputVolume = (outputType?.ShippingVolume ?? 0d) * output.Quantity,
            });
        }

        // Descending order makes lines[0] the best per-hour schematic for Summarize.
        return lines.OrderByDescending(l => l.ProfitPerHour).ToList();

        double ResolvePrice(int typeId, PriceBasis basis)
        {
            // A type with no snapshot falls back to the empty snapshot, and a missing reference
            // price to 0, so every type resolves to a number.
            _ = snapshots.TryGetValue(typeId, out var snapshot);
            snapshot ??= MarketSnapshot.Empty;
            _ = refPrices.TryGetValue(typeId, out var reference);
            return MarketService.ResolvePrice(snapshot, basis, reference?.AveragePrice ?? 0);
        }
    }

    /// <summary>按层级汇总 PI 分析结果，便于在界面上做快速筛选/摘要。</summary>
    public static IReadOnlyList<(int Tier, int Count, double TopProfitPerHour)> SummarizeByTier(
        IReadOnlyList<PiProductLine> lines) =>
        lines.GroupBy(l => l.Tier)
            .OrderBy(g => g.Key)
            .Select(g => (Tier: g.Key, Count: g.Count(), TopProfitPerHour: g.Max(l => l.ProfitPerHour)))
            .ToList();

    /// <summary>
    /// Expects the list sorted as AnalyzeAsync returns it, since only the first line is reported.
    /// </summary>
    public static string Summarize(IReadOnlyList<PiProductLine> lines)
    {
        if (lines.Count == 0)
        {
            return "没有可用的行星工业配方数据。";
        }

        var best = lines[0];
        return $"共 {lines.Count} 个行星工业配方；当前每小时收益最高的是 {best.Name}（{best.TierLabel}，{Fmt.Isk(best.ProfitPerHour)} ISK/小时，" +
               $"单循环 {Fmt.Isk(best.Profit)} ISK）。";
    }
}
