/*
 * Lists the static data tables to fetch as gzip-compressed SQL dumps, each described by a record
 * holding its table name, a required flag and a human-readable purpose. The catalogue is built
 * once into a read-only list. Callers can derive each download file name from a record and count
 * the required entries.
 */
namespace EveDealer.Core.Sde;

/// <summary>
/// Name is the table name. FileName appends the dump suffix, so "invTypes" becomes
/// "invTypes.sql.gz".
/// </summary>
public sealed record SdeTableSpec(string Name, bool Required, string Purpose)
{
    /// <summary>gzip 压缩的文件名（fuzzwork 提供 .sql.gz）。</summary>
    public string FileName => Name + ".sql.gz";
}

/// <summary>EVE SDE 各表（fuzzwork 静态 MySQL dump）清单，共 17 张，全部为必需表。</summary>
public static class SdeTables
{
    /// <summary>fuzzwork 静态表转储的 HTTPS 基础地址。</summary>
    public const string DefaultBaseUrl = "https://www.fuzzwork.co.uk/dump/latest/mysql_tables/";

    /// <summary>
    /// 共 17 张表：
    /// - 物品/市场树/体积：invCategories · invGroups · invMarketGroups · invTypes · invMetaTypes
    /// - 精炼与估价：invTypeMaterials（精炼模块）
    /// - 制造业：industryBlueprints · industryActivity · industryActivityMaterials ·
    ///   industryActivityProducts · industryActivityProbabilities · ramActivities
    /// - 行星工业：planetSchematics · planetSchematicsTypeMap · planetSchematicsPinMap
    /// - 忠诚点价值：crpNPCCorporations（公司所属势力）· chrFactions（势力）
    /// </summary>
    public static IReadOnlyList<SdeTableSpec> All { get; } =
    [
        new("invCategories", true, "物品大类"),
        new("invGroups", true, "物品分组"),
        new("invMarketGroups", true, "市场分组树"),
        new("invTypes", true, "物品主表（名称、体积、打包体积）"),
        new("invMetaTypes", true, "衍生等级（T2/T3/势力）"),
        new("invTypeMaterials", true, "精炼产出（估价与精炼模块）"),
        new("industryBlueprints", true, "蓝图最大生产量"),
        new("industryActivity", true, "工业活动耗时"),
        new("industryActivityMaterials", true, "工业活动材料（制造业模块）"),
        new("industryActivityProducts", true, "工业活动产物"),
        new("industryActivityProbabilities", true, "发明成功率"),
        new("ramActivities", true, "工业活动定义"),
        new("planetSchematics", true, "行星工业配方"),
        new("planetSchematicsTypeMap", true, "行星工业配方出入料（行星工业模块）"),
        new("planetSchematicsPinMap", true, "行星工业设施需求"),
        new("crpNPCCorporations", true, "NPC 公司（忠诚点价值模块）"),
        new("chrFactions", true, "NPC 势力")
    ];

    /// <summary>
    /// Scans All on every read rather than caching. It counts only entries whose Required flag is
    /// true, so setting any flag to false lowers the result below the list length.
    /// </summary>
    public static int RequiredCount => All.Count(t => t.Required);
}
