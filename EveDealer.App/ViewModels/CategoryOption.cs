/*
 * Supplies the fixed choices for the category dropdown. Each choice pairs a display name with
 * top-level market group IDs, and an empty ID array means every item.
 */
namespace EveDealer.App.ViewModels;

/// <summary>「分类」下拉框的一项：一个展示名 + 一组顶层市场分组 ID。<c>CategoryIds</c> 为空数组表示「全部」。</summary>
public sealed record CategoryOption(string Name, int[] CategoryIds)
{
    public static IReadOnlyList<CategoryOption> All { get; } =
    [
        new("全部（有市场分组的物品）", []),
        new("材料 Material", [4]),
        new("舰船 Ship", [6]),
        new("模块 Module", [7]),
        new("弹药与电荷 Charge", [8]),
        new("无人机 Drone", [18]),
        new("贸易商品 Commodity", [17]),
        new("行星材料 Planetary", [43]),
        new("矿石与冰 Asteroid", [25]),
        new("舰船改装件 Rig", [32]),
        new("植入体 Implant", [20]),
    ];

    /// <summary>
    /// Returns only Name, so anything that renders the record through ToString shows the label
    /// rather than the record's generated member text.
    /// </summary>
    public override string ToString() => Name;
}
