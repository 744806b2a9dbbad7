namespace EveDealer.Core.Services;

/// <summary>
/// Describes how current the local market-history archive is.
///
/// EVE market archives can lag UTC calendar time. For example, UTC may be 2026-07-25,
/// while the ESI <c>/markets/{id}/history/</c> endpoint has only published data through
/// 2026-07-24. Therefore, the import log should distinguish a truly current database
/// from data that is one calendar day behind the current UTC date.
/// </summary>
public static class MarketHistoryFreshness
{
    public static string Describe(DateTime newestDay, DateTime today)
    {
        var latest = newestDay.Date;
        // Only calendar dates count; the time of day is ignored.
        int lagDays = (today.Date - latest).Days;

        if (lagDays == 0)
        {
            return $"最新一天 {latest:yyyy-MM-dd}（已是最新）";
        }

        // A newest day later than today is shown without a status.
        if (lagDays < 0)
        {
            return $"最新一天 {latest:yyyy-MM-dd}";
        }

        // A one-day lag is the usual publishing delay, not stale data.
        if (lagDays == 1)
        {
            return $"最新一天 {latest:yyyy-MM-dd}（ESI 日线延迟 1 天）";
        }

        return $"最新一天 {latest:yyyy-MM-dd}（ESI 日线延迟 {lagDays} 天，服务端尚未发布更新的数据）";
    }
}
