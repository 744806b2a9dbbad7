namespace EveDealer.Core.Esi;

/// <summary>本次会话的 ESI 请求统计。</summary>
public static class EsiStats
{
    internal static int _requests;
    internal static int _cacheHits;
    internal static int _notModified;
    internal static int _errors;

    public static int Requests => _requests;
    public static int CacheHits => _cacheHits;
    public static int NotModified => _notModified;
    public static int Errors => _errors;

    /// <summary>ESI 返回的 X-ESI-Error-Limit-Remain。</summary>
    public static int ErrorLimitRemain { get; internal set; } = 100;
}
