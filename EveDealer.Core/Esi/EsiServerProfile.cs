namespace EveDealer.Core.Esi;

/// <summary>
/// 一个 EVE 服务器的端点与 SSO 配置。环境变量 EVE_DEALER_ESI_BASE / EVE_DEALER_SSO_BASE
/// 可把 ESI 根地址与 SSO 源站指向别处（例如本机的替身服务器）；未设置时使用官方服务器。
/// </summary>
public sealed class EsiServerProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string EsiBase { get; init; }
    public required string Datasource { get; init; }
    public required string AuthorizeEndpoint { get; init; }
    public required string TokenEndpoint { get; init; }
    public required string RegisterUrl { get; init; }
    public required string RegisterHint { get; init; }
    public required string DefaultLanguage { get; init; }
    public bool RequiresNeteaseAuthParams { get; init; }
    public required IReadOnlyList<TradeHub> TradeHubs { get; init; }

    public override string ToString() => DisplayName;

    /// <summary>五大交易中心（各服共用同一星图）。</summary>
    private static readonly IReadOnlyList<TradeHub> Hubs =
    [
        new("吉他 Jita", 10000002, 60003760, 30000142),
        new("安帕纳 Amarr", 10000043, 60008494, 30002187),
        new("多迪谢 Dodixie", 10000032, 60011866, 30002659),
        new("伦斯 Rens", 10000030, 60004588, 30002510),
        new("赫克 Hek", 10000042, 60005686, 30002053),
    ];

    public static IReadOnlyList<EsiServerProfile> All { get; } = Build();

    /// <summary>按 ID 取服务器（不区分大小写），未知 ID 返回 Tranquility。</summary>
    public static EsiServerProfile Get(string? id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    private static IReadOnlyList<EsiServerProfile> Build()
    {
        var esiOverride = Environment.GetEnvironmentVariable("EVE_DEALER_ESI_BASE")?.TrimEnd('/');
        var ssoOverride = Environment.GetEnvironmentVariable("EVE_DEALER_SSO_BASE")?.TrimEnd('/');
        var tqSso = string.IsNullOrWhiteSpace(ssoOverride) ? "https://login.eveonline.com" : ssoOverride;
        var cnSso = string.IsNullOrWhiteSpace(ssoOverride) ? "https://login.evepc.163.com" : ssoOverride;
        var tqEsi = string.IsNullOrWhiteSpace(esiOverride) ? "https://esi.evetech.net/latest" : esiOverride;
        var cnEsi = string.IsNullOrWhiteSpace(esiOverride) ? "https://esi.evepc.163.com/latest" : esiOverride;
        // 两个网易服务器共用 ESI 与 SSO 端点，只是数据源不同。
        EsiServerProfile NetEase(string id, string displayName, string datasource) => new()
        {
            Id = id, DisplayName = displayName, EsiBase = cnEsi, Datasource = datasource,
            AuthorizeEndpoint = cnSso + "/v2/oauth/authorize", TokenEndpoint = cnSso + "/v2/oauth/token",
            RegisterUrl = "https://developers.evepc.163.com/",
            RegisterHint = "回调地址填设置页显示的回调地址，权限勾选所需的 ESI scope",
            DefaultLanguage = "zh", RequiresNeteaseAuthParams = true, TradeHubs = Hubs,
        };

        return
        [
            new EsiServerProfile
            {
                Id = "tranquility", DisplayName = "Tranquility（世界服）", EsiBase = tqEsi, Datasource = "tranquility",
                AuthorizeEndpoint = tqSso + "/v2/oauth/authorize", TokenEndpoint = tqSso + "/v2/oauth/token",
                RegisterUrl = "https://developers.eveonline.com/",
                RegisterHint = "Callback URL 填设置页显示的回调地址，权限勾选所需的 ESI scope",
                DefaultLanguage = "en", TradeHubs = Hubs,
            },
            NetEase("serenity", "Serenity（国服·宁静）", "serenity"),
            NetEase("dawn", "Dawn（国服·晨曦）", "infinity"),
        ];
    }
}
