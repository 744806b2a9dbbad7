// 替身服务器：代替这些机器访问不到的三个服务——ESI（/latest/）、EVE SSO（/v2/oauth/）与 SDE 镜像（/dump/）。
// 数据放在旁边的 EveStubData/ 里；每个响应都由请求现算（筛选、分页、寻路、PKCE 与令牌校验）。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EveStub;

public static class StubServer
{
    /// <summary>建好（未启动的）替身服务器；数据目录默认在程序旁的 EveStubData/。</summary>
    public static WebApplication Create(string[] args, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        dataDir ??= Path.Combine(AppContext.BaseDirectory, "EveStubData");
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "esi.json")))!.AsObject();
        var sso = new SsoState(data);

        app.Use(ErrorBudget.Track);
        EsiRoutes.Map(app.MapGroup("/latest"), data, sso);
        sso.Map(app);
        SdeMirror.Map(app, Path.Combine(dataDir, "sde"));
        return app;
    }
}

/// <summary>ESI 的错误预算：每分钟 100 次，4xx/5xx 各扣一次，写进 X-ESI-Error-Limit-Remain。</summary>
internal static class ErrorBudget
{
    private static readonly object Gate = new();
    private static long _window;
    private static int _errors;

    public static async Task Track(HttpContext ctx, Func<Task> next)
    {
        if (ctx.Request.Path.StartsWithSegments("/latest"))
        {
            ctx.Response.OnStarting(() =>
            {
                var minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
                lock (Gate)
                {
                    if (minute != _window) (_window, _errors) = (minute, 0);
                    if (ctx.Response.StatusCode >= 400) _errors++;
                    ctx.Response.Headers["X-ESI-Error-Limit-Remain"] = Math.Max(0, 100 - _errors).ToString();
                }
                return Task.CompletedTask;
            });
        }
        await next();
    }
}

/// <summary>ESI 风格的响应：ETag / 304、Expires、X-Pages，错误体为 {"error": …}。</summary>
internal static class Esi
{
    public const int PageSize = 3;

    public static IResult Json(HttpContext ctx, JsonNode? body, int ttlSeconds = 300, int? pages = null)
    {
        var json = body?.ToJsonString() ?? "null";
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..32].ToLowerInvariant() + "\"";
        ctx.Response.Headers.ETag = etag;
        ctx.Response.Headers.Expires = DateTimeOffset.UtcNow.AddSeconds(ttlSeconds).ToString("R");
        if (pages is { } p) ctx.Response.Headers["X-Pages"] = p.ToString();
        if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(StatusCodes.Status304NotModified);
        return Results.Content(json, "application/json; charset=utf-8");
    }

    public static IResult Error(int status, string message)
        => Results.Json(new Dictionary<string, string> { ["error"] = message }, statusCode: status);

    public static IResult Paged(HttpContext ctx, IReadOnlyList<JsonNode?> items, int ttlSeconds = 300)
    {
        var page = int.TryParse(ctx.Request.Query["page"], out var p) ? p : 1;
        var pages = Math.Max(1, (items.Count + PageSize - 1) / PageSize);
        if (page < 1 || page > pages) return Error(404, "Requested page does not exist!");
        var slice = items.Skip((page - 1) * PageSize).Take(PageSize).Select(n => n?.DeepClone()).ToArray();
        return Json(ctx, new JsonArray(slice), ttlSeconds, pages);
    }

    /// <summary>NetEase 的数据源默认中文；带 language=zh 时任何数据源都给中文名。</summary>
    public static bool WantsChinese(HttpContext ctx)
    {
        var language = ctx.Request.Query["language"].ToString();
        if (language.Length > 0) return language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        return ctx.Request.Query["datasource"].ToString() is "serenity" or "infinity";
    }

    public static string Name(HttpContext ctx, JsonNode node)
        => (WantsChinese(ctx) ? node["name_zh"]?.GetValue<string>() : null) ?? node["name"]!.GetValue<string>();

    public static long Long(this JsonNode? node, string key) => node![key]!.GetValue<long>();
}
