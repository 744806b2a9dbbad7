using EveDealer.Core.Sde;

namespace EveDealer.Core.Services;

/// <summary>物品搜索结果（用于搜索框下拉）。</summary>
/// <param name="TypeId">物品 TypeID</param>
/// <param name="Name">本地化名称</param>
/// <param name="GroupName">所属物品组（如「矿物」「护盾扩充器」）</param>
/// <param name="CategoryName">所属目录（如「Module」「Drone」）</param>
/// <param name="MarketGroupPath">市场分组路径（如「Ships/Battleships」）</param>
/// <param name="Volume">体积（m³）</param>
/// <param name="PackagedVolume">打包体积（m³），用于货运价值预估</param>
/// <param name="PortionSize">批量（portionSize）</param>
/// <param name="Published">是否已发布</param>
/// <param name="MarketGroupId">直属市场分组 ID（一键市场详情 / 分组过滤）</param>
/// <param name="EnglishName">英文名（无则 null；下拉「中文名 [ID]」后附 EN 名，由搜索语言设置决定是否显示）</param>
public sealed record TypeSearchResult(
    int TypeId,
    string Name,
    string GroupName,
    string CategoryName,
    string MarketGroupPath,
    double Volume,
    double PackagedVolume,
    int PortionSize,
    bool Published,
    int? MarketGroupId = null,
    string? EnglishName = null)
{
    /// <summary>用于货运艇价值预估的单件体积（优先打包体积）。</summary>
    public double ShippingVolume => PackagedVolume > 0 ? PackagedVolume : Volume;

    /// <summary>下拉展示文本（选中后写入搜索框的文本，保持「名称 / ID」契约不变）。</summary>
    public string Display => $"{Name}  [{TypeId}]";

    /// <summary>英文名附加片段（「Intact Armor Repairer」；无则为空串），供下拉按搜索语言拼接显示。</summary>
    public string EnglishHint => string.IsNullOrEmpty(EnglishName) ? string.Empty : "· " + EnglishName;

    /// <summary>下拉项展示文本：本地化名附上英文 + ID，如「装甲修补器 · Intact Armor Repairer [11273]」（无英文名时与 <see cref="Display"/> 相同）。</summary>
    public string DisplayWithEnglish => string.IsNullOrEmpty(EnglishName) ? Display : $"{Name} · {EnglishName}  [{TypeId}]";

    /// <summary>下拉项第二行（小字）：「[英文名 ·] TypeID · 物品组」（无英文名则「TypeID · 物品组」）。</summary>
    public string SubCaption => string.IsNullOrEmpty(EnglishName) ? $"{TypeId} · {GroupName}" : $"{EnglishName}\u3000·\u3000{TypeId} · {GroupName}";
}
