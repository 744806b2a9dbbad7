using System.Text.Json;
using System.Text.Json.Serialization;

namespace EveDealer.Core.Esi.Models;

// ESI 返回体（字段名按 ESI 的 snake_case JSON 映射，只保留程序用到的字段）。

public sealed class EsiStatus
{
    public int Players { get; init; }
    public string? ServerVersion { get; init; }
}

public sealed class EsiCharacterPublicInfo
{
    public string? Name { get; init; }
}

public sealed class EsiMarketOrder
{
    public long LocationId { get; init; }
    public bool IsBuyOrder { get; init; }
    public double Price { get; init; }
    public int VolumeRemain { get; init; }
}

public sealed class EsiMarketHistoryItem
{
    public DateTimeOffset Date { get; init; }
    public double Average { get; init; }
    public double Highest { get; init; }
    public double Lowest { get; init; }
    public long Volume { get; init; }
    public long OrderCount { get; init; }
}

public sealed class EsiMarketPrice
{
    public int TypeId { get; init; }
    public double? AdjustedPrice { get; init; }
    public double? AveragePrice { get; init; }
}

public sealed class EsiMarketGroupInfo
{
    public string Name { get; init; } = string.Empty;
    public int? ParentGroupId { get; init; }
}

public sealed class EsiName
{
    public long Id { get; init; }
    public string? Name { get; init; }
}

public sealed class EsiStation
{
    public string Name { get; init; } = string.Empty;
    public double ReprocessingEfficiency { get; init; }
    public double ReprocessingStationsTake { get; init; }
}

public sealed class EsiStructure
{
    public string? Name { get; init; }
}

public sealed class EsiIndustrySystem
{
    public int SolarSystemId { get; init; }
    public List<EsiCostIndex> CostIndices { get; init; } = [];
}

public sealed class EsiCostIndex
{
    public string Activity { get; init; } = string.Empty;
    public double CostIndex { get; init; }
}

public sealed class EsiLoyaltyPoints
{
    public int CorporationId { get; init; }

    [JsonPropertyName("loyalty_points")]
    public int LpAmount { get; init; }
}

public sealed class EsiLoyaltyOffer
{
    public int OfferId { get; init; }
    public int TypeId { get; init; }
    public int Quantity { get; init; }
    public int LpCost { get; init; }
    public int AkCost { get; init; }
    public long IskCost { get; init; }
    public List<EsiLoyaltyRequiredItem> RequiredItems { get; init; } = [];
}

public sealed class EsiLoyaltyRequiredItem
{
    public int TypeId { get; init; }
    public int Quantity { get; init; }
}

public sealed class EsiCharacterAsset
{
    public long ItemId { get; init; }
    public int TypeId { get; init; }
    public int Quantity { get; init; }
    public long LocationId { get; init; }
    public string LocationType { get; init; } = string.Empty;
    public string LocationFlag { get; init; } = string.Empty;
    public bool? IsBlueprintCopy { get; init; }
}

public sealed class EsiCharacterOrder
{
    public long OrderId { get; init; }
    public int TypeId { get; init; }
    public bool IsBuyOrder { get; init; }
    public double Price { get; init; }
    public int VolumeRemain { get; init; }
    public int VolumeTotal { get; init; }
    public long LocationId { get; init; }
    public int RegionId { get; init; }
    public DateTimeOffset Issued { get; init; }
    public int Duration { get; init; }
}

public sealed class EsiBlueprint
{
    public long ItemId { get; init; }
    public int TypeId { get; init; }
}

/// <summary>ESI 的钱包接口直接返回一个数字，由 <see cref="Converter"/> 读进 Balance。</summary>
[JsonConverter(typeof(Converter))]
public sealed class EsiWallet
{
    public double Balance { get; init; }

    private sealed class Converter : JsonConverter<EsiWallet>
    {
        public override EsiWallet Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new() { Balance = reader.GetDouble() };

        public override void Write(Utf8JsonWriter writer, EsiWallet value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value.Balance);
    }
}
