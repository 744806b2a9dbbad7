/*
 * Checks the pure pricing rules on a hand-built order book: snapshot best prices, book depth,
 * refining portions and outputs, and trade profit figures. Book holds two sell and two buy orders
 * at station 60003760 plus one of each at location 1, so station-only and region-wide results
 * differ.
 */
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Services;

namespace EveDealer.Core.Tests;

public class MarketRulesTests
{
    private static EsiMarketOrder Order(long location, bool buy, double price, int volume)
        => new() { LocationId = location, IsBuyOrder = buy, Price = price, VolumeRemain = volume };

    private static readonly EsiMarketOrder[] Book =
    [
        Order(60003760, false, 6, 80), Order(60003760, false, 5, 60), Order(1, false, 4, 10),
        Order(60003760, true, 3, 20), Order(60003760, true, 3.5, 5), Order(1, true, 4.5, 7),
    ];

    [Fact]
    public void SnapshotTakesBestPricesAtTheStationOrAcrossTheRegion()
    {
        var station = MarketService.BuildSnapshot(34, 10000002, 60003760, Book);
        // At the station the lowest sell is 5 (80 + 60 = 140 units) and the highest buy is 3.5 (20
        // + 5 = 25 units). The mid price is (5 + 3.5) / 2.
        Assert.Equal((5d, 3.5d, 140L, 25L, 2, 2),
            (station.BestSell, station.BestBuy, station.SellVolume, station.BuyVolume, station.SellOrderCount, station.BuyOrderCount));
        Assert.Equal(4.25, station.MidPrice);

        // Station 0 means the whole region, which adds location 1's cheaper sell at 4 and higher
        // buy at 4.5.
        var region = MarketService.BuildSnapshot(34, 10000002, 0, Book);
        Assert.Equal((4d, 4.5d, 150L, 32L), (region.BestSell, region.BestBuy, region.SellVolume, region.BuyVolume));

        var sellOnly = MarketService.BuildSnapshot(34, 1, 60003760, Book.Where(o => !o.IsBuyOrder));
        // With no buy orders the mid price falls back to the best sell; with no orders at all it
        // is 0.
        Assert.Equal(5, sellOnly.MidPrice);
        Assert.Equal(0, MarketSnapshot.Empty.MidPrice);
    }

    [Fact]
    public void DepthWalksTheBookBestFirstUpToTheVolume()
    {
        var sell = MarketService.BuildDepth(Book, buySide: false, stationId: 60003760, maxVolume: 100);
        // The book is walked best first: 60 units at 5 (300), then 40 of the 80 units at 6 (240).
        // That makes 540 for 100 units, an average of 5.4.
        Assert.Equal((5d, 6d, 5.4d, 100L, 540d), (sell.BestPrice, sell.WorstPrice, sell.WeightedAveragePrice, sell.AvailableVolume, sell.TotalCost));

        var buy = MarketService.BuildDepth(Book, buySide: true, stationId: 0);
        Assert.Equal((4.5d, 3d, 32L), (buy.BestPrice, buy.WorstPrice, buy.AvailableVolume));

        Assert.False(MarketService.BuildDepth([], false, 0).HasData);
    }

    [Fact]
    public void RefiningCountsWholePortionsAndFloorsOutputs()
    {
        Assert.Equal(2, RefiningCalculator.Portions(250, 100));
        Assert.Equal(0, RefiningCalculator.Portions(50, 100));
        // With a portion size of 0, every unit counts as a portion.
        Assert.Equal(7, RefiningCalculator.Portions(7, 0));

        var outputs = RefiningCalculator.ComputeOutputs([new SdeMaterial(34, 400), new SdeMaterial(35, 1)], 250, 100, 30);
        Assert.Equal(240, Assert.Single(outputs).Quantity);   // 400 × 2 × 0.3; 0.6 of type 35 dropped
        // A yield of 150 still gives 800, the full 400 × 2, so the yield is capped at 100 percent.
        Assert.Equal(800, RefiningCalculator.ComputeOutputs([new SdeMaterial(34, 400)], 200, 100, 150)[0].Quantity);

        Assert.Equal(65.78, RefiningCalculator.EstimateYieldPercent(0, 0), 2);
        // Station take scales the estimate by (1 − take).
        Assert.Equal(65.78 * 0.95, RefiningCalculator.EstimateYieldPercent(0.5, 0.05), 2);
    }

    [Fact]
    public void TradeOpportunityProfitFigures()
    {
        var o = new TradeOpportunity { BuyPrice = 100, SellPrice = 120, SourceVolume = 50, TargetVolume = 30, UnitVolume = 2 };

        Assert.Equal(30, o.TradeableVolume);
        Assert.Equal(20, o.UnitProfit);
        Assert.Equal(20, o.UnitProfitPercent);
        // 12.8 is the 20 margin less 6% (4.5 + 1.5) of the 120 sell price. The total is 12.8 × 30
        // tradeable units, and the per-m³ figure is 12.8 / 2.
        Assert.Equal(12.8, o.NetUnitProfit(4.5, 1.5), 6);
        Assert.Equal(384, o.TotalNetProfit(4.5, 1.5), 6);
        Assert.Equal(6.4, o.ProfitPerM3(4.5, 1.5), 6);
        // A zero unit volume gives 0 per m³.
        Assert.Equal(0, new TradeOpportunity { BuyPrice = 1, SellPrice = 2 }.ProfitPerM3(0, 0));
    }
}
