/*
 * Turns a map of table name to MySQL dump text into one SdeData by parsing each known table with
 * MySqlDumpParser and copying its rows into the data's dictionaries. Sections run in a fixed order
 * because later ones read earlier results: invTypes reads GroupCategory filled from invGroups, and
 * invMetaTypes and the two schematic maps only update entries that already exist. Blueprints and
 * their activities are created on demand by local helpers, so any industry table can be the first
 * to introduce a blueprint. A missing or blank dump skips its section and leaves the matching
 * collections empty.
 */
using EveDealer.Core.Util;

namespace EveDealer.Core.Sde;

/// <summary>
/// 从 MySQL dump 构建 <see cref="SdeData"/>。输入映射表名 → dump 文本。
/// </summary>
public static class SdeBuilder
{
    public static SdeData Build(IReadOnlyDictionary<string, string> dumps, string sourceUrl, Action<string>? log = null)
    {
        var data = new SdeData { GeneratedUtc = DateTimeOffset.UtcNow, SourceUrl = sourceUrl };

        // Returns null for an absent or whitespace-only dump, so each `is { } x` block below is
        // skipped instead of parsing empty input; every call parses the text afresh.
        ParsedDump? Dump(string name)
        {
            if (!dumps.TryGetValue(name, out var text) || string.IsNullOrWhiteSpace(text)) return null;
            return MySqlDumpParser.Parse(text);
        }

        // Get-or-create shared by all industry sections, so a blueprint exists as soon as any of
        // those tables mentions its typeID, whatever order the tables arrive in.
        SdeBlueprint GetBp(int blueprintTypeId)
        {
            if (!data.Blueprints.TryGetValue(blueprintTypeId, out var bp))
            {
                bp = new SdeBlueprint { BlueprintTypeId = blueprintTypeId };
                data.Blueprints[blueprintTypeId] = bp;
            }
            return bp;
        }

        // Get-or-create per activity ID on one blueprint; later rows for the same blueprint and
        // activity reuse it, so their materials and products accumulate in one place.
        SdeActivity EnsureActivity(SdeBlueprint bp, int activityId)
        {
            if (!bp.Activities.TryGetValue(activityId, out var a))
            {
                a = new SdeActivity { ActivityId = activityId };
                bp.Activities[activityId] = a;
            }
            return a;
        }

        // Pairs each raw row with its dump so the reader methods can find columns by name.
        static IEnumerable<SdeRow> Rows(ParsedDump d) => d.Rows.Select(r => new SdeRow(d, r));

        // ---------------------------------------------------------------- 分组 / 类别 / 市场

        if (Dump("invCategories") is { } cats)
        {
            foreach (var r in Rows(cats))
            {
                var id = r.Int("categoryID");
                // An ID of 0 is kept here and for groups, while types, market groups and most
                // other tables drop non-positive IDs.
                if (id >= 0) data.Categories[id] = r.String("categoryName", $"类别 {id}");
            }
        }

        if (Dump("invGroups") is { } groups)
        {
            foreach (var r in Rows(groups))
            {
                var id = r.Int("groupID");
                if (id < 0) continue;
                data.Groups[id] = r.String("groupName", $"分组 {id}");
                // Must be filled before the invTypes section, which reads this map to derive each
                // type's CategoryId.
                data.GroupCategory[id] = r.Int("categoryID");
            }
        }

        if (Dump("invMarketGroups") is { } markets)
        {
            foreach (var r in Rows(markets))
            {
                var id = r.Int("marketGroupID");
                if (id <= 0) continue;
                data.MarketGroups[id] = new SdeMarketGroup
                {
                    MarketGroupId = id,
                    ParentGroupId = r.IntOrNull("parentGroupID"),
                    Name = r.String("marketGroupName", $"市场分组 {id}"),
                    Description = r.String("description"),
                    HasTypes = r.Bool("hasTypes"),
                };
            }
        }

        // ---------------------------------------------------------------- 物品

        if (Dump("invTypes") is { } types)
        {
            foreach (var r in Rows(types))
            {
                var id = r.Int("typeID");
                if (id <= 0) continue;
                var groupId = r.Int("groupID");
                var t = new SdeType
                {
                    TypeId = id,
                    GroupId = groupId,
                    CategoryId = data.GroupCategory.GetValueOrDefault(groupId, 0),
                    Name = r.String("typeName", $"物品 {id}"),
                    Description = r.String("description"),
                    Mass = r.Double("mass"),
                    Volume = r.Double("volume"),
                    PackagedVolume = r.Double("packagedVolume"),
                    Capacity = r.Double("capacity"),
                    PortionSize = Math.Max(1, r.Int("portionSize", 1)),
                    BasePrice = r.Double("basePrice"),
                    Published = r.Bool("published"),
                    MarketGroupId = r.IntOrNull("marketGroupID"),
                    MetaLevel = r.Int("metaLevel"),
                    TechLevel = r.Int("techLevel"),
                    FactionId = r.Int("factionID"),
                };
                // A repeated typeID overwrites the earlier row.
                data.Types[id] = t;
            }
        }

        // 元类型补充（meta group），仅更新已存在的物品
        if (Dump("invMetaTypes") is { } metas)
        {
            foreach (var r in Rows(metas))
            {
                var typeId = r.Int("typeID");
                // Rows for types not created by invTypes are dropped, so this section depends on
                // running after it.
                if (!data.Types.TryGetValue(typeId, out var t)) continue;
                t.MetaGroupId = r.Int("metaGroupID");
            }
        }

        // ---------------------------------------------------------------- 精炼

        if (Dump("invTypeMaterials") is { } trm)
        {
            foreach (var r in Rows(trm))
            {
                var typeId = r.Int("typeID");
                var matId = r.Int("materialTypeID");
                var qty = r.Long("quantity");
                // Rows with a non-positive type, material or quantity are skipped; valid rows for
                // the same type are appended to one list in row order.
                if (typeId <= 0 || matId <= 0 || qty <= 0) continue;
                if (!data.TypeMaterials.TryGetValue(typeId, out var list))
                {
                    list = new List<SdeMaterial>();
                    data.TypeMaterials[typeId] = list;
                }
                list.Add(new SdeMaterial(matId, qty));
            }
        }

        // ---------------------------------------------------------------- 工业

        if (Dump("industryBlueprints") is { } indBp)
        {
            foreach (var r in Rows(indBp))
            {
                var typeId = r.Int("typeID");
                if (typeId <= 0) continue;
                GetBp(typeId).MaxProductionLimit = r.Int("maxProductionLimit");
            }
        }

        if (Dump("industryActivity") is { } indAct)
        {
            foreach (var r in Rows(indAct))
            {
                var typeId = r.Int("typeID");
                var act = r.Int("activityID");
                if (typeId <= 0) continue;
                var bp = GetBp(typeId);
                // Repeated rows for the same blueprint and activity overwrite Seconds, so the last
                // row wins.
                EnsureActivity(bp, act).Seconds = r.Int("time");
            }
        }

        if (Dump("industryActivityMaterials") is { } indMat)
        {
            foreach (var r in Rows(indMat))
            {
                var typeId = r.Int("typeID");
                var act = r.Int("activityID");
                var matId = r.Int("materialTypeID");
                var qty = r.Long("quantity");
                if (typeId <= 0 || matId <= 0 || qty <= 0) continue;
                // Each row appends one material, so duplicate rows produce duplicate entries.
                EnsureActivity(GetBp(typeId), act).Materials.Add(new SdeMaterial(matId, qty));
            }
        }

        if (Dump("industryActivityProducts") is { } indProd)
        {
            // Materialized once because the pairs are walked three times below; only blueprint and
            // product IDs are checked, so a zero or negative quantity is kept here.
            var pairs = Rows(indProd)
                .Select(r => (Bp: r.Int("typeID"), Act: r.Int("activityID"),
                    Product: r.Int("productTypeID"), Qty: r.Long("quantity")))
                .Where(x => x.Bp > 0 && x.Product > 0)
                .ToList();

            foreach (var x in pairs)
                EnsureActivity(GetBp(x.Bp), x.Act).Products.Add(new SdeMaterial(x.Product, x.Qty));

            // 反应活动 ID 从 ramActivities 解析，避免写死。
            var reactionsId = ResolveReactionsActivityId(dumps);

            // 产出物 → 蓝图映射：优先制造蓝图，其次反应
            foreach (var x in pairs.Where(p => p.Act == 1))
                data.BlueprintByProduct.TryAdd(x.Product, x.Bp);
            foreach (var x in pairs.Where(p => p.Act == reactionsId))
                data.BlueprintByProduct.TryAdd(x.Product, x.Bp);
        }

        if (Dump("industryActivityProbabilities") is { } indProb)
        {
            foreach (var r in Rows(indProb))
            {
                var typeId = r.Int("typeID");
                var act = r.Int("activityID");
                if (typeId <= 0) continue;
                // Probability stays 0 for activities without a row here; repeated rows overwrite
                // it.
                EnsureActivity(GetBp(typeId), act).Probability = r.Double("probability");
            }
        }

        if (Dump("ramActivities") is { } ramAct)
        {
            foreach (var r in Rows(ramAct))
            {
                var id = r.Int("activityID");
                data.ActivityNames[id] = r.String("activityName", $"活动 {id}");
            }
            // Only set when ramActivities is present; otherwise the property keeps its initial
            // value.
            data.ReactionsActivityId = ResolveReactionsActivityId(dumps);
        }

        // ---------------------------------------------------------------- 行星配方

        if (Dump("planetSchematics") is { } sch)
        {
            foreach (var r in Rows(sch))
            {
                var id = r.Int("schematicID");
                if (id <= 0) continue;
                data.Schematics[id] = new SdeSchematic
                {
                    SchematicId = id,
                    Name = r.String("schematicName", $"配方 {id}"),
                    CycleTime = r.Int("cycleTime"),
                };
            }
        }

        if (Dump("planetSchematicsTypeMap") is { } schTypes)
        {
            foreach (var r in Rows(schTypes))
            {
                var id = r.Int("schematicID");
                var typeId = r.Int("typeID");
                var qty = r.Long("quantity");
                var isInput = r.Bool("isInput");
                // Rows for schematics not created by the section above are dropped, and the
                // quantity is raised to at least 1, so a stored 0 becomes 1.
                if (!data.Schematics.TryGetValue(id, out var s) || typeId <= 0) continue;
                (isInput ? s.Inputs : s.Outputs).Add(new SdeMaterial(typeId, Math.Max(1, qty)));
            }
        }

        if (Dump("planetSchematicsPinMap") is { } schPins)
        {
            foreach (var r in Rows(schPins))
            {
                var id = r.Int("schematicID");
                var pinType = r.Int("pinTypeID");
                if (!data.Schematics.TryGetValue(id, out var s) || pinType <= 0) continue;
                // The Contains check keeps each pin type once per schematic.
                if (!s.PinTypeIds.Contains(pinType)) s.PinTypeIds.Add(pinType);
            }
        }

        // ---------------------------------------------------------------- NPC 公司 / 势力

        if (Dump("crpNPCCorporations") is { } corps)
        {
            foreach (var r in Rows(corps))
            {
                var id = r.Int("corporationID");
                if (id <= 0) continue;
                data.NpcCorporations[id] = new SdeNpcCorporation
                {
                    CorporationId = id,
                    Name = r.String("corporationName", $"公司 {id}"),
                    Ticker = r.String("tickerName", string.Empty),
                    FactionId = r.Int("factionID"),
                };
            }
        }

        if (Dump("chrFactions") is { } facs)
        {
            foreach (var r in Rows(facs))
            {
                var id = r.Int("factionID");
                if (id <= 0) continue;
                data.Factions[id] = r.String("factionName", $"势力 {id}");
            }
        }

        // The log callback is optional and only receives this one summary line.
        log?.Invoke($"SDE 构建完成：物品 {data.Types.Count:N0}，蓝图 {data.Blueprints.Count:N0}，" +
                    $"精炼条目 {data.TypeMaterials.Count:N0}，行星配方 {data.Schematics.Count:N0}，" +
                    $"NPC 公司 {data.NpcCorporations.Count:N0}");
        return data;
    }

    /// <summary>从 ramActivities 中按名称找到反应活动 ID，避免写死。</summary>
    private static int ResolveReactionsActivityId(IReadOnlyDictionary<string, string> dumps)
    {
        // The fallback 11 is returned when the dump is absent or blank, when no row's name
        // contains "Reaction", or when parsing throws.
        if (!dumps.TryGetValue("ramActivities", out var text) || string.IsNullOrWhiteSpace(text))
            return 11;
        try
        {
            var d = MySqlDumpParser.Parse(text);
            foreach (var r in d.Rows.Select(row => new SdeRow(d, row)))
            {
                var name = r.String("activityName") ?? string.Empty;
                // The first matching row in dump order wins, compared without regard to case.
                if (name.Contains("Reaction", StringComparison.OrdinalIgnoreCase))
                    return r.Int("activityID");
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so Build carries on with the fallback.
            EveLog.Warn($"解析反应活动 ID 失败，使用默认值 11：{ex.Message}");
        }
        return 11;
    }
}
