/*
 * Tests SSO login against the shared StubServer: pasted-URL and local-callback logins, switching
 * between stored characters, logout and token refresh. All contexts share one token store under
 * the test data root, so anything a test adds to it is removed again.
 */
using EveDealer.Core.Esi.Auth;

namespace EveDealer.Core.Tests;

[Collection("stub")]
public class LoginJobTests(StubFixture stub)
{
    [Fact]
    public async Task PastedUrlLoginThenLogout()
    {
        using var context = new EveDealerContext(stub.Settings());
        var token = await stub.LoginAsync(context);

        Assert.Equal(2112000001, token.CharacterId);
        Assert.Equal("Stub Pilot", token.CharacterName);
        Assert.Contains(EsiScopes.AssetsRead, token.Scopes);
        Assert.True(context.IsLoggedIn);
        Assert.Contains(context.Characters, c => c.CharacterId == token.CharacterId);

        // 新开的上下文从令牌库恢复登录；同一服务器可以存多个角色并切换。
        var second = new CharacterToken
        {
            ServerId = "tranquility", CharacterId = 2112000002, CharacterName = "Second Pilot", RefreshToken = "r2",
            AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(20),
        };
        // Stored directly in the token store so the context opened below lists two characters for
        // one server.
        context.Tokens.Upsert(second);
        using (var restarted = new EveDealerContext(stub.Settings()))
        {
            Assert.Equal(2, restarted.Characters.Count);
            // ActivateStored switches the current character by ID and returns that character's
            // token.
            Assert.Equal("Second Pilot", restarted.Sso.ActivateStored(second.CharacterId)?.CharacterName);
            Assert.Equal("Stub Pilot", restarted.Sso.ActivateStored(token.CharacterId)?.CharacterName);
        }
        context.Tokens.Remove("tranquility", second.CharacterId);

        context.Sso.Revoke(token);
        Assert.False(context.IsLoggedIn);
        Assert.Empty(context.Characters);
        // A fresh context has no current character, so Revoke cleared the persisted token as well
        // as the in-memory login.
        using var after = new EveDealerContext(stub.Settings());
        Assert.Null(after.CurrentCharacter);
    }

    [Fact]
    public async Task LocalCallbackLoginThroughTheBrowser()
    {
        var browser = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(browser, "stubs", "browser", "xdg-open"))) browser = Path.GetDirectoryName(browser)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(browser, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));

        using var context = new EveDealerContext(stub.Settings());
        var token = await context.Sso.LoginWithLocalCallbackAsync(context.Sso.Begin(), TimeSpan.FromSeconds(30));

        Assert.Equal("Stub Pilot", token.CharacterName);
        Assert.Equal(token.CharacterId, context.CurrentCharacter?.CharacterId);
        context.Sso.Revoke(token);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndARefusedRefreshDropsIt()
    {
        using var context = new EveDealerContext(stub.Settings());
        var token = await stub.LoginAsync(context);
        // Copies the logged-in token with a chosen refresh token and an access token that expired
        // a minute ago.
        CharacterToken Expired(string? refresh) => new()
        {
            ServerId = token.ServerId, CharacterId = token.CharacterId, CharacterName = token.CharacterName, Scopes = token.Scopes,
            AccessToken = token.AccessToken, RefreshToken = refresh, AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        };

        context.Sso.Activate(Expired(token.RefreshToken), persist: true);
        // The wallet call needs an access token, so the expired one is refreshed first.
        Assert.Equal(123456789.01, await context.Assets.GetWalletBalanceAsync());
        Assert.False(context.CurrentCharacter!.IsExpired);
        Assert.NotEqual(token.AccessToken, context.CurrentCharacter.AccessToken);

        context.Sso.Activate(Expired("not-issued-by-sso"), persist: true);
        // A refresh token the SSO never issued is refused: no access token comes back, there is no
        // current character, and the stored token is deleted.
        Assert.Null(await context.Sso.GetAccessTokenAsync(false, default));
        Assert.Null(context.CurrentCharacter);
        Assert.Empty(context.Tokens.ForServer("tranquility"));
    }
}
