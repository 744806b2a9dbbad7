namespace EveDealer.Core.Config;

/// <summary>取价基准：卖一 / 买一 / 全局平均价。</summary>
public enum PriceBasis
{
    Sell,
    Buy,
    Average,
}
