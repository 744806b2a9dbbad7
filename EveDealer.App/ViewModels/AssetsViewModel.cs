/*
 * Drives the character-assets page: LoadAsync asks Context.Assets for a summary valued against the
 * selected hub, fills the location list and totals, then reads the wallet balance, while
 * LoadOrdersAsync separately loads the character's market orders into rows with sell and buy sums.
 * Choosing a location copies that group's lines into Items for the detail table. Character and
 * server changes clear the shown results, and ClearTotals resets the cached totals, the selection
 * and the wallet and orders text. Both commands can run only while a character is logged in.
 */
using System;
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Esi.Auth;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>仓库页：角色资产清点 + 估值（ESI esi-assets / esi-wallet）。</summary>
public sealed class AssetsViewModel : ModuleViewModel
{
    /// <summary>
    /// Backing fields for the totals are written directly by LoadAsync and ClearTotals, so those
    /// methods must raise change notifications for the matching *Text properties themselves.
    /// </summary>
    private AssetLocationGroup? _selectedLocation;
    private double _totalValue;
    private double _totalVolume;
    private long _totalQuantity;
    private int _distinctTypes;
    private string _summary = string.Empty;
    private string _walletText = "—";
    private string _ordersText = "—";
    private bool _precise = true;
    private int _preciseTopN = 250;
    private string _fetchedAt = "—";

    public AssetsViewModel(EveDealerContext context) : base(context, "仓库 / 资产", "角色资产清点与估值")
    {
        // CanExecute reads IsLoggedIn, so OnCharacterChanged has to call RaiseCanExecuteChanged or
        // the buttons keep their old enabled state.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => context.IsLoggedIn);
        LoadOrdersCommand = new AsyncRelayCommand(LoadOrdersAsync, () => context.IsLoggedIn);
    }

    public ObservableCollection<AssetLocationGroup> Locations { get; } = new();
    /// <summary>当前所选地点的明细（用于右侧表格）。</summary>
    public ObservableCollection<AssetLine> Items { get; } = new();
    public ObservableCollection<OrderRow> Orders { get; } = new();

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand LoadOrdersCommand { get; }

    public override string RequiredScope => EsiScopes.AssetsRead;

    /// <summary>左侧地点列表的选择；驱动右侧明细表。</summary>
    public AssetLocationGroup? SelectedLocation
    {
        get => _selectedLocation;
        set
        {
            // When SetProperty reports no change, the detail table is left as it is; otherwise
            // Items is rebuilt from the new group, and null leaves it empty.
            if (!SetProperty(ref _selectedLocation, value)) return;
            Items.Clear();
            if (value is not null) foreach (var l in value.Items) Items.Add(l);
            // The title is computed from _selectedLocation and has no setter, so its change must
            // be announced here.
            OnPropertyChanged(nameof(SelectedLocationTitle));
        }
    }

    public string SelectedLocationTitle => _selectedLocation is null
        ? "资产明细（请先在左侧选择地点）"
        : $"{_selectedLocation.LocationName}　·　{_selectedLocation.LineCount} 种 / {Fmt.Int(_selectedLocation.TotalQuantity)} 个　·　{Fmt.Isk(_selectedLocation.TotalValue)} ISK　·　{Fmt.Volume(_selectedLocation.TotalVolume)}";

    public bool PrecisePricing { get => _precise; set => SetProperty(ref _precise, value); }

    public int PreciseTopN
    {
        get => _preciseTopN;
        // Out-of-range input is clamped rather than rejected: 5 becomes 10 and 5000 becomes 2000.
        set => SetProperty(ref _preciseTopN, Math.Clamp(value, 10, 2000));
    }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public string WalletText { get => _walletText; private set => SetProperty(ref _walletText, value); }
    public string OrdersText { get => _ordersText; private set => SetProperty(ref _ordersText, value); }

    public string TotalValueText => Fmt.IskUnit(_totalValue);
    public string TotalVolumeText => Fmt.Volume(_totalVolume);
    public string TotalQuantityText => Fmt.Int(_totalQuantity);
    public string DistinctTypesText => Fmt.Int(_distinctTypes);
    public string FetchedAtText => _fetchedAt;

    public override void OnCharacterChanged()
    {
        base.OnCharacterChanged();
        LoadCommand.RaiseCanExecuteChanged();
        LoadOrdersCommand.RaiseCanExecuteChanged();
        // Results are cleared only on logout; switching between logged-in characters keeps the old
        // list until the next load.
        if (!Context.IsLoggedIn)
        {
            Locations.Clear();
            Items.Clear();
            Orders.Clear();
            Summary = "需要角色登录才能读取资产。请到「设置」页完成 EVE SSO 授权。";
            HasResult = false;
            ClearTotals();
        }
    }

    public override void OnServerChanged()
    {
        base.OnServerChanged();
        Locations.Clear();
        Items.Clear();
        Orders.Clear();
        Summary = string.Empty;
        HasResult = false;
        ClearTotals();
    }

    /// <summary>
    /// Drops the selection, totals, wallet and orders text that belong to the cleared results.
    /// </summary>
    private void ClearTotals()
    {
        // Assigning through the property, not the field, also empties Items and refreshes
        // SelectedLocationTitle.
        SelectedLocation = null;
        _totalValue = _totalVolume = 0;
        _totalQuantity = _distinctTypes = 0;
        _fetchedAt = "—";
        foreach (var p in new[] { nameof(TotalValueText), nameof(TotalVolumeText), nameof(TotalQuantityText), nameof(DistinctTypesText), nameof(FetchedAtText) }) OnPropertyChanged(p);
        WalletText = "—";
        OrdersText = "—";
    }

    private async Task LoadAsync()
    {
        if (!Context.IsLoggedIn)
        {
            Summary = "尚未登录角色。请到「设置」页完成 EVE SSO 授权。";
            return;
        }
        // With no hub selected the load ends silently, with no message.
        if (SelectedHub is null) return;
        // The hub and pricing options are copied before the await so edits made during the load do
        // not change the run already started.
        var hub = SelectedHub;
        var precise = PrecisePricing;
        var topN = PreciseTopN;
        await RunAsync($"正在读取 {Context.CurrentCharacter?.CharacterName} 的资产…", async ct =>
        {
            var progress = new Progress<string>(msg => Status = msg);
            // ConfigureAwait(true) resumes on the captured context, so the ObservableCollections
            // below are changed there.
            var result = await Context.Assets.SummarizeAsync(hub, precise, topN, progress: progress, ct: ct).ConfigureAwait(true);
            Locations.Clear();
            Items.Clear();
            foreach (var g in result.Locations) Locations.Add(g);
            _totalValue = result.TotalValue;
            _totalVolume = result.TotalVolume;
            _totalQuantity = result.TotalQuantity;
            _distinctTypes = result.DistinctTypes;
            // Only the clock time is kept, converted from UTC to local time, e.g. 13:05:09.
            _fetchedAt = result.FetchedUtc.ToLocalTime().ToString("HH:mm:ss");
            foreach (var p in new[] { nameof(TotalValueText), nameof(TotalVolumeText), nameof(TotalQuantityText), nameof(DistinctTypesText), nameof(FetchedAtText) }) OnPropertyChanged(p);
            Summary = AssetService.Summarize(result);
            // An empty asset list still shows totals and summary but leaves HasResult false.
            HasResult = result.AssetCount > 0;
            Status = $"完成（{result.AssetCount:N0} 条资产）";

            // 钱包余额单独读取
            WalletText = "读取中…";
            var wallet = await Context.Assets.GetWalletBalanceAsync(ct: ct).ConfigureAwait(true);
            // A null balance is shown as unavailable because of a missing wallet scope; the asset
            // results above are already shown by then.
            WalletText = wallet.HasValue ? Fmt.IskUnit(wallet.Value) : "不可用（缺少钱包权限）";
        });
    }

    private async Task LoadOrdersAsync()
    {
        if (!Context.IsLoggedIn) return;
        await RunAsync("正在读取角色挂单…", async ct =>
        {
            var orders = await Context.Assets.GetOrdersAsync(ct: ct).ConfigureAwait(true);
            Orders.Clear();
            foreach (var o in orders)
                Orders.Add(new OrderRow
                {
                    OrderId = o.OrderId,
                    TypeId = o.TypeId,
                    TypeName = Context.Catalog.NameOf(o.TypeId),
                    IsBuyOrder = o.IsBuyOrder,
                    Price = o.Price,
                    VolumeRemain = o.VolumeRemain,
                    VolumeTotal = o.VolumeTotal,
                    LocationId = o.LocationId,
                    RegionId = o.RegionId,
                    Issued = o.Issued,
                    Duration = o.Duration
                });
            // Sell value sums price times remaining volume over sell orders: orders at 100 ISK
            // with 5 left and 50 ISK with 2 left give 600.
            var sellValue = orders.Where(o => !o.IsBuyOrder).Sum(o => o.Price * o.VolumeRemain);
            var buyValue = orders.Where(o => o.IsBuyOrder).Sum(o => o.Price * o.VolumeRemain);
            OrdersText = $"{orders.Count} 单（卖单挂值 {Fmt.Isk(sellValue)} ISK，买单占用 {Fmt.Isk(buyValue)} ISK）";
            Status = $"已载入 {orders.Count} 条挂单";
        });
    }

    public override Task ActivateAsync()
    {
        // Only sets the hint text; no data is loaded on activation.
        if (!Context.IsLoggedIn)
            Summary = "需要角色登录才能读取资产。请到「设置」页完成 EVE SSO 授权（需要 esi-assets.read_assets.v1 权限）。";
        else if (!HasResult)
            Summary = "点击「读取资产」开始清点。默认对市值最高的一批物品取枢纽精确报价，其余用全局平均价。";
        return Task.CompletedTask;
    }
}
