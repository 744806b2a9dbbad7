/*
 * Describes one asset row to value; the two totals multiply unit price and unit volume by
 * quantity.
 */
namespace EveDealer.Core.Services;

/// <summary>
/// 一行待估价的资产
/// </summary>
public sealed record AssetLine(
    int TypeId,
    string Name,
    long Quantity,
    double UnitPrice,
    double UnitVolume,
    string LocationFlag,
    bool IsBlueprintCopy)
{
    public double TotalValue => UnitPrice * Quantity;
    public double TotalVolume => UnitVolume * Quantity;
}
