/*
 * Backs the settings screen. Most properties read and write straight through to the shared
 * Settings object, trimming or clamping input and raising change notifications. Within this class,
 * Settings.Save is called only by SaveSettings and ResetToDefaults. Changing the selected server
 * goes through Context.SwitchServer, and the endpoint texts are then re-read from Context.Profile.
 * Name syncing, static-data rebuilds and update checks run through RunAsync, with Progress<T>
 * callbacks feeding Progress and Status. RefreshStatus rebuilds the four status strings from the
 * static data, the catalog, the on-disk ESI cache and the session request counters, and runs on
 * activation and after the actions that change those sources.
 */
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Util;
using System.Collections.ObjectModel;
using System.IO;

namespace EveDealer.App.ViewModels;

/// <summary>
/// 「设置」模块：市场参数、ESI 服务器、静态数据维护、缓存管理、自检。
/// </summary>
public sealed class SettingsViewModel : ModuleViewModel
{
    /// <summary>
    /// Holds an ID rather than a profile object, so the SelectedServer getter can look up the
    /// matching entry in Servers on every read.
    /// </summary>
    private string _selectedServerId;
    /// <summary>
    /// All four status strings show "-" until RefreshStatus first runs, which normally happens in
    /// ActivateAsync.
    /// </summary>
    private string _dataStatus = "-";
    private string _nameStatus = "-";
    private string _cacheStatus = "-";
    private string _serverStatus = "-";

    public SettingsViewModel(EveDealerContext context) : base(context, "设置", "市场参数、服务器、静态数据与缓存")
    {
        // Copies EsiServerProfile.All into an observable collection so the dropdown can bind to
        // it; the collection is not changed anywhere else in this class.
        Servers = new ObservableCollection<EsiServerProfile>(EsiServerProfile.All);
        _selectedServerId = context.Profile.Id;
        SaveCommand = new RelayCommand(SaveSettings);
        SyncNamesCommand = new AsyncRelayCommand(SyncNamesAsync);
        // Both static-data commands share RebuildSdeAsync. True forces a fresh download; false
        // rebuilds from what is already stored locally.
        RebuildSdeCommand = new AsyncRelayCommand(() => RebuildSdeAsync(true));
        LoadSdeCommand = new AsyncRelayCommand(() => RebuildSdeAsync(false));
        ClearSdeCommand = new RelayCommand(ClearSdeData);
        ClearCacheCommand = new RelayCommand(ClearEsiCache);
        OpenDataFolderCommand = new RelayCommand(OpenDataFolder);
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateAsync);
        ResetDefaultsCommand = new RelayCommand(ResetToDefaults);
    }

    public ObservableCollection<EsiServerProfile> Servers { get; }

    /// <summary>当前选中的服务器（切换时立即应用）。</summary>
    public EsiServerProfile SelectedServer
    {
        // If no profile matches the stored ID, the first listed server is shown instead of null.
        get => Servers.FirstOrDefault(s => s.Id == _selectedServerId) ?? Servers[0];
        set
        {
            // Ignores null and re-selection of the current server, so a binding that echoes the
            // same value back does not trigger another switch and status refresh.
            if (value == null || value.Id == _selectedServerId)
            {
                return;
            }

            _selectedServerId = value.Id;
            Context.SwitchServer(value.Id);

            // Re-reads the ID from the profile that actually became active. The selection then
            // matches Context.Profile even if the switch settled on a different profile than the
            // one requested.
            _selectedServerId = Context.Profile.Id;

            // These properties all read Context.Profile or are shown beside it, so each one is
            // raised by name for the view to fetch the new values.
            OnPropertyChanged(nameof(SelectedServer));
            OnPropertyChanged(nameof(ServerEndpoint));
            OnPropertyChanged(nameof(ServerSsoEndpoint));
            OnPropertyChanged(nameof(ServerRegisterHint));
            OnPropertyChanged(nameof(PathsStatus));
            RefreshStatus();
        }
    }

    /// <summary>当前服务器的 ESI 根地址（只读展示）。</summary>
    public string ServerEndpoint => Context.Profile.EsiBase;

    /// <summary>当前服务器的 OAuth 令牌地址（只读展示）。</summary>
    public string ServerSsoEndpoint => Context.Profile.TokenEndpoint;

    /// <summary>注册说明。</summary>
    public string ServerRegisterHint => $"注册入口：{Context.Profile.RegisterUrl}\n{Context.Profile.RegisterHint}";

    public string TranquilityClientId
    {
        get => Settings.TranquilityClientId;
        set
        {
            // The equality test uses the untrimmed input, but the stored value is trimmed. For
            // example, with "abc" stored, typing "abc " still writes "abc" and raises a
            // notification. The other string setters below follow the same pattern.
            if (Settings.TranquilityClientId == value)
            {
                return;
            }

            Settings.TranquilityClientId = value.Trim();
            OnPropertyChanged(nameof(TranquilityClientId));
        }
    }
    
    public string SerenityClientId
    {
        get => Settings.SerenityClientId;
        set
        {
            if (Settings.SerenityClientId == value)
            {
                return;
            }

            Settings.SerenityClientId = value.Trim();
            OnPropertyChanged(nameof(SerenityClientId));
        }
    }

    public string TranquilityClientSecret
    {
        get => Settings.TranquilityClientSecret;
        set
        {
            if (Settings.TranquilityClientSecret == value)
            {
                return;
            }

            Settings.TranquilityClientSecret = value.Trim();
            OnPropertyChanged(nameof(TranquilityClientSecret));
        }
    }
    
    public string SerenityClientSecret
    {
        get => Settings.SerenityClientSecret;
        set
        {
            if (Settings.SerenityClientSecret == value)
            {
                return;
            }

            Settings.SerenityClientSecret = value.Trim();
            OnPropertyChanged(nameof(SerenityClientSecret));
        }
    }

    public string DawnClientId
    {
        get => Settings.DawnClientId;
        set
        {
            if (Settings.DawnClientId == value)
            {
                return;
            }

            Settings.DawnClientId = value.Trim();
            OnPropertyChanged(nameof(DawnClientId));
        }
    }

    public string DawnClientSecret
    {
        get => Settings.DawnClientSecret;
        set
        {
            if (Settings.DawnClientSecret == value)
            {
                return;
            }

            Settings.DawnClientSecret = value.Trim();
            OnPropertyChanged(nameof(DawnClientSecret));
        }
    }

    public int CallbackPort
    {
        get => Settings.CallbackPort;
        set
        {
            // Clamps before comparing, so 80 becomes 1024 and 70000 becomes 65535. A value that
            // clamps to the current port causes no write and no notification.
            var clamped = Math.Clamp(value, 1024, 65535);
            if (Settings.CallbackPort == clamped)
            {
                return;
            }

            Settings.CallbackPort = clamped;
            OnPropertyChanged(nameof(CallbackPort));
            // CallbackUrl is read from Settings and shown with the port, so it is raised here as
            // well.
            OnPropertyChanged(nameof(CallbackUrl));
        }
    }

    public string CallbackUrl => Settings.CallbackUrl;

    public double SalesTaxPercent
    {
        get => Settings.SalesTaxPercent;
        set
        {
            // The 0.0001 tolerance stops tiny floating-point differences from counting as changes.
            // The comparison uses the raw input, and clamping happens only on the write, so 150 is
            // stored as 100 and -2 as 0. The three percentage setters below behave the same way.
            if (Math.Abs(Settings.SalesTaxPercent - value) < 0.0001)
            {
                return;
            }

            Settings.SalesTaxPercent = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(SalesTaxPercent));
        }
    }

    public double BrokerFeePercent
    {
        get => Settings.BrokerFeePercent;
        set
        {
            if (Math.Abs(Settings.BrokerFeePercent - value) < 0.0001)
            {
                return;
            }

            Settings.BrokerFeePercent = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(BrokerFeePercent));
        }
    }

    public double RefiningYieldPercent
    {
        get => Settings.RefiningYieldPercent;
        set
        {
            if (Math.Abs(Settings.RefiningYieldPercent - value) < 0.0001)
            {
                return;
            }

            Settings.RefiningYieldPercent = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(RefiningYieldPercent));
        }
    }

    public double RefiningStationTaxPercent
    {
        get => Settings.RefiningStationTaxPercent;
        set
        {
            if (Math.Abs(Settings.RefiningStationTaxPercent - value) < 0.0001)
            {
                return;
            }

            Settings.RefiningStationTaxPercent = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(RefiningStationTaxPercent));
        }
    }

    public PriceBasis CostPriceBasis
    {
        get => Settings.CostPriceBasis;
        set
        {
            if (Settings.CostPriceBasis == value)
            {
                return;
            }

            Settings.CostPriceBasis = value;
            OnPropertyChanged(nameof(CostPriceBasis));
        }
    }

    public PriceBasis RevenuePriceBasis
    {
        get => Settings.RevenuePriceBasis;
        set
        {
            if (Settings.RevenuePriceBasis == value)
            {
                return;
            }

            Settings.RevenuePriceBasis = value;
            OnPropertyChanged(nameof(RevenuePriceBasis));
        }
    }

    /// <summary>
    /// Shared option list for both the cost and revenue price pickers, in this display order.
    /// </summary>
    public IReadOnlyList<PriceBasis> PriceBases { get; } = [PriceBasis.Sell, PriceBasis.Buy, PriceBasis.Average];

    public int ManufacturingSystemId
    {
        get => Settings.ManufacturingSystemId;
        set
        {
            if (Settings.ManufacturingSystemId == value)
            {
                return;
            }

            Settings.ManufacturingSystemId = value;
            OnPropertyChanged(nameof(ManufacturingSystemId));
        }
    }

    public int TradeScanCandidateLimit
    {
        get => Settings.TradeScanCandidateLimit;
        set
        {
            // The candidate limit is kept between 1 and 5000. Entering 0 stores 1, and 9000 stores
            // 5000.
            var clamped = Math.Clamp(value, 1, 5000);
            if (Settings.TradeScanCandidateLimit == clamped)
            {
                return;
            }

            Settings.TradeScanCandidateLimit = clamped;
            OnPropertyChanged(nameof(TradeScanCandidateLimit));
        }
    }

    public string LanguageOverride
    {
        get => Settings.LanguageOverride;
        set
        {
            if (Settings.LanguageOverride == value)
            {
                return;
            }

            Settings.LanguageOverride = value.Trim();
            OnPropertyChanged(nameof(LanguageOverride));
        }
    }

    /// <summary>SDE 镜像地址（以 / 结尾），下次启动生效。</summary>
    public string SdeBaseUrl
    {
        get => Settings.SdeBaseUrl;
        set
        {
            if (Settings.SdeBaseUrl == value)
            {
                return;
            }

            Settings.SdeBaseUrl = value.Trim();
            OnPropertyChanged(nameof(SdeBaseUrl));
        }
    }

    public bool VerboseLogging
    {
        get => Settings.VerboseLogging;
        set
        {
            if (Settings.VerboseLogging == value)
            {
                return;
            }

            Settings.VerboseLogging = value;
            // Also pushes the flag into EveLog at once, so logging verbosity changes before the
            // settings are saved.
            EveLog.Verbose = value;
            OnPropertyChanged(nameof(VerboseLogging));
        }
    }

    public string DataStatus
    {
        get => _dataStatus;
        // Private setters mean only this class changes the status strings, and RefreshStatus is
        // the code that writes them.
        private set => SetProperty(ref _dataStatus, value);
    }

    public string NameStatus
    {
        get => _nameStatus;
        private set => SetProperty(ref _nameStatus, value);
    }

    public string CacheStatus
    {
        get => _cacheStatus;
        private set => SetProperty(ref _cacheStatus, value);
    }

    public string ServerStatus
    {
        get => _serverStatus;
        private set => SetProperty(ref _serverStatus, value);
    }

    /// <summary>路径说明（展示用）。</summary>
    public string PathsStatus =>
        $"配置：{AppPaths.ConfigFile}\n" +
        $"令牌：{AppPaths.TokenFile}\n" +
        $"静态数据：{AppPaths.SdeDir}\n" +
        $"ESI 缓存：{AppPaths.CacheRoot}";

    public RelayCommand SaveCommand { get; }
    public AsyncRelayCommand SyncNamesCommand { get; }
    public AsyncRelayCommand RebuildSdeCommand { get; }
    public AsyncRelayCommand LoadSdeCommand { get; }
    public RelayCommand ClearSdeCommand { get; }
    public RelayCommand ClearCacheCommand { get; }
    public RelayCommand OpenDataFolderCommand { get; }
    public AsyncRelayCommand CheckUpdateCommand { get; }
    public RelayCommand ResetDefaultsCommand { get; }

    /// <summary>刷新状态显示。</summary>
    public void RefreshStatus()
    {
        // Data is null until the static data is built. Meta may still be null when data exists, so
        // the build time falls back to data.GeneratedUtc.
        var data = Context.Sde.Data;
        var meta = Context.Sde.ReadMeta();
        DataStatus = data == null
            ? "静态数据：未初始化（6 个模块需要它，请点「初始化静态数据」）"
            : $"静态数据：物品 {data.Types.Count:N0}　蓝图 {data.Blueprints.Count:N0}　" +
              $"精炼 {data.TypeMaterials.Count:N0}　行星配方 {data.Schematics.Count:N0}　" +
              $"NPC 公司 {data.NpcCorporations.Count:N0}\n" +
              $"构建于 {meta?.DownloadedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? data.GeneratedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}" +
              $"　缓存 {Fmt.FileSize(Context.Sde.PackBytes)}　原始包 {Fmt.FileSize(Context.Sde.RawDumpBytes)}";

        // Three outcomes. With no localized names, the hint suggests syncing when the profile's
        // default language starts with "zh" in any letter case, and otherwise marks syncing as
        // optional. With names present, it shows the count, adding the sync time only when
        // LocalizedSyncedUtc has a value.
        NameStatus = !Context.Catalog.HasLocalizedNames
            ? (Context.Profile.DefaultLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "本地化物品名：未同步（搜索会显示英文名，建议点「同步中文物品名」）"
                : "本地化物品名：未同步（可选）")
            : $"本地化物品名：{Context.Catalog.LocalizedNameCount:N0} 条" +
              (Context.Catalog.LocalizedSyncedUtc is { } n
                  ? $"，同步于 {n.ToLocalTime():yyyy-MM-dd HH:mm}"
                  : "");

        long cacheBytes = 0;
        try
        {
            var dir = AppPaths.GetEsiCacheDir(Context.Profile.Id);
            if (Directory.Exists(dir))
            {
                // EnumerateFiles without a search option covers only the top level of the server's
                // cache directory, so files in subfolders are not counted.
                cacheBytes = Directory.EnumerateFiles(dir).Sum(f => new FileInfo(f).Length);
            }
        }
        catch
        {
            // 忽略
        }

        // EsiStats counters are read from static members, so they reflect all requests made during
        // this session, not only those for the current server.
        CacheStatus =
            $"ESI 缓存（{Context.Profile.Id}）：{Fmt.FileSize(cacheBytes)}　" +
            $"本次会话请求 {EsiStats.Requests:N0} 次，缓存命中 {EsiStats.CacheHits:N0} 次，" +
            $"304 复用 {EsiStats.NotModified:N0} 次，错误 {EsiStats.Errors:N0} 次";

        ServerStatus = $"当前服务器：{Context.Profile.DisplayName}\n{Context.Profile.EsiBase}";
    }

    public override Task ActivateAsync()
    {
        // Status is rebuilt every time the module is shown, picking up changes made by other
        // modules since the last visit.
        RefreshStatus();
        return Task.CompletedTask;
    }

    private void SaveSettings()
    {
        Settings.Save();
        Status = "设置已保存到 " + AppPaths.ConfigFile;
        EveLog.Info("设置已保存。");
        RefreshStatus();
    }

    /// <summary>
    /// Restores only market and path parameters. Server choice, client IDs, secrets and verbose
    /// logging are left as they are.
    /// </summary>
    private void ResetToDefaults()
    {
        var serverId = Context.Profile.Id;
        // A new AppSettings supplies the default values. ServerId is set so the temporary object
        // matches the active server.
        var fresh = new AppSettings { ServerId = serverId };

        Settings.SalesTaxPercent = fresh.SalesTaxPercent;
        Settings.BrokerFeePercent = fresh.BrokerFeePercent;
        Settings.RefiningYieldPercent = fresh.RefiningYieldPercent;
        Settings.RefiningStationTaxPercent = fresh.RefiningStationTaxPercent;
        Settings.CostPriceBasis = fresh.CostPriceBasis;
        Settings.RevenuePriceBasis = fresh.RevenuePriceBasis;
        Settings.TradeScanCandidateLimit = fresh.TradeScanCandidateLimit;
        Settings.TradeMinProfitPercent = fresh.TradeMinProfitPercent;
        Settings.ManufacturingSystemId = fresh.ManufacturingSystemId;
        Settings.CallbackPort = fresh.CallbackPort;
        // LanguageOverride is cleared to empty directly instead of being copied from the defaults.
        Settings.LanguageOverride = string.Empty;
        Settings.SdeBaseUrl = fresh.SdeBaseUrl;
        // Saves immediately, unlike the individual setters, which only change the in-memory
        // Settings.
        Settings.Save();

        // The assignments above bypass this class's setters, so each bound property is raised by
        // name here. CallbackUrl is included because the port changed.
        foreach (var prop in new[]
        {
            nameof(SalesTaxPercent), nameof(BrokerFeePercent), nameof(RefiningYieldPercent),
            nameof(RefiningStationTaxPercent), nameof(CostPriceBasis), nameof(RevenuePriceBasis),
            nameof(TradeScanCandidateLimit), nameof(ManufacturingSystemId), nameof(CallbackPort),
            nameof(LanguageOverride), nameof(CallbackUrl), nameof(SdeBaseUrl)
        })
        {
            OnPropertyChanged(prop);
        }

        Status = "已恢复默认市场参数（client_id 与令牌未改动）。";
    }

    private async Task SyncNamesAsync()
    {
        // Static data must be ready first. Otherwise the method reports that through Status and
        // returns without starting RunAsync.
        if (!Context.Sde.IsReady)
        {
            Status = "请先初始化静态数据，再同步物品名。";
            return;
        }

        await RunAsync("正在从 ESI 同步物品名称…", async ct =>
        {
            // Progress<T> captures the synchronization context current at construction and posts
            // each report there, so the Progress and Status updates reach the UI-bound properties.
            var progress = new Progress<Core.Services.TypeSyncProgress>(p =>
            {
                Progress = p.Percent;
                Status = $"{p.Stage} {p.Done}/{p.Total}";
            });
            // ConfigureAwait(true) resumes on the captured context, so the Status assignment and
            // RefreshStatus that follow run there as well. n is the count returned by the sync.
            var n = await Context.Catalog.SyncLocalizedNamesAsync(progress, ct).ConfigureAwait(true);
            Status = $"已同步 {n:N0} 条物品名称。";
            RefreshStatus();
        });
    }

    private async Task RebuildSdeAsync(bool forceDownload)
    {
        var tag = forceDownload ? "重新下载并重建" : "从本地缓存重建";
        await RunAsync("正在" + tag + "静态数据…", Build);

        // A local function lets Build capture forceDownload while matching the CancellationToken
        // delegate that RunAsync expects.
        async Task Build(CancellationToken ct)
        {
            var progress = new Progress<Core.Sde.SdeProgress>(p =>
            {
                Progress = p.Percent;
                Status = p.Text;
            });
            await Context.Sde.EnsureAsync(progress, true, forceDownload, ct).ConfigureAwait(true);
            // Invalidates the catalog index after the rebuild, so later lookups do not keep using
            // an index built from the previous data.
            Context.Catalog.InvalidateIndex();
            Status = "静态数据已就绪。";
            RefreshStatus();
        }
    }

    private void ClearSdeData()
    {
        // The catalog index is invalidated right after the local data is deleted, as in the
        // rebuild path, and then the status is refreshed to show the uninitialized state.
        Context.Sde.ClearLocalData();
        Context.Catalog.InvalidateIndex();
        Status = "已删除本地静态数据（缓存包与原始 dump）。下次使用时会重新下载约 3.4MB。";
        RefreshStatus();
    }

    private void ClearEsiCache()
    {
        try
        {
            var dir = AppPaths.GetEsiCacheDir(Context.Profile.Id);
            if (Directory.Exists(dir))
            {
                // Deletes only the current server's cache directory, recursively. Other servers'
                // caches stay on disk.
                Directory.Delete(dir, true);
            }

            // Also clears the market service's in-memory memo, so results held in memory are
            // dropped along with the files.
            Context.Market.ClearMemo();
            Status = "已清空 ESI 缓存。";
            RefreshStatus();
        }
        catch (Exception ex)
        {
            // On failure only Status changes; RefreshStatus is skipped, so the cache line keeps
            // its previous size.
            Status = "清空缓存失败：" + ex.Message;
        }
    }

    private void OpenDataFolder()
    {
        try
        {
            // Creates the data folders first, so the shell has an existing directory to open.
            AppPaths.EnsureCreated();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Root)
            {
                UseShellExecute = true
            });
            Status = "已打开 " + AppPaths.Root;
        }
        catch (Exception ex)
        {
            Status = "打开目录失败：" + ex.Message;
        }
    }

    private async Task CheckUpdateAsync()
    {
        await RunAsync("正在检查 SDE 更新…", async ct =>
        {
            // A null remote value means the mirror could not be read, and a null meta means no
            // static data has been built locally. These two cases are checked before any timestamp
            // comparison.
            var remote = await Context.Sde.CheckRemoteTimestampAsync(ct).ConfigureAwait(true);
            var meta = Context.Sde.ReadMeta();
            if (remote == null)
            {
                Status = "无法从镜像读取版本信息（网络问题或镜像地址已变）。";
            }
            else if (meta == null)
            {
                Status = $"镜像最新构建时间：{remote.Value.ToLocalTime():yyyy-MM-dd HH:mm}（本地还没有静态数据）。";
            }
            else
            {
                // With a download at 12:00 UTC, a remote build up to 13:00 counts as current, which
                // allows for clock differences. A build after 13:00 is reported as newer.
                var upToDate = remote.Value <= meta.DownloadedUtc.AddHours(1);
                Status = upToDate
                    ? $"本地静态数据已是最新（远程 {remote.Value.ToLocalTime():yyyy-MM-dd HH:mm}）。"
                    : $"镜像有较新的 SDE（远程 {remote.Value.ToLocalTime():yyyy-MM-dd HH:mm}），建议点「重新下载并重建」。";
            }
        });
    }
}
