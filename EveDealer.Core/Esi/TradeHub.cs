namespace EveDealer.Core.Esi;

/// <summary>交易枢纽：区域 + 空间站 + 星系。</summary>
public sealed record TradeHub(string Name, int RegionId, long StationId, int SystemId)
{
    public override string ToString() => Name;
}
