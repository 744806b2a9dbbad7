using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Sde;

namespace EveDealer.Core.Services;

/// <summary>
/// A manufacturing scenario: which product to build, at what ME / TE, in how
/// many runs, and how that activity is billed (job fee through industry cost
/// indices, sales + broker on the product output).
/// Taxes stay configurable because they vary per player and per facility.
/// </summary>
public sealed record ManufacturingRequest
{
    public required TradeHub Hub { get; init; }
    public required int TypeId { get; init; }        // product
    /// <summary>
    /// Whole-number percentages. Nothing here bounds them, or Runs.
    /// </summary>
    public int MePercent { get; init; } = 10;
    public int TePercent { get; init; } = 20;
    public int Runs { get; init; } = 1;
    public int SystemId { get; init; } = 30000142;  // system whose cost index prices the job
    /// <summary>
    /// Percent values, not fractions: 1.5 means 1.5 %.
    /// </summary>
    public double FacilityTaxPercent { get; init; } = 0;       // Upwell engineering complex / station facility tax
    public double SccSurchargePercent { get; init; } = 1.5;    // Supply Chain Contribution (same for every facility)
    public bool Recursive { get; init; } = true;
    public int RecursiveDepth { get; init; } = 4;
    /// <summary>
    /// Has no initializer, so it takes the enum's zero value, while RevenueBasis defaults to Buy.
    /// </summary>
    public PriceBasis CostBasis { get; init; }
    public PriceBasis RevenueBasis { get; init; } = PriceBasis.Buy;
    public double SalesTaxPercent { get; init; } = 4.5;
    public double BrokerFeePercent { get; init; } = 1.5;
    public int MaxDistinctMaterials { get; init; } = 400;
}

public sealed record ManufacturingResult
{
    public int BlueprintTypeId { get; init; }
    public string BlueprintName { get; init; } = string.Empty;
    public int ProductTypeId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    /// <summary>Quantity produced per run.</summary>
    public long OutputPerRun { get; init; }
    /// <summary>Total produced across all runs.</summary>
    public long TotalOutput { get; init; }
    public int Runs { get; init; }
    public int MePercent { get; init; }
    public int TePercent { get; init; }
    /// <summary>Job duration in seconds.</summary>
    public double JobSeconds { get; init; }
    /// <summary>Line per leaf material.</summary>
    public List<MaterialNode> Materials { get; init; } = new();
    /// <summary>What the starting materials cost (the basis you chose).</summary>
    public double MaterialCost { get; init; }
    /// <summary>The same bill priced across all markets.</summary>
    public double MaterialCostAllMarket { get; init; }
    /// <summary>Estimated Item Value.</summary>
    public double Eiv { get; init; }
    /// <summary>Industry cost index for the install system on this activity.</summary>
    public double CostIndex { get; init; }
    /// <summary>EIV-based install fee.</summary>
    public double JobCost { get; init; }
    /// <summary>
    /// Recomputed on each read from the two stored figures. Sales tax and broker fee are not added
    /// here.
    /// </summary>
    public double TotalCost => MaterialCost + JobCost;
    public double ProductUnitRevenue { get; init; }
    public double ProductRevenue { get; init; }
    /// <summary>
    /// Goes negative when TotalCost exceeds ProductRevenue.
    /// </summary>
    public double Profit => ProductRevenue - TotalCost;
    /// <summary>Profit as a share of product revenue.</summary>
    public double MarginPercent => ProductRevenue > 0 ? Profit / ProductRevenue * 100.0 : 0;
    /// <summary>
    /// Profit is spread over the whole job, so a 1,000,000 profit on a 7,200-second job gives
    /// 500,000 per hour. A zero or negative duration yields 0 rather than dividing by zero.
    /// </summary>
    public double ProfitPerHour => JobSeconds > 0 ? Profit / JobSeconds * 3600.0 : 0;
    public double MaterialVolume { get; init; }
    public string HubName { get; init; } = string.Empty;
    /// <summary>Notes that qualify the verdict.</summary>
    public string Notes { get; init; } = string.Empty;
}
