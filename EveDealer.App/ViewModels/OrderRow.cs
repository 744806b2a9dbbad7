namespace EveDealer.App.ViewModels;

/// <summary>角色挂单表格的一行。</summary>
public sealed class OrderRow
{
    public long OrderId { get; init; }
    public int TypeId { get; init; }
    public string TypeName { get; init; } = string.Empty;
    public bool IsBuyOrder { get; init; }
    public double Price { get; init; }
    public int VolumeRemain { get; init; }
    public int VolumeTotal { get; init; }
    public long LocationId { get; init; }
    public int RegionId { get; init; }
    public DateTimeOffset Issued { get; init; }
    public int Duration { get; init; }
}
