/*
 * Holds one display row of the LP store profit table, built by From as a field-by-field copy of an
 * LpOfferLine, with a few values derived for the view.
 */
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>LP 商店表格的一行（LP 商品交易利润）。</summary>
public sealed class LpOfferRow
{
    public int OfferId { get; init; }
    public int CorporationId { get; init; }
    public string CorporationName { get; init; } = string.Empty;
    public string TypeName { get; init; } = string.Empty;
    public long Quantity { get; init; }
    public int LpCost { get; init; }
    public int AkCost { get; init; }
    public double IskCost { get; init; }
    public string RequiredSummary { get; init; } = string.Empty;
    public double RequiredItemsCost { get; init; }
    public double TotalCost { get; init; }
    public double OutputUnitPrice { get; init; }
    public double Revenue { get; init; }
    public double Profit { get; init; }
    public double IskPerLp { get; init; }
    public double MarginPercent { get; init; }
    public double UnitVolume { get; init; }
    /// <summary>
    /// Derived rather than copied, so From does not set it: UnitVolume 0.5 with Quantity 10 gives
    /// 5.
    /// </summary>
    public double TotalVolume => UnitVolume * Quantity;
    public long BuyVolume { get; init; }
    public string LiquidityNote { get; init; } = string.Empty;
    public bool HasLiquidityWarning { get; init; }

    /// <summary>
    /// Strictly greater than zero, so a break-even offer counts as unprofitable.
    /// </summary>
    public bool IsProfitable => Profit > 0;

    /// <summary>
    /// Zero or negative cost shows a dash instead of a number.
    /// </summary>
    public string AkText => AkCost > 0 ? Fmt.Int(AkCost) : "—";

    /// <summary>
    /// TotalVolume, IsProfitable and AkText are absent here because they are computed from the
    /// copied fields.
    /// </summary>
    public static LpOfferRow From(LpOfferLine line) => new()
    {
        OfferId = line.OfferId,
        CorporationId = line.CorporationId,
        CorporationName = line.CorporationName,
        TypeName = line.TypeName,
        Quantity = line.Quantity,
        LpCost = line.LpCost,
        AkCost = line.AkCost,
        IskCost = line.IskCost,
        RequiredSummary = line.RequiredSummary,
        RequiredItemsCost = line.RequiredItemsCost,
        TotalCost = line.TotalCost,
        OutputUnitPrice = line.OutputUnitPrice,
        Revenue = line.Revenue,
        Profit = line.Profit,
        IskPerLp = line.IskPerLp,
        MarginPercent = line.MarginPercent,
        UnitVolume = line.UnitVolume,
        BuyVolume = line.BuyVolume,
        LiquidityNote = line.LiquidityNote,
        HasLiquidityWarning = line.HasLiquidityWarning,
    };
}
