/*
 * Holds an immutable depth summary of a buy order book for one take quantity, and tells real depth
 * apart from an empty book through HasData.
 */
namespace EveDealer.Core.Services;

/// <summary>
/// 买方订单簿的「按数量走到哪一档」指标：
/// 倒卖按生产吞吐持续拿货，价格取的是整个订单簿最高价时会高估售价、虚高利润。
/// </summary>
public sealed record MarketDepth(
    /// <summary>吃下第一个单位能拿到的最高价。</summary>
    double BestPrice,

    /// <summary>按本次吃货量吃到的最低价（最差档）。</summary>
    double WorstPrice,

    /// <summary>按本次吃货量逐档加权后的单均价。</summary>
    double WeightedAveragePrice,

    /// <summary>订单簿上能吃掉的全部数量。</summary>
    long AvailableVolume,

    /// <summary>本次吃货量预计总收入（不含销售税之前的总卖价）。</summary>
    double TotalCost)
{
    /// <summary>
    /// All fields are zero, so HasData is false for this instance.
    /// </summary>
    public static readonly MarketDepth Empty = new(0d, 0d, 0d, 0L, 0d);

    /// <summary>
    /// Both checks must pass: a book with AvailableVolume 500 but BestPrice 0 still reports no
    /// data.
    /// </summary>
    public bool HasData => AvailableVolume > 0 && BestPrice > 0d;
}
