using System.Net;

namespace EveDealer.Core.Esi;

/// <summary>ESI / SSO 请求失败。</summary>
public sealed class EsiException(string message, HttpStatusCode? statusCode, string? esiError, string? requestUri, Exception? inner)
    : Exception(message, inner)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
    /// <summary>ESI 返回体里的 error 字段。</summary>
    public string? EsiError { get; } = esiError;
    public string? RequestUri { get; } = requestUri;
    public bool IsNotFound => StatusCode == HttpStatusCode.NotFound;
    public bool IsBadRequest => StatusCode == HttpStatusCode.BadRequest;
}
