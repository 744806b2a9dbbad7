namespace EveDealer.Core.Services;

/// <summary>挑选贸易候选物品的策略。</summary>
public enum CandidateStrategy
{
    /// <summary>按参考均价均匀分层挑选。</summary>
    Stratified,
    HighestPrice,
    Explicit,
}

/// <summary>一条枢纽间的贸易机会：起点按最低卖价买入，终点按最高买价卖出。</summary>
public sealed class TradeOpportunity
{
    public int TypeId { get; init; }
    public string TypeName { get; init; } = string.Empty;
    public string SourceHub { get; init; } = string.Empty;
    public string TargetHub { get; init; } = string.Empty;
    public double BuyPrice { get; init; }
    public double SellPrice { get; init; }
    public long SourceVolume { get; init; }
    public long TargetVolume { get; init; }
    public double UnitVolume { get; init; }

    public long TradeableVolume => Math.Min(SourceVolume, TargetVolume);
    public double UnitProfit => SellPrice - BuyPrice;
    public double UnitProfitPercent => BuyPrice > 0 ? UnitProfit / BuyPrice * 100d : 0d;

    public double NetUnitProfit(double salesTaxPercent, double brokerFeePercent)
        => SellPrice * (1d - (salesTaxPercent + brokerFeePercent) / 100d) - BuyPrice;

    public double TotalNetProfit(double salesTaxPercent, double brokerFeePercent)
        => NetUnitProfit(salesTaxPercent, brokerFeePercent) * TradeableVolume;

    public double ProfitPerM3(double salesTaxPercent, double brokerFeePercent)
        => UnitVolume > 0 ? NetUnitProfit(salesTaxPercent, brokerFeePercent) / UnitVolume : 0d;
}
