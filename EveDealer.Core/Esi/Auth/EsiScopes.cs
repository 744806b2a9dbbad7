/*
 * Holds the EVE SSO scope strings the application can request, two preset lists built from them, a
 * description table and a parser for scope text. Default lists eleven scopes. Extended spreads
 * Default and appends seven more, eighteen in all. The fittings scope sits in neither list and is
 * only known to the description table. Describe and ParseScopes are independent helpers: one maps
 * a scope to its display text, and the other turns a space- or comma-separated string into
 * distinct scope entries.
 */
namespace EveDealer.Core.Esi.Auth;

/// <summary>
/// EVE SSO v2 可请求的权限范围（scope）。
/// </summary>
public static class EsiScopes
{
    /// <summary>
    /// Each value is sent verbatim as one space-separated entry of the authorize request's scope
    /// parameter, so the text must match the SSO's scope names exactly.
    /// </summary>
    public const string AssetsRead = "esi-assets.read_assets.v1";
    public const string CharacterOrders = "esi-markets.read_character_orders.v1";
    public const string CharacterLoyalty = "esi-characters.read_loyalty.v1";
    public const string CharacterBlueprints = "esi-characters.read_blueprints.v1";
    public const string CharacterIndustryJobs = "esi-industry.read_character_jobs.v1";
    public const string CharacterPlanets = "esi-planets.manage_planets.v1";
    public const string CharacterLocation = "esi-location.read_location.v1";
    public const string CharacterWallet = "esi-wallet.read_character_wallet.v1";
    public const string CharacterSkills = "esi-skills.read_skills.v1";
    public const string StructuresRead = "esi-universe.read_structures.v1";
    public const string SearchStructures = "esi-search.search_structures.v1";
    public const string CharacterStandings = "esi-characters.read_standings.v1";
    public const string CorporationAssets = "esi-assets.read_corporation_assets.v1";
    public const string CorporationOrders = "esi-markets.read_corporation_orders.v1";
    public const string CorporationBlueprints = "esi-corporations.read_blueprints.v1";
    public const string CorporationIndustryJobs = "esi-industry.read_corporation_jobs.v1";
    public const string StructureMarkets = "esi-markets.structure_markets.v1";

    /// <summary>
    /// 角色装配方案。<b>不计入默认列表</b>。
    /// </summary>
    public const string CharacterFittings = "esi-fittings.read_fittings.v1";

    /// <summary>
    /// 角色克隆体与植入体。<b>不计入默认列表</b>，只在 <see cref="Extended"/> 里。
    /// </summary>
    public const string CharacterClones = "esi-clones.read_clones.v1";

    /// <summary>默认授权用的 scope。</summary>
    public static readonly string[] Default =
    {
        AssetsRead,
        CharacterOrders,
        CharacterLoyalty,
        CharacterBlueprints,
        CharacterIndustryJobs,
        CharacterPlanets,
        CharacterLocation,
        CharacterWallet,
        CharacterSkills,
        StructuresRead,
        SearchStructures,
    };

    /// <summary>默认 scope 再加上声望、公司、建筑市场与克隆体等扩展权限。</summary>
    public static readonly string[] Extended =
    [
        .. Default,
        CharacterStandings,
        CorporationAssets,
        CorporationOrders,
        CorporationBlueprints,
        CorporationIndustryJobs,
        StructureMarkets,
        CharacterClones,
    ];

    /// <summary>
    /// Keyed case-insensitively, so a scope whose letters differ only in case from the constant
    /// still finds its text; any key not listed here makes Describe return its generic placeholder.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        [AssetsRead] = "读取角色资产（仓库 / 资产模块）",
        [CharacterOrders] = "读取角色市场订单（我的挂单）",
        [CharacterLoyalty] = "读取角色忠诚点余额（忠诚点价值模块）",
        [CharacterBlueprints] = "读取角色蓝图（制造业模块）",
        [CharacterIndustryJobs] = "读取角色工业任务（制造业模块）",
        [CharacterPlanets] = "读取角色行星工业（行星工业模块）",
        [CharacterLocation] = "读取角色当前位置",
        [CharacterWallet] = "读取角色钱包余额",
        [CharacterSkills] = "读取角色技能（估算精炼 / 制造加成）",
        [StructuresRead] = "读取玩家建筑信息（解析建筑名称）",
        [SearchStructures] = "搜索玩家建筑",
        [CharacterStandings] = "读取角色声望",
        [CorporationAssets] = "读取公司资产",
        [CorporationOrders] = "读取公司订单",
        [CorporationBlueprints] = "读取公司蓝图",
        [CorporationIndustryJobs] = "读取公司工业任务",
        [StructureMarkets] = "读取玩家建筑市场（需建筑权限）",
        [CharacterFittings] = "读取角色装配方案",
        [CharacterClones] = "读取角色克隆体与植入体",
    };

    /// <summary>把 scope 翻成中文说明（给授权页与调试面板看）。</summary>
    public static string Describe(string scope) =>
        Descriptions.TryGetValue(scope, out var text) ? text : "（未在本程序权限表中登记的权限）";

    /// <summary>
    /// 解析 scope 文本（空格或逗号分隔），去掉空项并按不区分大小写去重。
    /// </summary>
    public static string[] ParseScopes(string raw)
    {
        // Null, empty and all-whitespace input give an empty array without reaching Split.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        // Spaces and commas both split, blank entries are dropped after trimming, and Distinct
        // keeps the first spelling of each case-insensitive duplicate: "a, b,,A" yields ["a",
        // "b"].
        return raw.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
