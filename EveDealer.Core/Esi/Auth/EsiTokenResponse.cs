namespace EveDealer.Core.Esi.Auth;

/// <summary>SSO 令牌端点的响应。</summary>
public sealed class EsiTokenResponse
{
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public int ExpiresIn { get; init; }
}
