using System.Text.Json.Serialization;
using EveDealer.Core.Esi;
using EveDealer.Core.Sde;
using EveDealer.Core.Util;

namespace EveDealer.Core.Config;

/// <summary>用户设置，保存在 <see cref="AppPaths.ConfigFile"/>（JSON）。</summary>
public sealed class AppSettings
{
    public string ServerId { get; set; } = "tranquility";

    public string TranquilityClientId { get; set; } = string.Empty;
    public string TranquilityClientSecret { get; set; } = string.Empty;
    public string SerenityClientId { get; set; } = string.Empty;
    public string SerenityClientSecret { get; set; } = string.Empty;
    public string DawnClientId { get; set; } = string.Empty;
    public string DawnClientSecret { get; set; } = string.Empty;

    /// <summary>本机 SSO 回调端口。</summary>
    public int CallbackPort { get; set; } = 18321;

    public double SalesTaxPercent { get; set; } = 4.5;
    public double BrokerFeePercent { get; set; } = 1.5;
    public double RefiningYieldPercent { get; set; } = 50;
    public double RefiningStationTaxPercent { get; set; }
    public PriceBasis CostPriceBasis { get; set; } = PriceBasis.Sell;
    public PriceBasis RevenuePriceBasis { get; set; } = PriceBasis.Buy;
    public int ManufacturingSystemId { get; set; } = 30000142;
    public bool ManufacturingRecursive { get; set; } = true;
    public int ManufacturingRecursiveDepth { get; set; } = 4;
    public int TradeScanCandidateLimit { get; set; } = 200;
    public double TradeMinProfitPercent { get; set; } = 5;
    /// <summary>ESI 语言覆盖（如 zh、en）；空则用服务器默认语言。</summary>
    public string LanguageOverride { get; set; } = string.Empty;
    public bool VerboseLogging { get; set; }

    public long DefaultHubStationId { get; set; } = 60003760;
    public int DefaultHubRegionId { get; set; } = 10000002;
    public string DefaultHubName { get; set; } = "吉他 Jita";

    /// <summary>SDE 镜像地址（以 / 结尾），下次启动生效。</summary>
    public string SdeBaseUrl { get; set; } = SdeTables.DefaultBaseUrl;

    [JsonIgnore]
    public string CurrentClientId => ClientIdFor(ServerId);

    [JsonIgnore]
    public string CallbackUrl => $"http://localhost:{CallbackPort}/callback/";

    public string ClientIdFor(string serverId) => serverId.ToLowerInvariant() switch
    {
        "serenity" => SerenityClientId,
        "dawn" => DawnClientId,
        _ => TranquilityClientId,
    };

    public string ClientSecretFor(string serverId) => serverId.ToLowerInvariant() switch
    {
        "serenity" => SerenityClientSecret,
        "dawn" => DawnClientSecret,
        _ => TranquilityClientSecret,
    };

    /// <summary>读取设置；文件不存在或无法读取时返回默认值。</summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.ConfigFile))
            {
                EveLog.Info("未找到设置文件，使用默认设置。");
                return new AppSettings();
            }
            return EsiJson.Deserialize<AppSettings>(File.ReadAllText(AppPaths.ConfigFile)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            EveLog.Warn("读取设置失败，使用默认设置：" + ex.Message);
            return new AppSettings();
        }
    }

    public void Save()
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(AppPaths.ConfigFile, EsiJson.SerializePretty(this));
    }
}
