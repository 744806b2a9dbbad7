using System.Text.Json.Serialization;

namespace EveDealer.Core.Esi.Auth;

/// <summary>一个已授权角色的令牌。</summary>
public sealed class CharacterToken
{
    public string ServerId { get; set; } = string.Empty;
    public long CharacterId { get; init; }
    public string CharacterName { get; init; } = string.Empty;
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public string AccessToken { get; init; } = string.Empty;
    public string? RefreshToken { get; set; }
    public DateTimeOffset AccessTokenExpiresUtc { get; init; }
    public DateTimeOffset ObtainedUtc { get; init; }

    [JsonIgnore]
    public bool IsExpired => DateTimeOffset.UtcNow >= AccessTokenExpiresUtc;

    [JsonIgnore]
    public bool CanRefresh => !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>只显示角色名与 ID，不含令牌。</summary>
    public override string ToString() => $"{CharacterName}（{CharacterId}）";
}
