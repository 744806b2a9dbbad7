namespace EveDealer.Core.Services;

/// <summary>某物品在某枢纽（或整个区域）的最优买卖价与挂单量。</summary>
public sealed record MarketSnapshot(
    int TypeId,
    int RegionId,
    long LocationId,
    double BestSell,
    double BestBuy,
    long SellVolume,
    long BuyVolume,
    int SellOrderCount,
    int BuyOrderCount)
{
    public static readonly MarketSnapshot Empty = new(0, 0, 0, 0d, 0d, 0L, 0L, 0, 0);

    /// <summary>两侧都有价时取均值，否则取有价的一侧，都没有为 0。</summary>
    public double MidPrice => BestSell > 0 && BestBuy > 0
        ? (BestSell + BestBuy) / 2d
        : BestSell > 0 ? BestSell : BestBuy > 0 ? BestBuy : 0d;
}
