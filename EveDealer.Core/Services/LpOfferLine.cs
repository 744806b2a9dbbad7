/*
 * Holds one LP offer's priced inputs and derives total cost, profit, ISK per LP, margin and volume
 * from them, while LpHolding formats a one-line summary of an LP balance using Fmt for numbers.
 */
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

public sealed record LpRequiredLine(int TypeId, string Name, long Quantity, double UnitPrice, double TotalPrice);

public sealed record LpOfferLine
{
    public int OfferId { get; init; }
    public int CorporationId { get; init; }
    public string CorporationName { get; init; } = string.Empty;
    public int TypeId { get; init; }
    public string TypeName { get; init; } = string.Empty;
    public long Quantity { get; init; }
    public int LpCost { get; init; }
    public int AkCost { get; init; }
    public double IskCost { get; init; }
    public IReadOnlyList<LpRequiredLine> RequiredItems { get; init; } = Array.Empty<LpRequiredLine>();
    public double RequiredItemsCost { get; init; }
    public double TotalCost => IskCost + RequiredItemsCost;
    public double OutputUnitPrice { get; init; }
    public double Revenue { get; init; }
    /// <summary>
    /// Profit subtracts ISK cost plus required-item cost from revenue, e.g. revenue 1000, ISK cost
    /// 300 and items 200 give 500.
    /// </summary>
    public double Profit => Revenue - TotalCost;
    /// <summary>
    /// Zero or negative LP cost yields 0 instead of dividing; 500 profit over 250 LP gives 2.
    /// </summary>
    public double IskPerLp => LpCost <= 0 ? 0 : Profit / LpCost;
    /// <summary>
    /// A share of revenue in percent, so 500 profit on 1000 revenue gives 50; non-positive revenue
    /// yields 0.
    /// </summary>
    public double MarginPercent => Revenue <= 0 ? 0 : Profit / Revenue * 100;
    public double UnitVolume { get; init; }
    public double TotalVolume => UnitVolume * Quantity;
    public long BuyVolume { get; init; }

    /// <summary>True when the buy volume cannot absorb the full quantity.</summary>
    public bool HasLiquidityWarning => BuyVolume < Quantity;
    /// <summary>
    /// Empty when buy volume covers the quantity; otherwise it states the buy count, or, with no
    /// buy orders, that the price came from sell orders and is optimistic.
    /// </summary>
    public string LiquidityNote => BuyVolume < Quantity
        ? (BuyVolume > 0 ? $"买盘仅 {BuyVolume} 件" : "无买盘（按卖单估价，偏乐观）")
        : string.Empty;
    /// <summary>
    /// A dash when there are no required items; otherwise each item appears as name×quantity,
    /// joined with " + ".
    /// </summary>
    public string RequiredSummary => RequiredItems.Count == 0
        ? "—"
        : string.Join(" + ", RequiredItems.Select(r => $"{r.Name}×{r.Quantity}"));
}

/// <summary>LP held with one corporation and the value of its best offer.</summary>
public sealed record LpHolding(int CorporationId, string CorporationName, long LpAmount,
    double BestIskPerLp, double PotentialValue)
{
    /// <summary>
    /// A non-positive best ratio replaces the value text with a message that no usable offer
    /// exists.
    /// </summary>
    public string Summary => $"{CorporationName}：{Fmt.Int(LpAmount)} LP，"
        + (BestIskPerLp > 0
            ? $"最佳 {BestIskPerLp:0.##} ISK/LP，理论价值约 {Fmt.Isk(PotentialValue)} ISK"
            : "暂无可用兑换方案");
}
