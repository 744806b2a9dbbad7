namespace EveDealer.Core.Services;

/// <summary>One location's line items, priced at the chosen hub.</summary>
public sealed record AssetLocationGroup(
    long LocationId,
    string LocationName,
    string LocationKind,
    IReadOnlyList<AssetLine> Items,
    double TotalValue,
    double TotalVolume)
{
    public int LineCount => Items.Count;
    /// <summary>
    /// Summed again on every read and has no backing field, so record equality ignores it.
    /// </summary>
    public long TotalQuantity => Items.Sum(i => i.Quantity);
}

/// <summary>A top summary of a character's assets across all locations.</summary>
public sealed record AssetSummary(
    IReadOnlyList<AssetLocationGroup> Locations,
    double TotalValue,
    double TotalVolume,
    long TotalQuantity,
    int DistinctTypes,
    int AssetCount,
    bool PrecisePricing,
    string HubName,
    DateTimeOffset FetchedUtc)
{
    /// <summary>
    /// Shared instance whose FetchedUtc is fixed when the type first initializes, not on each read.
    /// </summary>
    public static readonly AssetSummary Empty =
        new(Array.Empty<AssetLocationGroup>(), 0, 0, 0, 0, 0, false, string.Empty, DateTimeOffset.UtcNow);
}
