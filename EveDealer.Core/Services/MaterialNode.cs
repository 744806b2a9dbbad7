using System.Collections.Concurrent;
using System.Linq;
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>材料树中的一个节点（物品以及获取它的成本）。</summary>
public sealed class MaterialNode
{
    /// <summary>
    /// MarketCost is UnitPrice × Quantity. For example, 250 units at 4.2 each cost 1,050.
    /// </summary>
    public int TypeId { get; init; }
    public string Name { get; set; } = string.Empty;

    /// <summary>需要的数量。</summary>
    public long Quantity { get; set; }

    /// <summary>从市场购买所需的单价。</summary>
    public double UnitPrice { get; set; }

    /// <summary>在市场上购买的总价（按数量）。</summary>
    public double MarketCost => UnitPrice * Quantity;

    /// <summary>此材料本身是否可以通过蓝图制造。</summary>
    public bool Buildable { get; set; }

    /// <summary>是否已展开为自制（Children 持有其材料）。</summary>
    public bool Expanded { get; set; }

    /// <summary>自制的总成本。</summary>
    public double BuildCost { get; set; }

    /// <summary>制作此物品的子材料（仅在展开时填充）。</summary>
    public List<MaterialNode> Children { get; set; } = new();

    /// <summary>Expanded 且 BuildCost > 0 时，返回市场成本和自制成本中较低的成本。</summary>
    public double EffectiveCost => (Expanded && BuildCost > 0) ? Math.Min(MarketCost, BuildCost) : MarketCost;

    /// <summary>
    /// When build and market cost are equal, the market is reported. An unexpanded node, or one
    /// whose BuildCost is 0, always reports the market, matching EffectiveCost.
    /// </summary>
    public string BestSource => Expanded && BuildCost > 0 ? (BuildCost < MarketCost ? "自制" : "市场") : "市场";

    /// <summary>该节点在树中的深度（0 为最终产品）。</summary>
    public int Depth { get; set; }

    /// <summary>单位体积（参考用途）。</summary>
    public double UnitVolume { get; set; }
}
