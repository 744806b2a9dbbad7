/*
 * Ranks NPC corporation LP store offers by their ISK/LP value. It searches NPC corporations in the
 * loaded SDE data and fetches each store's offers from ESI. It prices every offer's required items
 * and output at a trade hub, falling back to reference prices. AnalyzeAsync handles one store;
 * AnalyzeManyAsync and AnalyzePortfolioAsync call it once per corporation in turn, log per-store
 * failures, and let cancellation propagate. The portfolio scan also reads the logged-in
 * character's LP balances, so it needs an SSO token. Summarize expects lines already sorted by
 * ISK/LP, highest first, as AnalyzeAsync returns them.
 */
using System.Collections.Concurrent;
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Auth;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Services;

/// <summary>
/// LP 兑换（LP 商店最优兑换）分析。
/// 数据来源：ESI /loyalty/stores/{corporation_id}/offers/（公开，无需登录）。
/// </summary>
public sealed class LoyaltyService
{
    private readonly EsiClient _esi;
    private readonly SdeRepository _sde;
    private readonly MarketService _market;
    private readonly TypeCatalog _catalog;

    public LoyaltyService(EsiClient esi, SdeRepository sde, MarketService market, TypeCatalog catalog)
    {
        _esi = esi;
        _sde = sde;
        _market = market;
        _catalog = catalog;
    }

    /// <summary>按名称/代码搜索拥有 LP 商店的 NPC 公司。</summary>
    public IReadOnlyList<SdeNpcCorporation> SearchCorporations(string query, int limit = 60)
    {
        // While SDE data is not loaded there is nothing to search, so an empty list is returned
        // instead of throwing.
        var data = _sde.Data;
        if (data == null) return Array.Empty<SdeNpcCorporation>();

        // 排除 Doomheim
        var corps = data.NpcCorporations.Values
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Where(c => !c.Name.Contains("Doomheim", StringComparison.OrdinalIgnoreCase));

        // With a blank query, keyword-matching corporations come first and the rest follow, each
        // group sorted by name. Take(limit) then fills the list to the limit even when few names
        // match a keyword.
        if (string.IsNullOrWhiteSpace(query))
        {
            // 空查询时展示常见势力，使列表不为空
            var popular = corps.Where(LooksLikeLpStore).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase);
            var rest = corps.Where(c => !LooksLikeLpStore(c)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase);
            return popular.Concat(rest).Take(limit).ToList();
        }

        // A match is a case-insensitive substring of the name or ticker, or the exact corporation
        // ID as text. A null ticker never matches. Trimming lets " 123 " match ID 123.
        var q = query.Trim();
        return corps
            .Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || (c.Ticker?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                     || c.CorporationId.ToString() == q)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Matching is a case-insensitive substring test against every keyword, so a name counts if it
    /// contains any keyword anywhere.
    /// </summary>
    private static bool LooksLikeLpStore(SdeNpcCorporation corp) =>
        LpStoreKeywords.Any(k => corp.Name.Contains(k, StringComparison.OrdinalIgnoreCase));

    // 大概率拥有 LP 商店的势力/派系关键词（仅用于默认展示）
    private static readonly string[] LpStoreKeywords =
    {
        "Navy", "Police", "Tribunal", "Republic Fleet", "Sisters of EVE", "CONCORD", "Militia",
        "Federation", "Imperial", "Republic", "State Protectorate", "Federal Defense Union",
        "Tribal Liberation Force", "24th Imperial Crusade", "ORE", "Thukker", "Mordu", "Guristas",
        "Blood Raider", "Sansha", "Serpentis", "Angel Cartel", "Amarr Empire", "Caldari State", "Gallente Federation", "Minmatar Republic"
    };

    /// <summary>建议候选 NPC 公司列表（仅展示常见拥有 LP 商店的那些）。</summary>
    public IReadOnlyList<SdeNpcCorporation> SuggestLpStoreCorporations(int limit = 40)
    {
        // Same keyword filter as the blank-query search, but non-matching corporations are dropped
        // rather than appended, and Doomheim is not filtered out here.
        var data = _sde.Data;
        if (data == null) return Array.Empty<SdeNpcCorporation>();
        return data.NpcCorporations.Values
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Where(LooksLikeLpStore)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>获取当前登录角色所有兑换比例下的未使用 LP 余额。需要 esi-characters.read_loyalty.v1 权限。</summary>
    public async Task<List<EsiLoyaltyPoints>> GetCharacterLpAsync(long? characterId = null, CancellationToken ct = default)
    {
        // An explicit character ID wins; otherwise the ID comes from the SSO token, and
        // RequireCharacterId throws if no character is logged in. The response is cached for five
        // minutes, and a null body becomes an empty list.
        var id = characterId ?? RequireCharacterId();
        return await _esi.GetAsync<List<EsiLoyaltyPoints>>(
            $"/characters/{id}/loyalty/points/",
            new EsiRequestOptions { RequiresAuth = true, CacheTtl = TimeSpan.FromMinutes(5) },
            ct).ConfigureAwait(false) ?? new List<EsiLoyaltyPoints>();
    }

    private long RequireCharacterId()
    {
        // Only an EsiSsoClient provider that currently holds a token yields an ID; any other token
        // provider counts as not logged in.
        if (_esi.TokenProvider is EsiSsoClient sso && sso.Token is { } token)
            return token.CharacterId;
        throw new InvalidOperationException("尚未登录角色。LP 余额需要 esi-characters.read_loyalty.v1 权限。");
    }

    /// <summary>
    /// Falls back to a numbered label when the SDE is not loaded or the ID is unknown, so callers
    /// always get a displayable name.
    /// </summary>
    public string CorporationName(int corporationId) =>
        _sde.Data?.NpcCorporations.TryGetValue(corporationId, out var c) == true ? c.Name : $"公司 #{corporationId}";

    /// <summary>分析 LP 商店的兑换方案。对该商店中每个兑换项计算总成本 / 市场收入 / 每 LP 价值（ISK/LP）。
    /// 这只是在比较方案，不会自动扣减 LP 或下单。这并不代表实际收益，请在使用前核对数值。</summary>
    public async Task<List<LpOfferLine>> AnalyzeAsync(
        int corporationId,
        TradeHub hub,
        PriceBasis costBasis = PriceBasis.Sell,
        PriceBasis revenueBasis = PriceBasis.Buy,
        double salesTaxPercent = 4.5,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        List<EsiLoyaltyOffer>? offers;
        try
        {
            // Offers are public and cached for six hours. A not-found response means the
            // corporation has no store and yields an empty list; any other EsiException reaches
            // the caller.
            offers = await _esi.GetAsync<List<EsiLoyaltyOffer>>(
                $"/loyalty/stores/{corporationId}/offers/",
                new EsiRequestOptions { CacheTtl = TimeSpan.FromHours(6) },
                ct).ConfigureAwait(false);
        }
        catch (EsiException ex) when (ex.IsNotFound)
        {
            // 该公司没有 LP 商店
            return new List<LpOfferLine>();
        }

        if (offers == null || offers.Count == 0) return new List<LpOfferLine>();

        return await AnalyzeOffersAsync(corporationId, offers, hub, costBasis, revenueBasis, salesTaxPercent, progress, ct)
            .ConfigureAwait(false);
    }

    /// <summary>分析多个公司的兑换方案并合并。
    /// 单个公司的错误仅记录到日志中，不会中断整个扫描。</summary>
    public async Task<List<LpOfferLine>> AnalyzeManyAsync(
        IEnumerable<int> corporationIds,
        TradeHub hub,
        PriceBasis costBasis = PriceBasis.Sell,
        PriceBasis revenueBasis = PriceBasis.Buy,
        double salesTaxPercent = 4.5,
        int maxPerCorporation = 0,
        IProgress<(int Done, int Total, string Current)>? progress = null,
        CancellationToken ct = default)
    {
        // Distinct makes each corporation scanned once, and the progress total is the number of
        // distinct IDs.
        var ids = corporationIds.Distinct().ToList();
        var all = new List<LpOfferLine>();
        var index = 0;
        foreach (var corpId in ids)
        {
            ct.ThrowIfCancellationRequested();
            var name = CorporationName(corpId);
            // Progress is reported before a store is scanned, with the current count and a status
            // text. It is reported again after, with the incremented count and the bare name.
            progress?.Report((index, ids.Count, $"正在扫描 {name}…"));
            try
            {
                // Per-store progress is not forwarded, so the caller only sees progress at
                // corporation granularity.
                var lines = await AnalyzeAsync(corpId, hub, costBasis, revenueBasis, salesTaxPercent, ct: ct)
                    .ConfigureAwait(false);
                // AnalyzeAsync returns lines sorted by ISK/LP, highest first, so Take keeps each
                // store's best N. Zero or a negative value means no cap.
                if (maxPerCorporation > 0) lines = lines.Take(maxPerCorporation).ToList();
                all.AddRange(lines);
                EveLog.Info($"{name}：{lines.Count} 条兑换方案");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing store is logged and skipped; the index still advances, so progress can
                // reach the total.
                EveLog.Warn($"扫描 {name} 的 LP 商店失败：{ex.Message}");
            }
            index++;
            progress?.Report((index, ids.Count, name));
        }
        // The merged lines from all stores are re-sorted so the best offers across corporations
        // come first.
        return all.OrderByDescending(l => l.IskPerLp).ToList();
    }

    private async Task<List<LpOfferLine>> AnalyzeOffersAsync(
        int corporationId,
        IReadOnlyList<EsiLoyaltyOffer> offers,
        TradeHub hub,
        PriceBasis costBasis,
        PriceBasis revenueBasis,
        double salesTaxPercent,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken ct)
    {
        // 收集所有涉及的 typeId（输出物 + 所有输入材料），批量获取行情
        var ids = new HashSet<int>();
        // Output and input type IDs are gathered into one set, so each type is priced once.
        // Non-positive IDs are left out.
        foreach (var o in offers)
        {
            if (o.TypeId > 0) ids.Add(o.TypeId);
            foreach (var r in o.RequiredItems)
                if (r.TypeId > 0) ids.Add(r.TypeId);
        }
        // The same progress sink is handed to GetSnapshotsAsync, so its total here is the number
        // of distinct types.
        progress?.Report((0, ids.Count));
        var snapshots = await _market.GetSnapshotsAsync(hub.RegionId, hub.StationId, ids.ToList(), progress: progress, ct: ct)
            .ConfigureAwait(false);
        var refPrices = await _market.GetReferencePricesAsync(ct: ct).ConfigureAwait(false);
        // A type without a snapshot uses MarketSnapshot.Empty, and a missing reference average
        // becomes 0. Both are passed to ResolvePrice as the fallback.
        double Price(int typeId, PriceBasis basis) =>
            MarketService.ResolvePrice(snapshots.GetValueOrDefault(typeId, MarketSnapshot.Empty),
                basis, refPrices.TryGetValue(typeId, out var r) ? (r.AveragePrice ?? 0) : 0);

        var corpName = CorporationName(corporationId);
        // The tax is clamped to 0–100 before conversion. For example, 4.5 gives a factor of 0.955,
        // and 150 gives 0.
        var taxFactor = 1.0 - Math.Clamp(salesTaxPercent, 0, 100) / 100.0;

        var lines = new List<LpOfferLine>(offers.Count);
        foreach (var offer in offers)
        {
            // Offers without a valid output type are skipped entirely, so they never reach the
            // result.
            if (offer.TypeId <= 0) continue;

            var required = new List<LpRequiredLine>(offer.RequiredItems.Count);
            var inputCost = 0d;
            foreach (var item in offer.RequiredItems)
            {
                // Inputs are priced on costBasis, and an input with a bad type or quantity adds no
                // cost. For example, a unit price of 1,000 × quantity 5 adds 5,000 to inputCost.
                if (item.TypeId <= 0 || item.Quantity <= 0) continue;
                var unit = Price(item.TypeId, costBasis);
                var subtotal = unit * item.Quantity;
                inputCost += subtotal;
                required.Add(new LpRequiredLine(item.TypeId, _catalog.NameOf(item.TypeId), item.Quantity, unit, subtotal));
            }

            // A non-positive offer quantity is treated as 1, so revenue is never zero or negative
            // from quantity alone.
            var outQty = Math.Max(1, offer.Quantity);
            var outUnit = Price(offer.TypeId, revenueBasis);
            var type = _sde.Data?.GetType(offer.TypeId);
            var outputSnapshot = snapshots.GetValueOrDefault(offer.TypeId, MarketSnapshot.Empty);

            // Revenue uses revenueBasis net of tax; for example, 2,000,000 × 5 × 0.955 =
            // 9,550,000. Required items are listed most expensive first.
            lines.Add(new LpOfferLine
            {
                OfferId = offer.OfferId,
                CorporationId = corporationId,
                CorporationName = corpName,
                TypeId = offer.TypeId,
                TypeName = _catalog.NameOf(offer.TypeId),
                Quantity = outQty,
                LpCost = offer.LpCost,
                AkCost = offer.AkCost,
                IskCost = offer.IskCost,
                RequiredItems = required.OrderByDescending(r => r.TotalPrice).ToList(),
                RequiredItemsCost = inputCost,
                OutputUnitPrice = outUnit,
                Revenue = outUnit * outQty * taxFactor,
                UnitVolume = type?.ShippingVolume ?? 0,
                BuyVolume = outputSnapshot.BuyVolume
            });
        }

        // 无 LP 成本的条目直接排除
        return lines.Where(l => l.LpCost > 0).OrderByDescending(l => l.IskPerLp).ToList();
    }

    /// <summary>扫描当前登录角色在各公司持有的所有 LP，并计算每个公司的 LP 商店预计最多能得到多少 ISK。</summary>
    public async Task<List<LpHolding>> AnalyzePortfolioAsync(
        TradeHub hub,
        PriceBasis costBasis = PriceBasis.Sell,
        PriceBasis revenueBasis = PriceBasis.Buy,
        double salesTaxPercent = 4.5,
        IProgress<(int Done, int Total, string Current)>? progress = null,
        CancellationToken ct = default)
    {
        // Not-logged-in errors from GetCharacterLpAsync are not caught here and reach the caller.
        var points = await GetCharacterLpAsync(ct: ct).ConfigureAwait(false);
        if (points.Count == 0) return new List<LpHolding>();

        var holdings = new List<LpHolding>(points.Count);
        var index = 0;
        // The progress total counts only the balances that are analysed.
        var total = points.Count(p => p.LpAmount > 0);
        // Zero and negative balances are skipped, and the largest balances are analysed first.
        foreach (var p in points.Where(p => p.LpAmount > 0).OrderByDescending(p => p.LpAmount))
        {
            ct.ThrowIfCancellationRequested();
            var name = CorporationName(p.CorporationId);
            progress?.Report((index, total, name));

            // Stays 0 when the store analysis fails or has no profitable offer, so the holding is
            // still listed with no value.
            double bestIskPerLp = 0;
            try
            {
                var lines = await AnalyzeAsync(p.CorporationId, hub, costBasis, revenueBasis, salesTaxPercent, ct: ct)
                    .ConfigureAwait(false);
                // DefaultIfEmpty(0) keeps Max from throwing when no line has positive profit.
                bestIskPerLp = lines.Where(l => l.Profit > 0).Select(l => l.IskPerLp).DefaultIfEmpty(0).Max();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EveLog.Warn($"{name} 的 LP 商店分析失败：{ex.Message}");
            }

            // Potential value is the best ISK/LP times the balance; for example, 25 × 100,000 LP =
            // 2,500,000 ISK.
            holdings.Add(new LpHolding(p.CorporationId, name, p.LpAmount, bestIskPerLp, bestIskPerLp * p.LpAmount));
            index++;
            progress?.Report((index, total, name));
        }

        return holdings.OrderByDescending(h => h.PotentialValue).ToList();
    }

    /// <summary>文字摘要（不包含实际可获得 ISK 的断言）。</summary>
    public static string Summarize(IReadOnlyList<LpOfferLine> lines)
    {
        if (lines.Count == 0) return "没有找到可用的兑换方案（该公司可能没有 LP 商店）。";

        // Because the input is sorted by ISK/LP, the first profitable line without a liquidity
        // warning is the best one.
        var profitable = lines.Where(l => l.Profit > 0).ToList();
        var liquid = profitable.Where(l => !l.HasLiquidityWarning).ToList();
        // When no profitable line is liquid, the top-ranked line is shown even if it loses money.
        var best = liquid.FirstOrDefault() ?? lines[0];

        var text = $"共 {lines.Count} 条兑换方案，其中 {profitable.Count} 条有利可图";
        // The difference counts profitable lines held back by thin buy orders.
        if (profitable.Count > liquid.Count)
            text += $"（{profitable.Count - liquid.Count} 条买盘深度不足，ISK/LP 可能虚高）";
        text += $"。最优：{best.TypeName}×{best.Quantity}，" +
                $"消耗 {Fmt.Int(best.LpCost)} LP + {Fmt.Isk(best.IskCost)} ISK";
        // The submitted-items cost is mentioned only when the offer requires items worth more than
        // zero.
        if (best.RequiredItemsCost > 0)
            text += $" + 提交物品 {Fmt.Isk(best.RequiredItemsCost)} ISK";
        text += $"，净利 {Fmt.Isk(best.Profit)} ISK，合 {best.IskPerLp:0.##} ISK/LP";
        if (!string.IsNullOrEmpty(best.LiquidityNote)) text += $"（注意：{best.LiquidityNote}）";
        return text + "。";
    }
}
