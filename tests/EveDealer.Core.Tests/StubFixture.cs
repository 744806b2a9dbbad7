/*
 * Hosts one StubServer for every test in the "stub" collection and hands out settings aimed at it.
 * InitializeAsync must finish before any context is created, because it sets the base-URL
 * environment variables and fills BaseUrl, which Settings reads.
 */
using System.Net;
using System.Net.Sockets;
using EveDealer.Core.Config;
using EveDealer.Core.Esi.Auth;
using EveStub;
using Microsoft.AspNetCore.Builder;

namespace EveDealer.Core.Tests;

/// <summary>在本机 127.0.0.1 的空闲端口上启动替身服务器，并把程序的 ESI / SSO 地址指过去。</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public const string ClientId = "eve-dealer-test";
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the bound address is read back from Urls after
        // start.
        _app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        Environment.SetEnvironmentVariable("EVE_DEALER_ESI_BASE", BaseUrl + "/latest");
        Environment.SetEnvironmentVariable("EVE_DEALER_SSO_BASE", BaseUrl);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>
    /// Each call picks a new callback port, so contexts don't share one.
    /// </summary>
    public AppSettings Settings(string serverId = "tranquility") => new()
    {
        ServerId = serverId,
        TranquilityClientId = ClientId,
        SerenityClientId = ClientId,
        SdeBaseUrl = BaseUrl + "/dump/latest/mysql_tables/",
        CallbackPort = FreePort(),
    };

    /// <summary>像程序启动时那样建上下文，并确保静态数据就绪（有包读包，没有就从镜像下载）。</summary>
    public async Task<EveDealerContext> ReadyAsync(string serverId = "tranquility")
    {
        var context = new EveDealerContext(Settings(serverId));
        if (!context.TryLoadCachedSde())
        {
            await context.Sde.EnsureAsync();
            // Dropping the catalog index makes later searches use the data just built.
            context.Catalog.InvalidateIndex();
        }
        return context;
    }

    /// <summary>粘贴回调地址方式登录：授权页的跳转地址就是用户会粘贴的 URL。</summary>
    public async Task<CharacterToken> LoginAsync(EveDealerContext context)
    {
        var session = context.Sso.Begin();
        var authorize = context.Sso.BuildAuthorizeUrl(session, context.Settings.CallbackUrl);
        // Redirects are not followed, so the 302 Location can be passed to the pasted-URL login.
        // That Location is the callback URL carrying the authorization result.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(authorize);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await context.Sso.LoginWithPastedUrlAsync(response.Headers.Location!.ToString(), session);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is disposed on return, which releases the port for the login callback.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// Ties the "stub" collection to one shared StubFixture.
/// </summary>
[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
