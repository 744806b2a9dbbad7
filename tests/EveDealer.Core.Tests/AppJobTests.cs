using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Util;

namespace EveDealer.Core.Tests;

[Collection("stub")]
public class AppJobTests(StubFixture stub)
{
    [Fact]
    public async Task SelfCheckReportsWhatIsMissing()
    {
        using var ready = await stub.ReadyAsync();
        Assert.Empty(await ready.DiagnoseAsync());

        using var dawn = new EveDealerContext(stub.Settings("dawn"));
        dawn.Sde.ClearLocalData();
        var issues = await dawn.DiagnoseAsync();
        Assert.Equal(3, issues.Count);
        Assert.Contains(issues, i => i.Contains("SDE"));
        Assert.Contains(issues, i => i.Contains("本地化物品名"));
        Assert.Contains(issues, i => i.Contains("client_id"));
    }

    [Fact]
    public async Task LocalizedNamesSyncOnANetEaseServer()
    {
        using var context = await stub.ReadyAsync("serenity");

        Assert.Equal(15, await context.Catalog.SyncLocalizedNamesAsync());
        var hit = context.Catalog.Search("三钛").Single();
        Assert.Equal((34, "三钛合金", "Tritanium"), (hit.TypeId, hit.Name, hit.EnglishName));
        Assert.Equal("三钛合金", context.Catalog.Search("Tritanium").Single().Name);

        using var restarted = new EveDealerContext(stub.Settings("serenity"));
        Assert.Equal("凡晶石", restarted.Catalog.NameOf(1230));
    }

    [Fact]
    public async Task ServerSwitchUsesItsOwnCacheAndClearingTheCacheRefetches()
    {
        using var context = await stub.ReadyAsync();
        var changed = 0;
        context.Changed += () => changed++;

        context.SwitchServer("serenity");
        Assert.Equal(("serenity", "serenity", 1), (context.Settings.ServerId, context.Esi.Profile.Datasource, changed));
        Assert.Equal("serenity", AppSettings.Load().ServerId);

        await context.Market.GetSnapshotAsync(10000002, 60003760, 35);
        Assert.NotEmpty(Directory.GetFiles(AppPaths.GetEsiCacheDir("serenity")));
        var requests = EsiStats.Requests;
        await context.Market.GetSnapshotAsync(10000002, 60003760, 35);
        Assert.Equal(requests, EsiStats.Requests);

        Assert.True(context.ClearEsiCache() > 0);
        Assert.Equal(0, context.EsiCache.SizeBytes);
        await context.Market.GetSnapshotAsync(10000002, 60003760, 35);
        Assert.Equal(requests + 1, EsiStats.Requests);
    }

    [Fact]
    public void SettingsSaveLoadAndFallBackToDefaults()
    {
        var settings = stub.Settings();
        settings.SalesTaxPercent = 3.6;
        settings.CostPriceBasis = PriceBasis.Average;
        settings.SdeBaseUrl = "http://127.0.0.1:1/mirror/";
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal((3.6, PriceBasis.Average, "http://127.0.0.1:1/mirror/"), (loaded.SalesTaxPercent, loaded.CostPriceBasis, loaded.SdeBaseUrl));
        Assert.Equal(StubFixture.ClientId, loaded.CurrentClientId);
        Assert.Equal($"http://localhost:{settings.CallbackPort}/callback/", loaded.CallbackUrl);

        File.WriteAllText(AppPaths.ConfigFile, "{ broken");
        Assert.Equal(4.5, AppSettings.Load().SalesTaxPercent);
    }

    [Fact]
    public void LogsGoToTheRingAndTheDailyFile()
    {
        EveLog.Info("日志测试行");

        Assert.Contains("INF 日志测试行", EveLog.Dump());
        Assert.Contains("日志测试行", File.ReadAllText(EveLog.CurrentLogFile!));
    }
}
