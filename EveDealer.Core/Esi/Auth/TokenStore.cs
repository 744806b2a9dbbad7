using EveDealer.Core.Util;

namespace EveDealer.Core.Esi.Auth;

/// <summary>角色令牌库，按服务器区分，保存在 <see cref="AppPaths.TokenFile"/>。</summary>
public sealed class TokenStore
{
    private readonly object _gate = new();
    private readonly List<CharacterToken> _tokens;

    public TokenStore()
    {
        try
        {
            _tokens = File.Exists(AppPaths.TokenFile)
                ? EsiJson.Deserialize<List<CharacterToken>>(File.ReadAllText(AppPaths.TokenFile)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            EveLog.Warn("读取令牌库失败：" + ex.Message);
            _tokens = [];
        }
    }

    public IReadOnlyList<CharacterToken> ForServer(string serverId)
    {
        lock (_gate)
            return _tokens.Where(t => string.Equals(t.ServerId, serverId, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>按（服务器, 角色）新增或替换。</summary>
    public void Upsert(CharacterToken token)
    {
        lock (_gate)
        {
            _tokens.RemoveAll(t => Same(t, token.ServerId, token.CharacterId));
            _tokens.Add(token);
            Save();
        }
    }

    public void Remove(string serverId, long characterId)
    {
        lock (_gate)
        {
            if (_tokens.RemoveAll(t => Same(t, serverId, characterId)) > 0) Save();
        }
    }

    private static bool Same(CharacterToken t, string serverId, long characterId)
        => t.CharacterId == characterId && string.Equals(t.ServerId, serverId, StringComparison.OrdinalIgnoreCase);

    private void Save()
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(AppPaths.TokenFile, EsiJson.SerializePretty(_tokens));
    }
}
