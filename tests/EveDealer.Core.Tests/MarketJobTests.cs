/*
 * Runs the market, valuation, trade, manufacturing and planetary services end to end against the
 * StubServer's ESI data. Each test gets its context from stub.ReadyAsync, which loads or builds
 * the static data first so that catalog and blueprint lookups work. The expected figures follow
 * from the server's responses.
 */
using EveDealer.Core.Config;
using EveDealer.Core.Services;

namespace EveDealer.Core.Tests;

[Collection("stub")]
public class MarketJobTests(StubFixture stub)
{
    [Fact]
    public async Task QuerySearchCompareHistoryAndGroupPath()
    {
        using var context = await stub.ReadyAsync();
        var item = context.Catalog.Search("trit", 80, publishedOnly: true).First();
        Assert.Equal(34, item.TypeId);

        // One quote comes back per configured trade hub, in profile order. Hubs after the second
        // come back empty, with a mid price of 0.
        var quotes = await context.Market.CompareHubsAsync(34, context.Profile.TradeHubs);
        Assert.Equal(5, quotes.Count);
        var jita = quotes[0].Snapshot;
        Assert.Equal((5.0, 4.5, 1_500_000L, 2_000_000L, 2, 1),
            (jita.BestSell, jita.BestBuy, jita.SellVolume, jita.BuyVolume, jita.SellOrderCount, jita.BuyOrderCount));
        Assert.Equal((6.0, 5.6), (quotes[1].Snapshot.BestSell, quotes[1].Snapshot.BestBuy));
        Assert.All(quotes.Skip(2), q => Assert.Equal(0, q.Snapshot.MidPrice));

        var history = await context.Market.GetHistoryAsync(10000002, 34);
        Assert.Equal(3_000_000, history.Sum(h => h.Volume));
        // The newest history entry is dated yesterday, compared in UTC.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(-1), history.Max(h => h.Date).UtcDateTime.Date);
        Assert.Empty(await context.Market.GetHistoryAsync(10000002, 424242));   // ESI 404 → 无历史

        // The path runs from the broadest group down to the item's own group, joined with " / ".
        Assert.Equal("Manufacture & Research / Materials / Minerals", await context.Market.GetMarketGroupPathAsync(item.MarketGroupId));
    }

    [Fact]
    public async Task ValuationListRefiningTableAndStationYield()
    {
        using var context = await stub.ReadyAsync();
        var jita = context.Profile.TradeHubs[0];

        var result = await context.Valuation.EvaluateAsync(jita, [(1230, 1000), (34, 10000)], 50, 4.5);
        // Here the 45,000 line for type 34 (10,000 units at 4.5) comes before the 18,000 line for
        // type 1230. Together they make the 63,000 total.
        Assert.Equal([34, 1230], result.Lines.Select(l => l.TypeId));
        var veldspar = result.Lines[1];
        // ReprocessNet of 8,595 is the 2,000 refined units of type 34 at 4.5 (9,000) less 4.5%.
        // That is below the 18,000 direct buy value, hence the sell-directly recommendation.
        Assert.Equal((18_000d, 10L, 8595d), (veldspar.TotalBuy, veldspar.Portions, veldspar.ReprocessNet));
        Assert.Equal(2000, veldspar.ReprocessOutputs.Single().Quantity);
        Assert.Equal("直接卖更划算", veldspar.Recommendation);
        // Type 34 gets the not-refinable label.
        Assert.Equal("不可精炼", result.Lines[0].Recommendation);
        Assert.Equal(63_000, result.TotalBuy);

        var table = await context.Valuation.BuildRefiningTableAsync(jita, 50, 4.5);
        Assert.Equal(["Scordite", "Veldspar"], table.Lines.OrderBy(l => l.Name).Select(l => l.Name));
        Assert.Equal(709.0875, table.Lines.Single(l => l.TypeId == 1228).ReprocessNet, 6);

        var station = await context.Valuation.GetStationRefiningInfoAsync(jita.StationId);
        Assert.Equal((0.5, 0.05), (station!.Value.Efficiency, station.Value.StationTake));
        // A 5% station take scales the base yield by 0.95, giving 62.49 here.
        Assert.Equal(62.49, RefiningCalculator.EstimateYieldPercent(station.Value.Efficiency, station.Value.StationTake), 2);
        // An unknown station yields null rather than an error.
        Assert.Null(await context.Valuation.GetStationRefiningInfoAsync(60099999));
    }

    [Fact]
    public async Task TradeScanBetweenHubsWithJumps()
    {
        using var context = await stub.ReadyAsync();
        var hubs = context.Profile.TradeHubs;
        var request = new TradeScanRequest { Source = hubs[0], Target = hubs[1], ComputeJumps = true };

        var found = await context.Trade.ScanAsync(request);

        Assert.Equal([34, 587], found.Select(o => o.TypeId));
        Assert.Equal(264_000, found[0].TotalNetProfit(4.5, 1.5), 3);
        Assert.Equal(81_600, found[1].TotalNetProfit(4.5, 1.5), 3);
        // Jump counts: 3 to the second hub and 4 to the fourth.
        Assert.Equal(3, await context.Trade.GetRouteJumpsAsync(hubs[0].SystemId, hubs[1].SystemId));
        Assert.Equal(4, await context.Trade.GetRouteJumpsAsync(hubs[0].SystemId, hubs[3].SystemId));
    }

    [Fact]
    public async Task ManufacturingBuildsTheCheaperComponentItself()
    {
        using var context = await stub.ReadyAsync();
        // Type 587 is the only type with a blueprint that matches "rif".
        Assert.Equal([587], context.Manufacturing.SearchBuildable("rif").Select(r => r.TypeId));

        var result = await context.Manufacturing.AnalyzeAsync(new ManufacturingRequest { Hub = context.Profile.TradeHubs[0], TypeId = 587 });

        Assert.NotNull(result);
        Assert.Equal(691, result.BlueprintTypeId);
        var ram = result.Materials.Single(m => m.TypeId == 11476);
        // Component 11476 is marked 自制 (built in-house) with its two inputs as children, because
        // building it is cheaper than buying it.
        Assert.Equal(("自制", 2), (ram.BestSource, ram.Children.Count));
        Assert.Equal(1773.225, ram.EffectiveCost, 6);
        Assert.Equal(9873.225, result.MaterialCost, 6);
        Assert.Equal(650, result.JobCost, 6);
        Assert.Equal(477_500, result.ProductRevenue, 6);
        Assert.Equal(4800, result.JobSeconds);
        var shallow = await context.Manufacturing.AnalyzeAsync(new ManufacturingRequest { Hub = context.Profile.TradeHubs[0], TypeId = 587, RecursiveDepth = 1 });
        Assert.Equal(1773.225, shallow!.Materials.Single(m => m.TypeId == 11476).EffectiveCost, 6);   // 最深一层也取到报价
        // Type 34 has no blueprint, so the analysis returns null.
        Assert.Null(await context.Manufacturing.AnalyzeAsync(new ManufacturingRequest { Hub = context.Profile.TradeHubs[0], TypeId = 34 }));
    }

    [Fact]
    public async Task PlanetarySchematicsByTier()
    {
        using var context = await stub.ReadyAsync();

        var lines = await context.Planetary.AnalyzeAsync(context.Profile.TradeHubs[0], PriceBasis.Sell, PriceBasis.Buy, 4.5);

        Assert.Equal(["Fertilizer", "Water", "Bacteria"], lines.Select(l => l.Name));
        Assert.Equal((2, 200d), (lines[0].Tier, lines[0].ProfitPerHour));
        Assert.Equal(-14_720, lines[1].ProfitPerHour, 6);
        // SummarizeByTier counts lines per tier in ascending tier order: two tier-1 schematics and
        // one tier-2.
        Assert.Equal([(1, 2), (2, 1)], PlanetaryService.SummarizeByTier(lines).Select(t => (t.Tier, t.Count)));
    }
}
