/*
 * Holds one trade-scan result row. The scan sets most values once through init accessors, while
 * TotalVolume, CapitalNeeded and RoiPercent are computed from those values on each read.
 */
namespace EveDealer.App.ViewModels;

/// <summary>贸易扫描的一行结果。</summary>
public sealed class TradeRow
{
    public int TypeId { get; init; }
    public string TypeName { get; init; } = string.Empty;
    public string SourceHub { get; init; } = string.Empty;
    public string TargetHub { get; init; } = string.Empty;
    public double BuyPrice { get; init; }
    public double SellPrice { get; init; }
    /// <summary>源枢纽订单卖盘深度。</summary>
    public long SourceVolume { get; init; }
    /// <summary>目标枢纽买盘深度。</summary>
    public long TargetVolume { get; init; }
    /// <summary>单笔贸易可做量（两侧深度取小）。</summary>
    public long TradeableVolume { get; init; }
    public double UnitProfit { get; init; }
    public double UnitProfitPercent { get; init; }
    public double NetUnitProfit { get; init; }
    public double TotalNetProfit { get; init; }
    public double UnitVolume { get; init; }
    public double TotalVolume => UnitVolume * TradeableVolume;
    public double ProfitPerM3 { get; init; }
    
    public double CapitalNeeded => BuyPrice * TradeableVolume;
    /// <summary>
    /// Returns 0 when CapitalNeeded is zero, which avoids a division by zero. For example, 5,000
    /// net profit on 100,000 capital gives 5%.
    /// </summary>
    public double RoiPercent => CapitalNeeded > 0 ? TotalNetProfit / CapitalNeeded * 100.0 : 0.0;
}
