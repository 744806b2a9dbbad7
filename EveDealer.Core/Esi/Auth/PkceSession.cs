/*
 * Carries one login's PKCE values from Begin through the callback to the code exchange.
 */
namespace EveDealer.Core.Esi.Auth;

/// <summary>一次 PKCE 授权会话的临时数据（verifier / challenge / state 与请求的 scope）。</summary>
public sealed class PkceSession
{
    public required string Verifier { get; init; }
    public required string Challenge { get; init; }
    public required string State { get; init; }
    public required string RedirectUri { get; init; }
    public required IReadOnlyList<string> Scopes { get; init; }
    /// <summary>
    /// Empty unless set; Begin always fills it.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}
