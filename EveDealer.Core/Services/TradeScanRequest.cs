/*
 * Holds the settings for one trade scan between a source and target hub, with optional filters and
 * fee percentages, plus a progress record that reports a stage with done and total counts.
 */
using EveDealer.Core.Esi;

namespace EveDealer.Core.Services;

public sealed record TradeScanRequest
{
    public required TradeHub Source { get; init; }
    public required TradeHub Target { get; init; }
    public int CandidateLimit { get; init; } = 200;
    public double MinProfitPercent { get; init; } = 5;
    public double SalesTaxPercent { get; init; } = 4.5;
    public double BrokerFeePercent { get; init; } = 1.5;
    public CandidateStrategy Strategy { get; init; }
    public IReadOnlyList<int>? ExplicitTypeIds { get; init; }
    public IReadOnlyCollection<int>? CategoryFilter { get; init; }
    public IReadOnlyCollection<int>? MarketGroupFilter { get; init; }
    public double MaxUnitVolume { get; init; }
    public double MinTotalProfitIsk { get; init; }
    public bool ComputeJumps { get; init; } = true;
}

public sealed record TradeScanProgress(string Stage, int Done, int Total)
{
    /// <summary>
    /// Casting to double avoids integer division: Done 3 of Total 4 gives 0.75, Done 5 of 4 is
    /// clamped to 1, and Total 0 yields 0 instead of dividing by zero.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp(Done / (double)Total, 0, 1) : 0;
    public string Text => $"{Stage} {Done}/{Total}";
}
