/*
 * Runs asset, wallet, order, blueprint and loyalty-point queries through a shared stub fixture.
 * Each test gets a ready context from the fixture, and logs in through it where character data is
 * needed. Revoking the character afterwards makes the character-bound calls fail.
 */
namespace EveDealer.Core.Tests;

/// <summary>
/// The xUnit collection shares one StubFixture across these tests, and tests in the same collection
/// do not run in parallel.
/// </summary>
[Collection("stub")]
public class CharacterJobTests(StubFixture stub)
{
    [Fact]
    public async Task AssetsByTopLevelLocationWalletAndOrders()
    {
        using var context = await stub.ReadyAsync();
        await stub.LoginAsync(context);

        var summary = await context.Assets.SummarizeAsync(context.Profile.TradeHubs[0]);

        // The expected tuple holds the asset count, the distinct type count and the total value.
        Assert.Equal((6, 5, 603_500d), (summary.AssetCount, summary.DistinctTypes, summary.TotalValue));   // 蓝图拷贝不按原件参考价估值
        var jita = summary.Locations[0];
        Assert.Equal((60003760L, 567_500d, 4), (jita.LocationId, jita.TotalValue, jita.LineCount));   // 货舱里的三钛合金归到空间站
        Assert.Equal("Jita IV - Moon 4 - Caldari Navy Assembly Plant", jita.LocationName);   // 集装箱与建筑 ID 不拖垮批量解析
        Assert.Equal(22_500, jita.Items.Single(i => i.LocationFlag == "Cargo").TotalValue);
        Assert.Equal("Perimeter - Stub Keepstar", summary.Locations.Single(l => l.LocationId == 1035466617946).LocationName);

        Assert.Equal(123456789.01, await context.Assets.GetWalletBalanceAsync());
        var orders = await context.Assets.GetOrdersAsync();
        Assert.Equal(1_300_000, orders.Where(o => !o.IsBuyOrder).Sum(o => o.Price * o.VolumeRemain));
        Assert.Single(await context.Assets.GetBlueprintsAsync());

        // After revocation, asset requests throw InvalidOperationException instead of returning
        // data.
        context.Sso.Revoke(context.CurrentCharacter!);
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.Assets.GetAssetsAsync());
    }

    [Fact]
    public async Task LoyaltyStoresPortfolioAndSuggestions()
    {
        using var context = await stub.ReadyAsync();
        var jita = context.Profile.TradeHubs[0];

        // The lowercase query "navy" matches both corporation names, so the search matches
        // case-insensitively.
        Assert.Equal(["Caldari Navy", "Federation Navy"], context.Loyalty.SearchCorporations("navy").Select(c => c.Name));
        var store = await context.Loyalty.AnalyzeAsync(1000035, jita);
        Assert.Equal([3584, 3585], store.Select(l => l.OfferId));
        // Compared to six decimal places, because the ratio is a floating-point result.
        Assert.Equal(372.5, store[0].IskPerLp, 6);
        Assert.Empty(await context.Loyalty.AnalyzeAsync(1000002, jita));   // 没有 LP 商店（ESI 404）

        var suggested = context.Loyalty.SuggestLpStoreCorporations().Select(c => c.CorporationId).ToList();
        Assert.Equal([1000035, 1000120, 1000180], suggested);
        var merged = await context.Loyalty.AnalyzeManyAsync(suggested, jita);
        // The merged list mixes offers from different corporations instead of grouping them per
        // corporation.
        Assert.Equal([3584, 4001, 3585, 5001], merged.Select(l => l.OfferId));

        // The store analysis above ran without a logged-in character; the portfolio needs one.
        await stub.LoginAsync(context);
        var holdings = await context.Loyalty.AnalyzePortfolioAsync(jita);
        Assert.Equal([(1000035, 3_725_000d), (1000120, 1_560_000d)], holdings.Select(h => (h.CorporationId, h.PotentialValue)));
        // Revoked at the end, as in the first test, since the stub fixture is shared.
        context.Sso.Revoke(context.CurrentCharacter!);
    }
}
