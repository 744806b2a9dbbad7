using System.Text;
using System.Text.Json;

namespace EveDealer.Core.Esi.Auth;

/// <summary>SSO 访问令牌（JWT）里的角色信息。这里只读载荷，不校验签名。</summary>
public sealed class JwtClaims
{
    public long CharacterId { get; init; }
    public string? CharacterName { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>不是 JWT 时返回 null。sub 形如 CHARACTER:EVE:&lt;id&gt;，scp 可以是字符串或数组。</summary>
    public static JwtClaims? Parse(string? accessToken)
    {
        var parts = accessToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var root = doc.RootElement;

            long characterId = 0;
            if (root.TryGetProperty("sub", out var sub) && sub.GetString() is { } subject)
                long.TryParse(subject[(subject.LastIndexOf(':') + 1)..], out characterId);

            var scopes = new List<string>();
            if (root.TryGetProperty("scp", out var scp))
            {
                if (scp.ValueKind == JsonValueKind.String) scopes.Add(scp.GetString()!);
                else if (scp.ValueKind == JsonValueKind.Array) scopes.AddRange(scp.EnumerateArray().Select(s => s.GetString() ?? string.Empty));
            }

            return new JwtClaims
            {
                CharacterId = characterId,
                CharacterName = root.TryGetProperty("name", out var name) ? name.GetString() : null,
                Scopes = scopes,
                ExpiresUtc = root.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : null,
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
