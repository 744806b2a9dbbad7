/*
 * Holds the app-wide services and rebuilds the per-server ones as a set. The constructor creates
 * the token store and SDE repository once, then calls Build for the selected server. SwitchServer
 * calls Build again for a new profile, swaps every per-server property under the _gate lock, and
 * then raises Changed. Inside Build, all services share one EsiClient, one MarketService and one
 * TypeCatalog, and the SSO client doubles as the ESI token provider. ClearEsiCache takes the same
 * lock, so it never clears a cache store while a swap is in progress.
 */
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Auth;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Services;
using EveDealer.Core.Util;
namespace EveDealer.Core;

/// <summary>
/// 应用级服务容器。
/// 通过 <see cref="SwitchServer"/> 可在 Tranquility / Serenity 之间整体切换而不丢 UI 状态。
/// </summary>
public sealed class EveDealerContext : IDisposable
{
    /// <summary>
    /// Serializes server switching against cache clearing.
    /// </summary>
    private readonly object _gate = new();

    public EveDealerContext(AppSettings settings)
    {
        Settings = settings;
        // Creates the data directories before any component below is constructed.
        AppPaths.EnsureCreated();
        EveLog.Verbose = settings.VerboseLogging;
        // The token store and SDE repository are created once here and kept across server
        // switches; only Build's outputs are replaced.
        Tokens = new TokenStore();
        Sde = new SdeRepository(settings.SdeBaseUrl);
        Profile = EsiServerProfile.Get(settings.ServerId);
        // Build reads Tokens, Sde and Settings, so those must be assigned before this call.
        var build = Build(Profile);
        Esi = build.Esi;
        Sso = build.Sso;
        Market = build.Market;
        Catalog = build.Catalog;
        Valuation = build.Valuation;
        Trade = build.Trade;
        Manufacturing = build.Manufacturing;
        Planetary = build.Planetary;
        Assets = build.Assets;
        Loyalty = build.Loyalty;
        EsiCache = build.Cache;
    }

    public AppSettings Settings { get; }

    /// <summary>Token 池，按 Tranquility / Serenity 分库存放。</summary>
    public TokenStore Tokens { get; }

    public SdeRepository Sde { get; }

    public EsiServerProfile Profile { get; private set; }

    /// <summary>当前服务器的 ESI 磁盘缓存，用于「清空 ESI 缓存」。</summary>
    public IEsiCacheStore EsiCache { get; private set; } = null!;

    /// <summary>
    /// Assigned in the constructor from Build's result; null! only silences nullable warnings until
    /// then.
    /// </summary>
    public EsiClient Esi { get; private set; } = null!;

    public EsiSsoClient Sso { get; private set; } = null!;

    public MarketService Market { get; private set; } = null!;

    public TypeCatalog Catalog { get; private set; } = null!;

    public ValuationService Valuation { get; private set; } = null!;

    public TradeRouteService Trade { get; private set; } = null!;

    public ManufacturingService Manufacturing { get; private set; } = null!;

    public PlanetaryService Planetary { get; private set; } = null!;

    public AssetService Assets { get; private set; } = null!;

    public LoyaltyService Loyalty { get; private set; } = null!;

    /// <summary>当前服务器下已登录的角色。</summary>
    public IReadOnlyList<CharacterToken> Characters => Tokens.ForServer(Profile.Id);

    /// <summary>当前激活角色（兼容旧代码）。</summary>
    public CharacterToken? CurrentCharacter => Sso.Token;

    public bool IsLoggedIn => Sso.IsLoggedIn;

    /// <summary>服务器切换后触发，UI 应据此重建持有的服务引用之外的状态。</summary>
    public event Action? Changed;

    public event Action<CharacterToken?>? CharacterChanged;

    /// <summary>
    /// Creates one server's service graph without touching the context's properties; callers assign
    /// the returned tuple themselves. Client id, secret and callback URL are passed as lambdas, so
    /// they are read from Settings each time they are used rather than fixed now.
    /// </summary>
    private (EsiClient Esi, EsiSsoClient Sso, MarketService Market, TypeCatalog Catalog,
        ValuationService Valuation, TradeRouteService Trade, ManufacturingService Manufacturing,
        PlanetaryService Planetary, AssetService Assets, LoyaltyService Loyalty, IEsiCacheStore Cache)
        Build(EsiServerProfile profile)
    {
        var cacheStore = new FileEsiCacheStore(AppPaths.GetEsiCacheDir(profile.Id));
        var esi = new EsiClient(profile, cacheStore);

        var sso = new EsiSsoClient(
            profile, Tokens, () => Settings.ClientIdFor(profile.Id), () => Settings.ClientSecretFor(profile.Id));
        sso.UseRedirectHint(() => Settings.CallbackUrl);
        // 登录完成后按角色 ID 解析角色名，走无鉴权请求。
        sso.CharacterNameResolver = async (characterId, ct) =>
            (await esi.GetAsync<EsiCharacterPublicInfo>(
                $"/characters/{characterId}/", EsiRequestOptions.Public, ct).ConfigureAwait(false))?.Name;

        // A blank override leaves the client's default language; a non-blank one is trimmed before
        // use.
        if (!string.IsNullOrWhiteSpace(Settings.LanguageOverride))
            esi.LanguageOverride = Settings.LanguageOverride.Trim();

        // The SSO client supplies access tokens for authenticated ESI calls.
        esi.TokenProvider = sso;

        var market = new MarketService(esi);
        var catalog = new TypeCatalog(Sde, esi, null);
        var valuation = new ValuationService(esi, Sde, market, catalog);
        var trade = new TradeRouteService(Sde, market, catalog, esi);
        var manufacturing = new ManufacturingService(esi, Sde, market, catalog);
        var planetary = new PlanetaryService(Sde, market, catalog);
        var assets = new AssetService(esi, Sde, market, catalog);
        var loyalty = new LoyaltyService(esi, Sde, market, catalog);

        // The TokenChanged handler is attached after ActivateStored, so any change raised during
        // activation is not forwarded to CharacterChanged.
        sso.ActivateStored();
        sso.TokenChanged += t => CharacterChanged?.Invoke(t);

        return (esi, sso, market, catalog, valuation, trade, manufacturing, planetary, assets, loyalty, cacheStore);
    }

    /// <summary>
    /// 切换 Tranquility / Serenity。切换后重建全部按服务器隔离的服务：
    /// 端点、OAuth 凭据、ESI 缓存、登录态与本地化语言都会随之切换。SDE 本身两服共用，无需重载。
    /// </summary>
    public void SwitchServer(string serverId)
    {
        var next = EsiServerProfile.Get(serverId);
        // The same server, compared case-insensitively, is a no-op: nothing is rebuilt or saved,
        // and Changed is not raised.
        if (string.Equals(next.Id, Profile.Id, StringComparison.OrdinalIgnoreCase)) return;

        lock (_gate)
        {
            Profile = next;
            // The chosen id is saved before building, so it is what the next start loads.
            Settings.ServerId = next.Id;
            Settings.Save();

            var b = Build(next);
            // The old server's client is released here; Dispose releases only the current one.
            Esi.Dispose();
            Esi = b.Esi;
            Sso = b.Sso;
            Market = b.Market;
            Catalog = b.Catalog;
            Valuation = b.Valuation;
            Trade = b.Trade;
            Manufacturing = b.Manufacturing;
            Planetary = b.Planetary;
            Assets = b.Assets;
            Loyalty = b.Loyalty;
            EsiCache = b.Cache;
        }
        EveLog.Info($"已切换到 {next.DisplayName}（{next.EsiBase}）");
        // Raised after the lock is released, so handlers can call back into the context, including
        // ClearEsiCache.
        Changed?.Invoke();
    }

    /// <summary>清空当前服务器的 ESI 磁盘缓存与内存记忆层。</summary>
    public long ClearEsiCache()
    {
        long bytes;
        lock (_gate)
        {
            // The size is read before Clear, so the return value is the amount freed; for example,
            // 5,242,880 bytes logs as 5.00 MB.
            bytes = EsiCache.SizeBytes;
            EsiCache.Clear();
            // Also clears the market service's memo, so cleared data is not kept in memory.
            Market.ClearMemo();
        }
        EveLog.Info($"已清空 ESI 缓存（{Profile.DisplayName}），释放 {bytes / 1024.0 / 1024.0:0.00} MB。");
        return bytes;
    }

    /// <summary>
    /// 若已有本地 SDE 包则直接加载（不联网）。用于启动时的快速自动加载。
    /// 返回 true 表示已就绪，调用方无需再下载 SDE。
    /// </summary>
    public bool TryLoadCachedSde()
    {
        var pack = Sde.TryLoadFromPack();
        // A null pack means no usable local pack exists, so the caller must still download the
        // SDE.
        if (pack == null) return false;
        // Invalidates the catalog index so it does not keep an index made before this load.
        Catalog.InvalidateIndex();
        return true;
    }

    /// <summary>
    /// 连接性自检：发一次无鉴权的 /status/，确认 ESI 可达且返回 JSON，
    /// 并提示 SDE / 本地化未就绪等问题。应在后台调用，避免阻塞 UI。
    /// </summary>
    public async Task<List<string>> DiagnoseAsync(CancellationToken ct = default)
    {
        var issues = new List<string>();

        // Any exception, cancellation included, becomes an issue line instead of propagating, so
        // the remaining checks still run.
        try
        {
            var status = await Esi.GetAsync<EsiStatus>("/status/", new EsiRequestOptions
            {
                CacheTtl = TimeSpan.FromMinutes(1),
            }, ct).ConfigureAwait(false);
            if (status == null) issues.Add($"{Profile.DisplayName}：/status/ 返回空。");
            else EveLog.Info($"{Profile.DisplayName} 在线，当前 {status.Players:N0} 名玩家，版本 {status.ServerVersion}。");
        }
        catch (Exception ex)
        {
            issues.Add($"{Profile.DisplayName} ESI 连接失败：{ex.Message}");
        }

        if (!Sde.IsReady)
            issues.Add("静态数据（SDE）尚未初始化，制造 / 精炼 / 行星工业模块不可用。");

        // The localized-name warning applies only to servers whose default language starts with
        // zh.
        if (!Catalog.HasLocalizedNames && Profile.DefaultLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            issues.Add("尚未同步本地化物品名，搜索会显示英文名。可在「设置」里点击「同步物品名」。");

        if (string.IsNullOrWhiteSpace(Settings.CurrentClientId))
            issues.Add($"尚未配置 {Profile.DisplayName} 的 SSO client_id，角色登录功能不可用。");

        // An empty list means every check passed.
        return issues;
    }

    public void SaveSettings() => Settings.Save();

    public void Dispose()
    {
        // Exceptions from disposal are swallowed so that shutdown continues.
        try { Esi.Dispose(); } catch { }
    }
}
