using System.Net;
using System.Text;

namespace EveDealer.Core.Esi.Auth;

/// <summary>本机回环上的 SSO 回调监听（http://localhost:{port}/callback/）。</summary>
public sealed class LocalCallbackListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalCallbackListener(int port)
    {
        RedirectUri = $"http://localhost:{port}/callback/";
        _listener.Prefixes.Add(RedirectUri);
    }

    public string RedirectUri { get; }

    public void Start() => _listener.Start();

    /// <summary>等待浏览器带着 code（或 error）回调，返回回调的查询参数；超时抛 TimeoutException。</summary>
    public async Task<IReadOnlyDictionary<string, string>> WaitForCallbackAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timer.CancelAfter(timeout);
        while (true)
        {
            var pending = _listener.GetContextAsync();
            if (await Task.WhenAny(pending, Task.Delay(Timeout.Infinite, timer.Token)).ConfigureAwait(false) != pending)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("等待 SSO 回调超时。");
            }

            var context = await pending.ConfigureAwait(false);
            var query = ParseQuery(context.Request.Url?.Query ?? string.Empty);
            var done = query.ContainsKey("code") || query.ContainsKey("error");
            var page = done ? "授权已完成，可以关闭此页面回到 EVE Dealer。" : "等待 SSO 授权回调…";
            var bytes = Encoding.UTF8.GetBytes($"<html><head><meta charset=\"utf-8\"></head><body><p>{page}</p></body></html>");
            context.Response.StatusCode = done ? 200 : 404;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
            context.Response.Close();
            if (done) return query;
        }
    }

    /// <summary>解析查询串（可带前导 ?），键值按 URL 解码。</summary>
    public static IReadOnlyDictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            result[Decode(eq < 0 ? part : part[..eq])] = eq < 0 ? string.Empty : Decode(part[(eq + 1)..]);
        }
        return result;
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public void Dispose() => _listener.Close();
}
