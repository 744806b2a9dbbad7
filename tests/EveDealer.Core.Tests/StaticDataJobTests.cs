/*
 * Drives the static data job through the StubServer mirror: first download and build, rebuild from
 * raw tables, forced re-download, loading the pack on a later start, and a mirror that lacks the
 * tables. Both tests clear the shared data root, and ReadyAsync rebuilds when no pack is found, so
 * other tests still get data.
 */
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Tests;

[Collection("stub")]
public class StaticDataJobTests(StubFixture stub)
{
    [Fact]
    public async Task FirstStartDownloadsBuildsAndLaterStartsLoadThePack()
    {
        using (var first = new EveDealerContext(stub.Settings()))
        {
            // Clearing first forces the download path even if an earlier test left a pack behind.
            first.Sde.ClearLocalData();
            Assert.False(first.TryLoadCachedSde());

            var reports = new List<SdeProgress>();
            var data = await first.Sde.EnsureAsync(new Progress<SdeProgress>(reports.Add));

            // One gzipped raw dump is kept per table in SdeTables.All.
            Assert.Equal(SdeTables.All.Count, Directory.GetFiles(AppPaths.SdeRawDir, "*.sql.gz").Length);
            Assert.True(File.Exists(AppPaths.SdePackFile));
            Assert.Equal(15, data.Types.Count);
            Assert.Equal(2, data.Blueprints.Count);
            Assert.Equal(691, data.BlueprintByProduct[587]);
            Assert.Equal(3, data.Schematics.Count);
            Assert.Equal("Caldari Navy", data.NpcCorporations[1000035].Name);
            Assert.Equal(17, first.Sde.ReadMeta()!.TableCount);

            // 镜像上的 Last-Modified 就是替身数据文件的修改时间。
            var remote = await first.Sde.CheckRemoteTimestampAsync();
            var file = Path.Combine(AppContext.BaseDirectory, "EveStubData", "sde", "invTypes.sql");
            Assert.Equal(new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds(), remote!.Value.ToUnixTimeSeconds());

            // 从原始表重建（不重下）与重新下载都得到同样的数据。
            Assert.Equal(15, (await first.Sde.EnsureAsync(forceRebuild: true)).Types.Count);
            Assert.Equal(15, (await first.Sde.EnsureAsync(forceDownload: true)).Types.Count);
        }

        using var next = new EveDealerContext(stub.Settings());
        // The new context reads the pack the first context wrote, without downloading.
        Assert.True(next.TryLoadCachedSde());
        Assert.Equal("Tritanium", next.Catalog.Search("Tritanium").First().Name);
    }

    [Fact]
    public async Task MirrorWithoutTheTablesFailsNamingTheTableAndDeleteForgetsTheData()
    {
        var settings = stub.Settings();
        settings.SdeBaseUrl = stub.BaseUrl + "/dump/missing/";
        using var context = new EveDealerContext(settings);

        // The mirror path holds no tables, so the download fails and the message names the table
        // and its full URL.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => context.Sde.EnsureAsync(forceDownload: true));
        Assert.Contains("invCategories", ex.Message);
        Assert.Contains(settings.SdeBaseUrl + "invCategories.sql.gz", ex.Message);

        // ClearLocalData removes both the pack and the raw dumps.
        context.Sde.ClearLocalData();
        Assert.False(context.Sde.IsReady);
        Assert.False(File.Exists(AppPaths.SdePackFile));
        Assert.False(context.Sde.HasRawDumps);
    }
}
