using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>物品估价行。</summary>
public sealed class ValuationItemRow : ObservableObject
{
    public int TypeId { get; init; }
    public string Name { get; init; } = string.Empty;

    private long _quantity;
    public long Quantity
    {
        get => _quantity;
        // Negative quantities are stored as zero.
        set => SetProperty(ref _quantity, Math.Max(0, value));
    }

    public double UnitVolume { get; init; }
    public string Source { get; init; } = "手动";
}

/// <summary>估价结果行。</summary>
public sealed class ValuationResultRow
{
    public int TypeId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long Quantity { get; init; }
    public double UnitSell { get; init; }
    public double UnitBuy { get; init; }
    public double TotalSell { get; init; }
    public double TotalBuy { get; init; }
    public double TotalVolume { get; init; }
    public bool CanReprocess { get; init; }
    public long Portions { get; init; }
    public int PortionSize { get; init; }
    public double ReprocessNet { get; init; }
    public double RefineGain { get; init; }
    public string Recommendation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so OutputSummary can read Count without a null check.
    /// </summary>
    public IReadOnlyList<ReprocessLine> Outputs { get; init; } = Array.Empty<ReprocessLine>();

    /// <summary>矿石精炼产物摘要文本（最多展示 6 种）。</summary>
    public string OutputSummary
    {
        get
        {
            if (Outputs.Count > 0)
            {
                // At most six outputs are listed. With 8 outputs, six names are followed by "…等 8
                // 种".
                return string.Join(" + ", Outputs.Take(6).Select(o => o.Name + "×" + Fmt.Int(o.Quantity)))
                       + (Outputs.Count > 6 ? $" …等 {Outputs.Count} 种" : string.Empty);
            }
            // A dash is shown when there are no outputs.
            return "—";
        }
    }

    /// <summary>份数文本（含每份大小）。</summary>
    public string PortionText => PortionSize > 1
        ? $"{Fmt.Int(Portions)} 份（每份 {PortionSize}）"
        : Fmt.Int(Portions);
}
