using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;
namespace EveDealer.Core.Services;
/// <summary>
/// Result of evaluating an item list against a market hub: per-line prices,
/// the reprocess breakdown per line, and aggregate totals.
/// </summary>
public sealed record ValuationResult
{
    /// <summary>Evaluated lines, most valuable (by total buy) first.</summary>
    public List<ValuationLine> Lines { get; init; } = [];
    /// <summary>Hub the prices were taken from.</summary>
    public string HubName { get; init; } = string.Empty;
    /// <summary>Refining yield percent used for every line.</summary>
    public double RefiningYieldPercent { get; init; }
    /// <summary>Sales tax percent applied to reprocess proceeds.</summary>
    public double SalesTaxPercent { get; init; }
    /// <summary>When the valuation was produced.</summary>
    public DateTimeOffset GeneratedUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Sum of per-line sell totals.</summary>
    public double TotalSell => Lines.Sum(l => l.TotalSell);
    /// <summary>Sum of per-line buy totals.</summary>
    public double TotalBuy => Lines.Sum(l => l.TotalBuy);
    /// <summary>Sum of per-line average totals.</summary>
    public double TotalAverage => Lines.Sum(l => l.TotalAverage);
    /// <summary>Sum of per-line after-tax reprocess proceeds.</summary>
    public double TotalReprocessNet => Lines.Sum(l => l.ReprocessNet);
    /// <summary>Sum of per-line refining gains (vs. selling the line as-is).</summary>
    public double TotalRefineGain => Lines.Sum(l => l.RefineGain);
    /// <summary>Sum of per-line shipping volumes (m³).</summary>
    public double TotalVolume => Lines.Sum(l => l.TotalVolume);
    /// <summary>Number of evaluated lines.</summary>
    public int LineCount => Lines.Count;
}
/// <summary>
/// High-level, hub-side valuation of an arbitrary item list.
/// </summary>
public sealed class ValuationService
{
    private readonly EsiClient _esi;
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;
    public ValuationService(EsiClient esi, SdeRepository sde, MarketService market,
        TypeCatalog catalog)
    {
        _esi = esi;
        _sde = sde;
        _market = market;
        _catalog = catalog;
    }
    /// <summary>
    /// Reads the refining yield and station-take rate of a specific station
    /// from the public ESI endpoint. Returns null when the station is not found.
    /// </summary>
    public async Task<(double Efficiency, double StationTake, string Name)?> GetStationRefiningInfoAsync(
        long stationId, CancellationToken ct = default)
    {
        // Only a not-found ESI error is turned into null; every other ESI failure or cancellation
        // reaches the caller.
        try
        {
            var station = await _esi
                .GetAsync<EsiStation>($"/universe/stations/{stationId}/",
                    EsiRequestOptions.Public, ct).ConfigureAwait(false);
            if (station == null)
                return null;
            return (station.ReprocessingEfficiency, station.ReprocessingStationsTake, station.Name);
        }
        catch (EsiException ex) when (ex.IsNotFound)
        {
            return null;
        }
    }
    /// <summary>
    /// Values item lines against a hub with explicit refining parameters.
    /// </summary>
    /// <param name="hub">Source hub for prices.</param>
    /// <param name="items">(TypeId, Quantity) pairs.</param>
    /// <param name="refiningYieldPercent">Refining yield used for every line.</param>
    /// <param name="salesTaxPercent">Applied to the gross reprocess proceeds.</param>
    /// <param name="progress">Optional (done, total) progress while prices are fetched.</param>
    public async Task<ValuationResult> EvaluateAsync(TradeHub hub,
        IReadOnlyList<(int TypeId, long Quantity)> items,
        double refiningYieldPercent, double salesTaxPercent,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        var data = _sde.Data ?? throw new InvalidOperationException("静态数据尚未就绪。");
        // Drops non-positive type ids and quantities. Duplicate type ids are not merged, so each
        // becomes its own line.
        var cleaned = items.Where(i => i.TypeId > 0 && i.Quantity > 0).ToList();
        // Nothing left to value: return an empty result that still carries the hub and parameters,
        // without any market calls.
        if (cleaned.Count == 0)
            return new ValuationResult { HubName = hub.Name,
                RefiningYieldPercent = refiningYieldPercent, SalesTaxPercent = salesTaxPercent };
        // Fetch prices for the union of requested items and every product any
        // of them could reprocess into — one bulk pass also covers the
        // subsequent refining breakdown.
        var ids = new HashSet<int>(cleaned.Select(i => i.TypeId));
        // Add every reprocessing product so the breakdown below can price outputs from the same
        // snapshot set.
        foreach (var (id, _) in cleaned)
            foreach (var m in data.GetTypeMaterials(id))
                ids.Add(m.TypeId);
        // Reports the full id count up front, products included, so the total can exceed the
        // number of lines.
        progress?.Report((0, ids.Count));
        var snapshots = await _market
            .GetSnapshotsAsync(hub.RegionId, hub.StationId, ids.ToList(), progress, ct: ct)
            .ConfigureAwait(false);
        // Used only for the average column. A missing entry or a null average leaves it at 0,
        // which triggers the mid-price fallback below.
        var reference = await _market.GetReferencePricesAsync(ct: ct).ConfigureAwait(false);
        var result = new List<ValuationLine>(cleaned.Count);
        foreach (var (id, qty) in cleaned)
        {
            var type = data.GetType(id);
            // The type can be absent from static data. The line then gets volume 0 and portion
            // size 1 instead of failing.
            var line = new ValuationLine
            {
                TypeId = id,
                Name = _catalog.NameOf(id),
                Quantity = qty,
                UnitVolume = type?.ShippingVolume ?? 0,
                PortionSize = type?.PortionSize ?? 1
            };
            // Ids without a snapshot fall back to the empty snapshot, so the line is still
            // produced.
            var snap = snapshots.GetValueOrDefault(id, MarketSnapshot.Empty);
            line.UnitSell = snap.BestSell;
            line.UnitBuy = snap.BestBuy;
            if (reference.TryGetValue(id, out var price))
                line.UnitAverage = price.AveragePrice ?? 0;
            // Fall back to the mid price on the hub when averages are missing.
            if (line.UnitAverage <= 0)
                line.UnitAverage = snap.MidPrice;
            var materials = data.GetTypeMaterials(id);
            if (materials.Count > 0)
            {
                line.CanReprocess = true;
                // Portions and outputs come from the same quantity and portion size, so the
                // breakdown matches the reported portion count.
                line.Portions = RefiningCalculator.Portions(qty, line.PortionSize);
                var outputs = RefiningCalculator.ComputeOutputs(materials, qty,
                    line.PortionSize, refiningYieldPercent);
                double gross = 0;
                foreach (var o in outputs)
                {
                    var snapOut = snapshots.GetValueOrDefault(o.TypeId, MarketSnapshot.Empty);
                    // Values outputs at best buy, the instant-sale price, and uses best sell only
                    // when there are no buy orders.
                    var unit = snapOut.BestBuy > 0 ? snapOut.BestBuy : snapOut.BestSell;
                    var total = unit * o.Quantity;
                    gross += total;
                    line.ReprocessOutputs.Add(new ReprocessLine(o.TypeId, _catalog.NameOf(o.TypeId),
                        o.Quantity, unit, total));
                }
                line.ReprocessGross = gross;
                // The tax is clamped to 0–100 so net never exceeds gross or goes negative. For
                // example, gross 1,000,000 at 8% gives 920,000.
                line.ReprocessNet = gross * (1 - Math.Clamp(salesTaxPercent, 0, 100) / 100.0);
                // Sorted only after summing. The order is for display and does not change the
                // gross.
                line.ReprocessOutputs = [.. line.ReprocessOutputs.OrderByDescending(o => o.TotalPrice)];
            }
            result.Add(line);
        }
        return new ValuationResult
        {
            Lines = [.. result.OrderByDescending(l => l.TotalBuy)],
            HubName = hub.Name,
            RefiningYieldPercent = refiningYieldPercent,
            SalesTaxPercent = salesTaxPercent
        };
    }
    /// <summary>
    /// Values the refining output of every published reprocessable item in the
    /// supplied categories by taking portion size worth of each one — a "what
    /// does each ore refine into" table. Capped to <paramref name="maxTypes"/> items.
    /// </summary>
    public async Task<ValuationResult> BuildRefiningTableAsync(TradeHub hub,
        double refiningYieldPercent, double salesTaxPercent,
        IReadOnlyCollection<int>? categoryFilter = null, int maxTypes = 120,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        var data = _sde.Data ?? throw new InvalidOperationException("静态数据尚未就绪。");
        var cat = categoryFilter ?? [25]; // default: ore category
        // Only types with reprocessing materials qualify. Sorting by name before Take makes the
        // capped selection the alphabetically first maxTypes, stable between runs.
        var selected = data.TypeMaterials.Keys
            .Select(id => data.GetType(id)).Where(t => t != null)
            .Where(t => t!.Published && cat.Contains(t.CategoryId))
            .OrderBy(t => t!.Name, StringComparer.OrdinalIgnoreCase)
            .Take(maxTypes)
            .Select(t => (t!.TypeId, (long)t.PortionSize)).ToList();
        if (selected.Count == 0)
            return new ValuationResult { HubName = hub.Name,
                RefiningYieldPercent = refiningYieldPercent, SalesTaxPercent = salesTaxPercent };
        // Each type is valued as exactly one portion, so every row shows a single batch's refine
        // output.
        return await EvaluateAsync(hub, selected, refiningYieldPercent, salesTaxPercent,
            progress, ct).ConfigureAwait(false);
    }
    /// <summary>A compact summary of a valuation: line count, isk totals and gains.</summary>
    public static string Summarize(ValuationResult result)
    {
        if (result.LineCount == 0)
            return "没有可估价的项目。";
        // Counts lines where refining strictly beats selling as-is; a zero gain is not counted.
        int refinable = result.Lines.Count(l => l.CanReprocess && l.RefineGain > 0);
        int reprocessable = result.Lines.Count(l => l.CanReprocess);
        return $"共 {result.LineCount} 项，其中 {reprocessable} 项可精炼；{refinable} 项精炼后更赚。" +
               $"直接卖出合计 {Fmt.Isk(result.TotalBuy)} ISK，" +
               $"精炼后合计 {Fmt.Isk(result.TotalReprocessNet)} ISK" +
               $"（回收率 {result.RefiningYieldPercent:0.#}%，销售税 {result.SalesTaxPercent:0.##}%）。";
    }
}
