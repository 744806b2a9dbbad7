/*
 * Formats numbers, money, volumes, durations and times as display strings. ISK and volume amounts
 * are shortened with Chinese 万 (1e4), 亿 (1e8) and 万亿 (1e12) units. Methods that pass Inv ignore
 * the current culture, while the interpolated ones use it.
 */
using System.Globalization;
namespace EveDealer.Core.Util;

/// <summary>数值与时间格式化。以 ISK 计价的应用大量使用万/亿量级。</summary>
public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Isk(double value)
    {
        var abs = Math.Abs(value);
        var sign = value < 0 ? "-" : string.Empty;
        // Compares the absolute value and prefixes the sign, so negatives scale the same way. For
        // example, 123,456,789 passes the 1e8 check and gives 1.23亿, and 20,000 gives 2万 because
        // 0.## drops trailing zeros.
        if (abs >= 1e12) return $"{sign}{abs / 1e12:0.##}万亿";
        if (abs >= 1e8) return $"{sign}{abs / 1e8:0.##}亿";
        if (abs >= 1e4) return $"{sign}{abs / 1e4:0.##}万";
        return $"{sign}{abs:0.##}";
    }

    public static string IskUnit(double value) => Isk(value) + " ISK";

    public static string IskFull(double value) => value.ToString("#,##0.00", Inv);

    /// <summary>
    /// 单件/单位 ISK 的金额格式。大额（≥1000）取整展示千分位，小额（&lt;1000）保留两位小数，不足 1 时最多保留四位；
    /// 避免 <see cref="Isk"/> 的「万/亿」缩写抹平差异—— 两个只差 100 ISK 的价格不会再显示成同一串文字。
    /// </summary>
    public static string IskExact(double value)
    {
        var abs = Math.Abs(value);
        // For example, 1234.5 gives 1,235, 12.3 gives 12.30, and 0.12345 gives 0.1235.
        if (abs >= 1000) return value.ToString("#,##0", Inv);
        if (abs >= 1) return value.ToString("#,##0.00", Inv);
        return value.ToString("0.####", Inv);
    }

    /// <summary>普通小数，自动补千分位。</summary>
    public static string Number(double value, int decimals = 2)
        => value.ToString($"#,##0.{new string('#', Math.Max(0, decimals))}", Inv);

    public static string Int(long value) => value.ToString("#,##0", Inv);

    public static string Percent(double value, int decimals = 2)
        => value.ToString($"0.{new string('0', Math.Max(0, decimals))}'%'", Inv);

    public static string Volume(double m3)
    {
        // For example, 25,000 m³ gives 2.5万 m³.
        if (m3 >= 10000) return $"{m3 / 1e4:0.##}万 m³";
        return $"{m3:0.##} m³";
    }

    public static string Duration(double seconds)
    {
        if (seconds <= 0) return "0秒";
        var ts = TimeSpan.FromSeconds(seconds);
        var parts = new List<string>();
        if (ts.Days > 0) parts.Add($"{ts.Days}天");
        if (ts.Hours > 0) parts.Add($"{ts.Hours}小时");
        // Minutes are shown only under a day, and seconds only when no larger part exists. For
        // example, 90,061 s gives 1天 1小时, 3,600 gives 1小时, and 0.5 gives 0秒.
        if (ts.Minutes > 0 && ts.Days == 0) parts.Add($"{ts.Minutes}分");
        if (parts.Count == 0) parts.Add($"{ts.Seconds}秒");
        return string.Join(' ', parts);
    }

    public static string IskPerHour(double isk, double seconds)
    {
        if (seconds <= 0) return "—";
        // For example, 7,200,000 ISK over 1,800 s is 14,400,000 per hour, giving 1440万/小时.
        return Isk(isk / seconds * 3600) + "/小时";
    }

    public static string DateTime(DateTimeOffset? value)
    {
        if (value is null) return "—";
        return value.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv);
    }

    public static string RelativeTime(DateTimeOffset? value)
    {
        if (value is null) return "—";
        var span = DateTimeOffset.UtcNow - value.Value;
        // Future timestamps show as 刚刚. Values are rounded by the 0 format, so 59.6 seconds shows
        // 60秒前 and 89 seconds shows 1分钟前.
        if (span.TotalSeconds < 0) return "刚刚";
        if (span.TotalMinutes < 1) return $"{span.TotalSeconds:0}秒前";
        if (span.TotalHours < 1) return $"{span.TotalMinutes:0}分钟前";
        if (span.TotalDays < 1) return $"{span.TotalHours:0}小时前";
        return $"{span.TotalDays:0}天前";
    }

    public static string FileSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:0.00} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / 1024.0 / 1024:0.00} MB";
        // For example, 1,536 bytes gives 1.5 KB.
        if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    public static string Jumps(int jumps)
    {
        // Zero or negative jump counts both show as the same system.
        if (jumps > 0) return $"{jumps} 跳";
        return "同星系";
    }
}
