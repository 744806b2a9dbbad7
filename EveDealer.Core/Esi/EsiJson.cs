using System.Text.Json;

namespace EveDealer.Core.Esi;

/// <summary>ESI 风格的 JSON：snake_case 字段名，读取时不区分大小写。</summary>
public static class EsiJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private static readonly JsonSerializerOptions PrettyOptions = new(Options) { WriteIndented = true };

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    public static string SerializePretty(object value) => JsonSerializer.Serialize(value, value.GetType(), PrettyOptions);
}
