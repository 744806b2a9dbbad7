/*
 * Turns a batch-based refining input into output quantities and estimates a refining yield
 * percentage. Portions gives how many whole batches the input covers, and ComputeOutputs
 * multiplies each base material by that batch count and the yield, dropping anything that floors
 * to zero. EstimateYieldPercent multiplies a station base by skill, implant and tax factors and
 * clamps the result to 0–100. Presets supplies fixed yield choices for the interface.
 */
using EveDealer.Core.Sde;

namespace EveDealer.Core.Services;

/// <summary>
/// 精炼 / 回收计算器的纯逻辑（计量复用 SDE 的同批次矿石比例，不引入新数据）。
///
/// EVE 中矿石/矿物/冰矿等都走 PortionSize 批次制：总量不足一个批次就无法精炼。本计算器把"批次化的输入量 × 回收率"
/// 换算成产出列表，并提供按技能与站点估算回收率的估算器（用户可在界面中覆写结果）。
/// </summary>
public static class RefiningCalculator
{
    /// <summary>
    /// 输入量可精炼的批次数（PortionSize ≤ 1 的物品按 1 处理）。
    /// 当 inputQuantity &lt; portionSize 时返回 0，表示不足一个批次。
    /// </summary>
    public static long Portions(long inputQuantity, int portionSize)
    {
        if (inputQuantity <= 0)
            return 0;
        if (portionSize <= 1)
            return inputQuantity;
        // Integer division discards the remainder: 250 units with a batch size of 100 give 2
        // batches, and the last 50 stay unrefined.
        return inputQuantity / portionSize;
    }

    /// <summary>
    /// 把矿石批次化的输入量 × 回收率换算成 { typeId → 数量 }，整数向下取整（EVE 产出为整数）。
    /// 只保留产量 > 0 的物品。
    /// 批次数 = inputQuantity / portionSize；按批次内各产物的基础数量乘以批次数再乘以回收率得到总产出。
    /// </summary>
    public static List<SdeMaterial> ComputeOutputs(
        IReadOnlyList<SdeMaterial> baseMaterials,
        long inputQuantity,
        int portionSize,
        double yieldPercent)
    {
        var portions = Portions(inputQuantity, portionSize);
        if (portions <= 0 || baseMaterials.Count == 0)
        {
            return [];
        }

        // Out-of-range yields are clamped, so a value over 100 can never produce more than the
        // base amounts.
        var yield = Math.Clamp(yieldPercent, 0d, 100d) / 100d;
        var results = new List<SdeMaterial>(baseMaterials.Count);
        foreach (var material in baseMaterials)
        {
            // Example: a base of 3 per batch, 1 batch and 50% yield gives 1.5, floored to 1.
            var produced = (long)Math.Floor(material.Quantity * portions * yield);
            if (produced > 0)
            {
                results.Add(new SdeMaterial(material.TypeId, produced));
            }
        }

        return results;
    }

    /// <summary>
    /// 估算回收率（0–100），供用户在"自定义回收率"界面中参考/一键套用。
    /// stationEfficiency ≤ 0 时按 0.5 计；stationsTake 为站点抽成比例（0–1）。
    /// 默认按精炼 V、精炼效率 V 与 4% 植入体估算；用户也可以手动覆写结果。
    /// </summary>
    public static double EstimateYieldPercent(
        double stationEfficiency,
        double stationsTake,
        int reprocessingLevel = 5,
        int reprocessingEfficiencyLevel = 5,
        double implantPercent = 4d)
    {
        var baseEfficiency = stationEfficiency > 0 ? stationEfficiency : 0.5d;
        var taxTake = Math.Clamp(stationsTake, 0d, 1d);
        // With default levels and no tax, a 0.5 base gives 0.5 × 1.15 × 1.10 × 1.04 × 100 ≈ 65.78
        // percent.
        var skillFactor = 1d + 0.03d * Math.Clamp(reprocessingLevel, 0, 5);
        var efficiencyFactor = 1d + 0.02d * Math.Clamp(reprocessingEfficiencyLevel, 0, 5);
        var implantFactor = 1d + Math.Clamp(implantPercent, 0d, 100d) / 100d;
        return Math.Clamp(baseEfficiency * skillFactor * efficiencyFactor * implantFactor * (1d - taxTake) * 100d, 0d, 100d);
    }

    /// <summary>
    /// "常用站点精炼效率预设"，方便用户一键套用某个站点的典型回收率（均 ≤ 90%）。
    /// </summary>
    public static IReadOnlyList<RefiningPreset> Presets { get; } =
    [
        new RefiningPreset("空间站无技能 50%", 50d),
        new RefiningPreset("空间站满技能 60.6%", 60.6d),
        new RefiningPreset("工程复合体 T1 72.4%", 72.4d),
        new RefiningPreset("工程复合体 T2 82.5%", 82.5d),
        new RefiningPreset("塔塔拉/精炼阵列 89.5%", 89.5d),
    ];
}

/// <summary>界面上候选站点的典型回收率（Label 仅用于下拉显示，Percent 为 0–100）。</summary>
public sealed record RefiningPreset(string Label, double Percent)
{
    /// <summary>
    /// Returning the label lets list controls that display ToString show the preset name.
    /// </summary>
    public override string ToString() => Label;
}
