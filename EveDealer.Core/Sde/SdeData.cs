/*
 * Holds the lookup tables filled by SdeBuilder together with query helpers over them: name lookups
 * that return placeholder text for unknown IDs, blueprint lookup by product through
 * BlueprintByProduct, market-group tree walks and a type-name search. The search builds a
 * name-sorted array of Types once, on first use and under a lock, and keeps reusing it, so later
 * changes to Types are not seen by search until InvalidateIndexes clears it. Market groups form a
 * tree through ParentGroupId, which is walked upward for paths and downward for descendants.
 */
namespace EveDealer.Core.Sde;

/// <summary>物品定义。</summary>
public sealed class SdeType
{
    public int TypeId;
    public string Name = string.Empty;
    public string? Description;
    public int GroupId;
    public int CategoryId;
    public int? MarketGroupId;
    public double Volume;
    public double PackagedVolume;
    public double Mass;
    public double Capacity;
    /// <summary>精炼批量。</summary>
    public int PortionSize = 1;
    public double BasePrice;
    public bool Published;
    public int MetaLevel;
    public int TechLevel;
    public int MetaGroupId;
    public int FactionId;

    /// <summary>运输体积：优先使用打包体积。</summary>
    public double ShippingVolume => PackagedVolume > 0 ? PackagedVolume : Volume;

    public override string ToString() => $"{Name} [{TypeId}]";
}

/// <summary>材料条目（输入/输出通用）。</summary>
public sealed class SdeMaterial
{
    public int TypeId;
    public long Quantity;

    public SdeMaterial()
    {
    }

    public SdeMaterial(int typeId, long quantity)
    {
        TypeId = typeId;
        Quantity = quantity;
    }
}

/// <summary>蓝图的一个活动（制造 / 复制 / 研究 / 反应）。</summary>
public sealed class SdeActivity
{
    public int ActivityId;
    public int Seconds;
    /// <summary>
    /// One entry per dump row, appended by the builder in row order.
    /// </summary>
    public List<SdeMaterial> Materials = new();
    public List<SdeMaterial> Products = new();
    /// <summary>仅发明活动使用：成功概率（0~1）。</summary>
    public double Probability;
}

/// <summary>蓝图：一个 TypeId 上可能挂多个活动。</summary>
public sealed class SdeBlueprint
{
    public int BlueprintTypeId;
    public int MaxProductionLimit;
    /// <summary>
    /// Keyed by activity ID; Get returns null for an activity the blueprint lacks.
    /// </summary>
    public Dictionary<int, SdeActivity> Activities = new();

    public SdeActivity? Get(int activityId)
        => Activities.TryGetValue(activityId, out var a) ? a : null;

    /// <summary>
    /// Reads activity 1, the same ID the builder treats as manufacturing when mapping products to
    /// blueprints.
    /// </summary>
    public SdeActivity? Manufacturing => Get(1);
}

/// <summary>行星工业配方。</summary>
public sealed class SdeSchematic
{
    public int SchematicId;
    public string Name = string.Empty;
    public int CycleTime;
    public List<SdeMaterial> Inputs = new();
    public List<SdeMaterial> Outputs = new();
    /// <summary>该配方关联的引脚类型列表。</summary>
    public List<int> PinTypeIds = new();
}

/// <summary>市场分组。</summary>
public sealed class SdeMarketGroup
{
    public int MarketGroupId;
    /// <summary>
    /// Null marks a top-level group; MarketGroupPath treats null and 0 alike as the end of the
    /// walk.
    /// </summary>
    public int? ParentGroupId;
    public string Name = string.Empty;
    public string? Description;
    public bool HasTypes;
}

/// <summary>NPC 公司。</summary>
public sealed class SdeNpcCorporation
{
    public int CorporationId;
    public string Name = string.Empty;
    public string Ticker = string.Empty;
    public int FactionId;

    public override string ToString() => $"{Name}（{CorporationId}）";
}

/// <summary>
/// SDE 构建结果。构建一次后序列化为 pack 文件，运行期只读内存对象。
/// </summary>
public sealed class SdeData
{
    /// <summary>派生结构版本；构建逻辑变化时必须递增，避免复用不兼容的 SDE 派生包。</summary>
    public const int FormatVersion = 1;

    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SourceUrl { get; set; } = string.Empty;

    public Dictionary<int, SdeType> Types { get; set; } = new();
    public Dictionary<int, string> Groups { get; set; } = new();
    /// <summary>
    /// Group ID to category ID; the builder copies it into each SdeType.CategoryId.
    /// </summary>
    public Dictionary<int, int> GroupCategory { get; set; } = new();
    public Dictionary<int, string> Categories { get; set; } = new();
    public Dictionary<int, SdeMarketGroup> MarketGroups { get; set; } = new();

    public Dictionary<int, SdeBlueprint> Blueprints { get; set; } = new();
    /// <summary>
    /// Type ID to its reprocessing outputs, one list per type.
    /// </summary>
    public Dictionary<int, List<SdeMaterial>> TypeMaterials { get; set; } = new();
    public Dictionary<int, SdeSchematic> Schematics { get; set; } = new();

    public Dictionary<int, SdeNpcCorporation> NpcCorporations { get; set; } = new();
    public Dictionary<int, string> Factions { get; set; } = new();

    public Dictionary<int, string> ActivityNames { get; set; } = new();
    /// <summary>产出物 → 蓝图的反向映射。</summary>
    public Dictionary<int, int> BlueprintByProduct { get; set; } = new();
    /// <summary>
    /// Matches the builder's fallback, so data built without ramActivities still has a value.
    /// </summary>
    public int ReactionsActivityId { get; set; } = 11;

    /// <summary>按名称搜索的排序索引；线程安全地懒构建。</summary>
    private SdeType[]? _byName;
    /// <summary>
    /// Serializes the one-time build of the sorted name array.
    /// </summary>
    private readonly object _sortGate = new();

    public int TypeCount => Types.Count;
    public int BlueprintCount => Blueprints.Count;

    /// <summary>
    /// Takes an int, so it overloads object.GetType rather than replacing it; unknown IDs give
    /// null.
    /// </summary>
    public SdeType? GetType(int typeId) => Types.TryGetValue(typeId, out var t) ? t : null;

    public string TypeName(int typeId) => Types.TryGetValue(typeId, out var t) ? t.Name : $"未知物品 #{typeId}";

    public string GroupName(int groupId) => Groups.GetValueOrDefault(groupId, $"未知分组 #{groupId}");

    public string CategoryName(int categoryId) => Categories.GetValueOrDefault(categoryId, $"未知类别 #{categoryId}");

    public string MarketGroupName(int marketGroupId)
        => MarketGroups.TryGetValue(marketGroupId, out var g) ? g.Name : $"未知市场分组 #{marketGroupId}";

    /// <summary>从根到当前分组的路径，如 “Ships / Cruiser”。</summary>
    public string MarketGroupPath(int? marketGroupId)
    {
        // A null ID yields an empty path.
        if (marketGroupId is not { } id) return string.Empty;
        var parts = new List<string>();
        // The counter stops the upward walk after 16 names, so a parent cycle cannot loop forever;
        // the walk also stops at a parent missing from MarketGroups. E.g. group 5 with parent 2,
        // whose parent is null, collects [name5, name2], reversed to "name2 / name5".
        var guard = 0;
        while (id > 0 && MarketGroups.TryGetValue(id, out var g) && guard++ < 16)
        {
            parts.Add(g.Name);
            id = g.ParentGroupId ?? 0;
        }
        parts.Reverse();
        return string.Join(" / ", parts);
    }

    public SdeBlueprint? GetBlueprint(int blueprintTypeId)
        => Blueprints.TryGetValue(blueprintTypeId, out var bp) ? bp : null;

    public SdeBlueprint? GetBlueprintForProduct(int productTypeId)
        => BlueprintByProduct.TryGetValue(productTypeId, out var bpId) ? GetBlueprint(bpId) : null;

    public IReadOnlyList<SdeMaterial> GetTypeMaterials(int typeId)
        => TypeMaterials.TryGetValue(typeId, out var list) ? list : new List<SdeMaterial>();

    /// <summary>该物品是否可被精炼（存在精炼产物条目）。</summary>
    public bool CanReprocess(int typeId)
        => TypeMaterials.TryGetValue(typeId, out var list) && list.Count > 0;

    /// <summary>名称搜索：前缀优先，其次包含。结果按“前缀匹配 + 已发布 + 名称长度”排序。</summary>
    public IReadOnlyList<SdeType> SearchTypes(string query, int limit = 50, bool publishedOnly = true)
    {
        // Blank queries return nothing before the sorted index is built.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SdeType>();
        var q = query.Trim();
        var sorted = EnsureNameSorted();

        var results = new HashSet<int>();
        var list = new List<SdeType>(limit);

        // 精确 ID
        if (int.TryParse(q, out var id) && Types.TryGetValue(id, out var exact))
        {
            list.Add(exact);
            results.Add(exact.TypeId);
        }

        // 前缀：在排序后的名称数组上二分定位起点，避免每次搜索都线性扫描全部物品
        var start = LowerBound(sorted, q);
        for (var i = start; i < sorted.Length && list.Count < limit; i++)
        {
            var t = sorted[i];
            if (!t.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) break; // 已越过前缀区间
            if (publishedOnly && !t.Published) continue;
            if (results.Add(t.TypeId)) list.Add(t);
        }

        // 包含匹配作为补充
        if (list.Count < limit)
        {
            foreach (var t in sorted)
            {
                if (list.Count >= limit) break;
                if (publishedOnly && !t.Published) continue;
                if (!t.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
                if (results.Add(t.TypeId)) list.Add(t);
            }
        }

        // Only reorders what was collected: prefix matches first, then published, then shorter
        // names; the stable sort keeps collection order for ties, and the exact-ID match can move
        // down.
        return list
            .OrderByDescending(t => t.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(t => t.Published)
            .ThenBy(t => t.Name.Length)
            .Take(limit)
            .ToList();
    }

    /// <summary>取懒构建的“按名称排序”索引；构建后名称不再改动，可安全复用。</summary>
    private SdeType[] EnsureNameSorted()
    {
        // The field is read once without the lock; only a null value takes the lock, where ??=
        // lets just the first thread build the array and the rest reuse it.
        var arr = _byName;
        if (arr is not null) return arr;
        lock (_sortGate)
            return _byName ??= Types.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>排序数组中首个名称不小于 key 的下标（前缀区间的起点）。</summary>
    private static int LowerBound(SdeType[] sorted, string key)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            // Halving the distance avoids the overflow that lo + hi could hit. With five names and
            // a key greater than all of them the result is 5, so the prefix loop runs zero times.
            var mid = lo + ((hi - lo) >> 1);
            if (string.Compare(sorted[mid].Name, key, StringComparison.OrdinalIgnoreCase) < 0) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>Types 被替换/就地修改时调用，使搜索索引重建。</summary>
    public void InvalidateIndexes() => _byName = null;

    public IEnumerable<SdeType> TypesInCategory(int categoryId)
        => Types.Values.Where(t => t.CategoryId == categoryId && t.Published);

    /// <summary>指定市场分组及其全部后代下的物品。</summary>
    public IEnumerable<SdeType> TypesInMarketGroup(int marketGroupId, bool includeDescendants = true)
    {
        // With descendants off, only the given group itself is matched.
        var ids = includeDescendants ? DescendantMarketGroups(marketGroupId) : new[] { marketGroupId };
        var set = ids.ToHashSet();
        return Types.Values.Where(t => t.MarketGroupId is { } m && set.Contains(m) && t.Published);
    }

    public IEnumerable<int> DescendantMarketGroups(int rootId)
    {
        // The parent-to-children map is rebuilt from all market groups on every call.
        var children = MarketGroups.Values
            .Where(g => g.ParentGroupId is not null)
            .GroupBy(g => g.ParentGroupId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.MarketGroupId).ToList());

        var stack = new Stack<int>();
        var visited = new HashSet<int>();
        stack.Push(rootId);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            // The visited set skips a group seen before, so a parent cycle cannot repeat forever;
            // the root is yielded even if it is not in MarketGroups, and results come lazily as
            // the caller enumerates.
            if (!visited.Add(id)) continue;
            yield return id;
            if (children.TryGetValue(id, out var kids))
                foreach (var k in kids) stack.Push(k);
        }
    }
}
