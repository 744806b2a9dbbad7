/*
 * Runs the EVE SSO authorization-code flow with PKCE and keeps one active character token for API
 * callers. Begin creates a PkceSession, and the login methods build the authorize URL and receive
 * code and state through either a local callback listener or a pasted URL. FinishAsync validates
 * them before ExchangeAsync posts to the token endpoint and BuildTokenAsync turns the response
 * into a CharacterToken. Activate is the single place that sets the shared _active field, writes
 * to the TokenStore and raises TokenChanged. GetAccessTokenAsync hands out the active access token
 * and refreshes it under a one-slot semaphore when it has expired or a refresh is forced.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EveDealer.Core.Util;

namespace EveDealer.Core.Esi.Auth;

/// <summary>
/// EVE SSO v2 的 PKCE（公共客户端）流程：授权码 + 刷新令牌，client_secret 可选。
///
/// 流程：
/// 1. 本机开一个回调监听（端口取自回调提示，取不到用默认端口）；
/// 2. 生成 code_verifier / code_challenge（S256）/ state；
/// 3. 系统默认浏览器打开授权页，携带待授权权限 scope；
/// 4. 回调带回 ?code=&state=，用 verifier 到令牌端点换令牌，JWT 里解析出角色；
/// 5. 之后过期前用 refresh_token 静默续期。
/// </summary>
public sealed class EsiSsoClient : IAccessTokenProvider
{
    /// <summary>
    /// Invoked on every exchange and refresh rather than read once, so a client_id changed in
    /// settings applies to the next token request.
    /// </summary>
    private readonly Func<string?> _clientIdProvider;
    private readonly Func<string?> _clientSecretProvider;
    /// <summary>
    /// Lets only one refresh run at a time, so concurrent callers whose token expired don't each
    /// spend the refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// The token handed out by GetAccessTokenAsync; only Activate assigns it.
    /// </summary>
    private CharacterToken? _active;
    /// <summary>
    /// Stays null until UseRedirectHint is called, and while null the default callback port is
    /// used.
    /// </summary>
    private Func<string?>? _redirectHintProvider;

    public EsiSsoClient(EsiServerProfile profile, TokenStore store, Func<string?> clientIdProvider, Func<string?>? clientSecretProvider = null)
    {
        Profile = profile;
        Store = store;
        _clientIdProvider = clientIdProvider;
        // A null provider becomes one that returns null, so AddClientSecretIfAny can invoke it
        // without a check.
        _clientSecretProvider = clientSecretProvider ?? (static () => null);
    }

    public EsiServerProfile Profile { get; }
    public TokenStore Store { get; }

    /// <summary>当前活动角色的令牌（API 层取 access_token 走 GetAccessTokenAsync 即可）。</summary>
    public CharacterToken? Token => _active;
    public bool HasToken => _active is not null;

    /// <summary>
    /// Unlike HasToken, a stored token without a refresh token doesn't count as logged in, since it
    /// can't be renewed once it expires.
    /// </summary>
    public bool IsLoggedIn => _active is { CanRefresh: true };

    public event Action<CharacterToken?>? TokenChanged;

    /// <summary>角色 ID → 角色名的解析器；JWT 里没有名字时才用它。</summary>
    public Func<long, CancellationToken, Task<string?>>? CharacterNameResolver { get; set; }

    /// <summary>
    /// One client shared by all instances; a token post that exceeds the 45-second timeout surfaces
    /// as TaskCanceledException and is wrapped in PostTokenAsync.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EVE_Dealer/0.1 (+EVE SSO PKCE)");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    /// <summary>生成一次授权会话：verifier / challenge（S256）/ state；不给 scope 就用默认列表。</summary>
    public PkceSession Begin(IReadOnlyList<string>? scopes = null)
    {
        // 32 random bytes encode to a 43-character verifier; hashing its ASCII bytes gives a
        // 32-byte challenge, also 43 characters. The 16-byte state encodes to 22 characters.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // A null or empty scope list falls back to EsiScopes.Default; RedirectUri is left empty,
        // and the login methods pass the callback address separately.
        return new PkceSession
        {
            Verifier = verifier,
            Challenge = challenge,
            State = Base64Url(RandomNumberGenerator.GetBytes(16)),
            RedirectUri = string.Empty,
            Scopes = scopes is { Count: > 0 } ? scopes : EsiScopes.Default,
            DeviceId = Guid.NewGuid().ToString("N"),
        };
    }

    /// <summary>拼授权链接。服务端要求时另带 <c>realm</c> / <c>device_id</c>。</summary>
    public string BuildAuthorizeUrl(PkceSession session, string redirectUri)
    {
        var clientId = RequireClientId();
        var query = new Dictionary<string, string?>
        {
            ["response_type"] = "code",
            ["redirect_uri"] = redirectUri,
            ["client_id"] = clientId,
            ["scope"] = string.Join(' ', session.Scopes),
            ["state"] = session.State,
            ["code_challenge"] = session.Challenge,
            ["code_challenge_method"] = "S256",
        };
        // realm and device_id are appended only when the server profile requires them; device_id
        // is the random value generated for this session in Begin.
        if (Profile.RequiresNeteaseAuthParams)
        {
            query["realm"] = "ESI";
            query["device_id"] = session.DeviceId;
        }

        // Keys and values are percent-encoded, so the space-joined scope list appears
        // %20-separated in the URL.
        var joined = string.Join('&', query.Select(kv =>
            $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value!)}"));
        return Profile.AuthorizeEndpoint + "?" + joined;
    }

    /// <summary>用系统默认浏览器打开授权页。</summary>
    public static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the OS open the URL with its default handler instead of trying
            // to start it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法自动打开浏览器，请手动复制授权链接：" + ex.Message, ex);
        }
    }

    /// <summary>
    /// 本机回环监听 + 浏览器跳转 + 换令牌的完整登录流程。
    /// </summary>
    public async Task<CharacterToken> LoginWithLocalCallbackAsync(
        PkceSession session, TimeSpan timeout,
        Action<string>? onStatus = null, CancellationToken ct = default)
    {
        // The port comes from the redirect hint, or 18321 when there is no usable hint; the
        // listener's RedirectUri, not the hint, goes into the authorize URL and the later
        // exchange.
        var preferredPort = ParsePortFromHint();
        using var listener = new LocalCallbackListener(preferredPort);
        listener.Start();
        var redirectUri = listener.RedirectUri;

        var url = BuildAuthorizeUrl(session, redirectUri);
        onStatus?.Invoke("正在监听 " + redirectUri);
        onStatus?.Invoke("已在默认浏览器中打开授权页面，请登录并点击「授权」。");

        EveLog.Info("SSO 授权地址：" + url);
        OpenBrowser(url);

        // Waits until the browser reaches the listener, or until the timeout or cancellation ends
        // the wait; the listener is disposed only after the token exchange has finished.
        var query = await listener.WaitForCallbackAsync(timeout, ct).ConfigureAwait(false);
        return await FinishAsync(session, redirectUri, query, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 手动粘贴回调地址模式（浏览器完成授权后把地址栏 URL 贴进来）。
    /// </summary>
    public async Task<CharacterToken> LoginWithPastedUrlAsync(
        string pastedUrl, PkceSession session, CancellationToken ct = default)
    {
        var query = ExtractQuery(pastedUrl);
        // The redirect_uri sent to the token endpoint is the pasted text before '?'; bare query
        // text falls back to the session's RedirectUri.
        var redirectUri = ExtractRedirectUri(pastedUrl) ?? session.RedirectUri;
        return await FinishAsync(session, redirectUri, query, ct).ConfigureAwait(false);
    }

    private async Task<CharacterToken> FinishAsync(
        PkceSession session, string redirectUri, IReadOnlyDictionary<string, string> query, CancellationToken ct)
    {
        // Checks run in a fixed order: an SSO error reply first, then a missing code, then a state
        // that doesn't exactly match the session's. Only when all three pass is the code spent on
        // an exchange.
        if (query.TryGetValue("error", out var error))
        {
            throw new EsiException(
                ("SSO 授权被拒绝：" + error + " " + query.GetValueOrDefault("error_description")).Trim(),
                HttpStatusCode.BadRequest, error, null, null);
        }

        if (!query.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code))
        {
            throw new EsiException(
                "SSO 回调里没有 code 参数，授权未完成。", null, null, null, null);
        }

        if (!query.TryGetValue("state", out var state) || state != session.State)
        {
            throw new EsiException(
                "SSO 回调缺少 state 或 state 与请求不一致，已中止（可能是 CSRF 或浏览器缓存了旧链接）。", null, null, null, null);
        }

        var token = await ExchangeAsync(code, session.Verifier, redirectUri, session.Scopes, ct)
            .ConfigureAwait(false);
        // persist: true writes the new token to the store as well as making it the active
        // character.
        Activate(token, persist: true);
        return token;
    }

    private async Task<CharacterToken> ExchangeAsync(
        string code, string verifier, string redirectUri, IReadOnlyList<string> requestedScopes, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["client_id"] = RequireClientId(),
            ["code_verifier"] = verifier,
        };
        // client_secret is added only when one is configured; the code_verifier ties the exchange
        // to the challenge sent in the authorize URL.
        AddClientSecretIfAny(form);

        var response = await PostTokenAsync(form, ct).ConfigureAwait(false);
        return await BuildTokenAsync(response, requestedScopes, ct).ConfigureAwait(false);
    }

    /// <summary>用刷新令牌换新的访问令牌。失效时抛异常并把本地令牌作废。</summary>
    public async Task<CharacterToken> RefreshAsync(CharacterToken token, CancellationToken ct)
    {
        // Fails before any network call when the token has no refresh token.
        if (!token.CanRefresh)
        {
            throw new EsiException(
                "该角色没有 refresh_token，无法自动续期，请重新登录。", null, null, null, null);
        }

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token.RefreshToken!,
            ["client_id"] = RequireClientId(),
        };
        AddClientSecretIfAny(form);

        try
        {
            var response = await PostTokenAsync(form, ct).ConfigureAwait(false);
            // The old token's scopes are the fallback in case the new JWT lists none.
            var refreshed = await BuildTokenAsync(response, token.Scopes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshed.RefreshToken))
            {
                // Keeps the stored token refreshable when the response omits a new refresh token.
                refreshed.RefreshToken = token.RefreshToken; // SSO 本次没换票就沿用旧的
            }

            Activate(refreshed, persist: true);
            EveLog.Info($"已刷新 {refreshed.CharacterName} 的访问令牌。");
            return refreshed;
        }
        catch (EsiException ex) when (ex.EsiError is "invalid_grant" or "invalid_token")
        {
            // Only invalid_grant and invalid_token clear the active character and delete the
            // stored token; other failures propagate with the stored token kept.
            EveLog.Warn($"刷新令牌已失效（{ex.EsiError}），需要重新登录。");
            Activate(null, persist: false);
            Store.Remove(Profile.Id, token.CharacterId);
            throw new EsiException("登录已过期，请重新进行角色授权。", ex.StatusCode, ex.EsiError,
                ex.RequestUri, ex);
        }
    }

    public void Revoke(CharacterToken token)
    {
        // Clears the active character and removes it from the store; nothing is sent to the SSO.
        Activate(null, persist: false);
        Store.Remove(Profile.Id, token.CharacterId);
    }

    private async Task<EsiTokenResponse> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Profile.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form!),
        };
        try
        {
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var status = resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Success is judged by a non-empty access_token in the body, not by the HTTP status.
            var parsed = EsiJson.Deserialize<EsiTokenResponse>(body);

            if (!string.IsNullOrWhiteSpace(parsed?.AccessToken))
            {
                return parsed!;
            }

            // The message prefers error_description, then error, then at most the first 200
            // characters of the raw body.
            var bodyError = TryReadJsonField(body, "error");
            string? bodyDescription = TryReadJsonField(body, "error_description");
            throw new EsiException(
                $"令牌请求失败（HTTP {(int)status}）：{bodyDescription ?? bodyError ?? Truncate(body)}",
                status, bodyError, Profile.TokenEndpoint, null);
        }
        catch (Exception ex) when (ex is not EsiException && ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors and timeouts become EsiException carrying the token endpoint; an
            // EsiException thrown above passes through unchanged.
            throw new EsiException("连接 SSO 令牌端点失败：" + ex.Message, null, null, Profile.TokenEndpoint, ex);
        }
    }

    private async Task<CharacterToken> BuildTokenAsync(
        EsiTokenResponse response, IReadOnlyList<string> fallbackScopes, CancellationToken ct)
    {
        // Character id, name, scopes and expiry are read from the access token's JWT claims; when
        // parsing yields null, the id stays 0.
        var claims = JwtClaims.Parse(response.AccessToken);
        var characterId = claims?.CharacterId ?? 0;
        var name = claims?.CharacterName;

        // The resolver is tried only when the JWT has no name and the id is positive; a failure is
        // logged, and the name then defaults to "角色 {id}".
        if (string.IsNullOrWhiteSpace(name) && characterId > 0 && CharacterNameResolver is not null)
        {
            try
            {
                name = await CharacterNameResolver(characterId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                EveLog.Warn("解析角色名失败：" + ex.Message);
            }
        }

        // Scopes granted in the JWT win; when it lists none, the requested scopes, or on refresh
        // the previous token's scopes, are kept.
        IReadOnlyList<string> scopes = claims?.Scopes is { Count: > 0 } claimed
            ? claimed.ToList()
            : fallbackScopes.ToList();
        // Checked after name resolution, but a zero id never reaches the resolver because the
        // check above requires a positive id.
        if (characterId == 0)
        {
            throw new EsiException(
                "SSO 返回的令牌里解析不出角色 ID，授权异常。", null, null, null, null);
        }

        // Expiry comes from the JWT, otherwise now plus expires_in with a floor of 60 seconds:
        // expires_in 1199 gives 1199 s, and 0 gives 60 s.
        return new CharacterToken
        {
            ServerId = Profile.Id,
            CharacterId = characterId,
            CharacterName = string.IsNullOrWhiteSpace(name) ? $"角色 {characterId}" : name!,
            Scopes = scopes,
            AccessToken = response.AccessToken ?? string.Empty,
            RefreshToken = response.RefreshToken ?? string.Empty,
            AccessTokenExpiresUtc = claims?.ExpiresUtc ?? DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, response.ExpiresIn)),
            ObtainedUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>设置活动角色；令牌的服务端标识统一成当前服，需要时写回令牌库。</summary>
    public void Activate(CharacterToken? token, bool persist)
    {
        // A token from another server profile is rewritten in place to this profile's Id before it
        // becomes active or is stored.
        if (token is not null && !string.Equals(token.ServerId, Profile.Id, StringComparison.OrdinalIgnoreCase))
        {
            token.ServerId = Profile.Id;
        }

        _active = token;
        if (persist && token is not null)
        {
            Store.Upsert(token);
        }

        // Raised on every call, including when the active token is cleared with null.
        TokenChanged?.Invoke(token);
    }

    /// <summary>
    /// 用已保存的角色作为活动角色：先找指定角色，再找未过期且可续期的，
    /// 再找可续期的，最后退回第一个。
    /// </summary>
    public CharacterToken? ActivateStored(long? preferredCharacterId = null)
    {
        // A preferred id that isn't stored falls through to the other rules; with tokens [A
        // expired but refreshable, B unexpired and refreshable], B is chosen. persist: false
        // because the token already came from the store.
        var tokens = Store.ForServer(Profile.Id);
        if (tokens.Count == 0)
        {
            Activate(null, persist: false);
            return null;
        }

        CharacterToken? token = preferredCharacterId is { } id
            ? tokens.FirstOrDefault(t => t.CharacterId == id)
            : null;
        token ??= tokens.FirstOrDefault(t => !t.IsExpired && t.CanRefresh)
            ?? tokens.FirstOrDefault(t => t.CanRefresh)
            ?? tokens[0];
        Activate(token, persist: false);
        return token;
    }

    /// <summary>
    /// 取当前角色的访问令牌；过期或强制刷新时串行续期，续期失败返回 null。
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        var token = _active;
        if (token is null)
        {
            return null;
        }

        // Fast path without the gate: a live token is returned as is unless a refresh is forced.
        if (!forceRefresh && !token.IsExpired)
        {
            return token.AccessToken;
        }

        // Without a refresh token, a forced refresh returns the current token while it is still
        // valid and null once it has expired.
        if (!token.CanRefresh)
        {
            return token.IsExpired ? null : token.AccessToken;
        }

        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-read after acquiring the gate, since another caller may have refreshed or cleared
            // the token meanwhile; a live token then skips a second refresh.
            token = _active;
            if (token is null)
            {
                return null;
            }

            if (!forceRefresh && !token.IsExpired)
            {
                return token.AccessToken;
            }

            var refreshed = await RefreshAsync(token, ct).ConfigureAwait(false);
            return refreshed.AccessToken;
        }
        catch (EsiException)
        {
            // Any EsiException inside the gate, including a missing client_id or a rejected
            // refresh token, reaches the caller as null.
            return null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private string RequireClientId()
    {
        var id = _clientIdProvider();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new EsiException(
                $"还没有配置 {Profile.DisplayName} 的 SSO client_id。\n" +
                $"请先到 {Profile.RegisterUrl} 注册一个应用，{Profile.RegisterHint}，" +
                "然后把 client_id 填到「设置」页。",
                null, null, null, null);
        }

        // Returned trimmed, so stray whitespace from settings doesn't reach the SSO.
        return id.Trim();
    }

    private void AddClientSecretIfAny(Dictionary<string, string> form)
    {
        var secret = _clientSecretProvider();
        if (!string.IsNullOrWhiteSpace(secret))
        {
            form["client_secret"] = secret.Trim();
        }
    }

    private int ParsePortFromHint()
    {
        var uri = _redirectHintProvider?.Invoke();
        // An absolute hint without an explicit port still yields a port, because Uri reports the
        // scheme's default, for example 80 for http.
        if (uri is not null && Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Port > 0)
        {
            return u.Port;
        }

        return 18321;
    }

    /// <summary>设置回调地址提示；本机监听从中取端口。</summary>
    public void UseRedirectHint(Func<string?> provider) => _redirectHintProvider = provider;

    /// <summary>
    /// Base64url(无填充)：把字节串编码成 URL/文件名都安全的 ASCII 文本。
    /// 标准 Base64 里 <c>+ /</c> 在 URL 里有特殊含义，所以替换成 <c>- _</c>，
    /// 尾部的 <c>=</c> 填充也一并去掉。
    /// PKCE 的 verifier/challenge、SSO 的 state 都用这套编码。
    /// </summary>
    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IReadOnlyDictionary<string, string> ExtractQuery(string urlOrQuery)
    {
        var q = urlOrQuery.Trim();
        var qmark = q.IndexOf('?');
        if (qmark >= 0)
        {
            // Text before the first '?' is dropped, so both a full URL and bare query text work.
            q = q[(qmark + 1)..];
        }

        return LocalCallbackListener.ParseQuery(q);
    }

    private static string? ExtractRedirectUri(string urlOrQuery)
    {
        var qmark = urlOrQuery.IndexOf('?');
        // Null when there is no '?' or the text starts with it, so bare query text has no redirect
        // URI of its own.
        return qmark <= 0 ? null : urlOrQuery[..qmark];
    }

    private static string? TryReadJsonField(string body, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Invalid JSON, a missing field or a non-string value all end as null through the
            // catch.
            return doc.RootElement.TryGetProperty(field, out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A 250-character body becomes its first 200 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s) => s.Length > 200 ? s[..200] + "…" : s;
}
