namespace EveDealer.Core.Esi;

/// <summary>单次 ESI 请求的选项。</summary>
public sealed record EsiRequestOptions
{
    /// <summary>跳过本地缓存，直接向 ESI 请求。</summary>
    public bool ForceRefresh { get; init; }

    /// <summary>缓存有效期；为空时按响应的 Expires。</summary>
    public TimeSpan? CacheTtl { get; init; }

    public bool RequiresAuth { get; init; }

    /// <summary>不带 language 参数。</summary>
    public bool SuppressLanguage { get; init; }

    public static EsiRequestOptions Public { get; } = new();
}
