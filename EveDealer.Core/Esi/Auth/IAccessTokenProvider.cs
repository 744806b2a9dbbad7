namespace EveDealer.Core.Esi.Auth;

/// <summary>为需要鉴权的 ESI 请求提供访问令牌。</summary>
public interface IAccessTokenProvider
{
    bool HasToken { get; }

    /// <summary>取访问令牌；过期或 forceRefresh 时续期，拿不到返回 null。</summary>
    Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken ct);
}
