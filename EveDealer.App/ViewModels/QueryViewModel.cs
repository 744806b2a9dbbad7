/*
 * Backs the item query page. Typing schedules a 200 ms debounced catalog search, and picking a
 * result fetches each configured trade hub's best prices into HubRows and writes a comparison
 * sentence into Summary. After that it loads a localized market-group path and up to 60 days of
 * history for SelectedHub. Summary is shared state: the comparison rewrites it, the history load
 * appends a daily-volume sentence tracked in _historyNote, and search and activation may replace
 * it with hints. Changing server clears every collection and the selection.
 */
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Models;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>查询界面的一行：某个中转枢纽上某物品的最优买卖价。</summary>
public sealed class HubPriceRow
{
    /// <summary>
    /// Filled from one hub's market snapshot in CompareAsync; a zero price means no order on that
    /// side.
    /// </summary>
    public string HubName { get; init; } = string.Empty;
    public double BestSell { get; init; }
    public double BestBuy { get; init; }
    public long SellVolume { get; init; }
    public long BuyVolume { get; init; }
    public int SellOrders { get; init; }
    public int BuyOrders { get; init; }

    /// <summary>
    /// Both spread values are only computed when both sides have a price, else 0; e.g. sell 10 and
    /// buy 8 give spread 2 and 20 percent, measured against the sell price.
    /// </summary>
    public double Spread => BestSell > 0 && BestBuy > 0 ? BestSell - BestBuy : 0;
    public double SpreadPercent => BestSell > 0 && BestBuy > 0 ? (BestSell - BestBuy) / BestSell * 100 : 0;
    public bool HasData => BestSell > 0 || BestBuy > 0;
    /// <summary>
    /// Empty when both sides have volume, marks buy-only or sell-only when one volume is zero, and
    /// marks no orders when neither price exists.
    /// </summary>
    public string Note => HasData ? (SellVolume == 0 ? "只有买单" : (BuyVolume == 0 ? "只有卖单" : "")) : "无挂单";
}

/// <summary>成交历史的一行（按日）。</summary>
public sealed class HistoryRow
{
    public DateTimeOffset Date { get; init; }
    public double Average { get; init; }
    public double Highest { get; init; }
    public double Lowest { get; init; }
    public long Volume { get; init; }
    public long OrderCount { get; init; }

    /// <summary>
    /// Converted to local time before formatting, so a UTC midnight date can show as the previous
    /// day on a machine west of UTC.
    /// </summary>
    public string DateText => Date.ToLocalTime().ToString("yyyy-MM-dd");
}

/// <summary>
/// 「查询」：按名称搜索物品，直接看它在各个枢纽的价格与成交历史。
/// </summary>
public sealed class QueryViewModel : ModuleViewModel
{
    /// <summary>
    /// Token source of the latest pending search; each keystroke cancels and replaces it, so only
    /// input left unchanged for 200 ms is searched.
    /// </summary>
    private CancellationTokenSource? _debounce;
    private TypeSearchResult? _selectedResult;

    public QueryViewModel(EveDealerContext context) : base(context, "查询", "物品搜索与全星域价格对比")
    {
        // The button forces a refresh, whereas selecting an item in SelectedResult compares
        // without forcing.
        CompareCommand = new AsyncRelayCommand(() => CompareAsync(forceRefresh: true));
        ApplyHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync);
    }

    public AsyncRelayCommand CompareCommand { get; }
    public AsyncRelayCommand ApplyHistoryCommand { get; }

    public ObservableCollection<TypeSearchResult> SearchResults { get; } = new();
    public ObservableCollection<HubPriceRow> HubRows { get; } = new();
    public ObservableCollection<HistoryRow> HistoryRows { get; } = new();

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A false result means the text did not change, so no new search is scheduled.
            if (!SetProperty(ref _searchText, value)) return;
            DebouncedSearch();
        }
    }

    public TypeSearchResult? SelectedResult
    {
        get => _selectedResult;
        set
        {
            if (!SetProperty(ref _selectedResult, value)) return;
            // The localized path belonged to the previous item, so ItemDetails falls back to the
            // catalog path until CompareAsync fetches a new one.
            _localizedPath = null;
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(ItemTitle));
            OnPropertyChanged(nameof(ItemSubTitle));
            OnPropertyChanged(nameof(ItemDetails));
            // Fire-and-forget comparison, skipped while a run is busy so a selection during a load
            // does not start a second one.
            if (value is not null && !IsBusy) _ = CompareAsync(false);
        }
    }

    /// <summary>用户选中的物品所在市场分组路径（按当前语言本地化）。</summary>
    private string? _localizedPath;

    public bool HasSelection => _selectedResult is not null;

    public string ItemTitle => _selectedResult?.Name ?? "未选择物品";
    public string ItemSubTitle => _selectedResult is null
        ? "在上方搜索框输入物品名称（例如「三钛合金」或「Tritanium」）"
        : $"{_selectedResult.CategoryName} / {_selectedResult.GroupName}";

    public string ItemDetails
    {
        get
        {
            if (_selectedResult is null) return string.Empty;
            // Order is ID, market group, volume, then packaged volume if positive, portion size if
            // above 1, and reprocess and manufacture flags, joined by a dot between ideographic
            // spaces.
            var parts = new List<string> { $"ID {_selectedResult.TypeId}" };
            // 优先用本地化路径
            string path = _localizedPath ?? _selectedResult.MarketGroupPath;
            if (!string.IsNullOrWhiteSpace(path)) parts.Add("市场分组：" + path);
            parts.Add("体积 " + Fmt.Volume(_selectedResult.Volume));
            if (_selectedResult.PackagedVolume > 0) parts.Add("打包体积 " + Fmt.Volume(_selectedResult.PackagedVolume));
            if (_selectedResult.PortionSize > 1) parts.Add($"一份 {_selectedResult.PortionSize} 个");
            if (Context.Catalog.CanReprocess(_selectedResult.TypeId)) parts.Add("可精炼");
            if (Context.Catalog.HasBlueprint(_selectedResult.TypeId)) parts.Add("可制造");
            return string.Join("\u3000·\u3000", parts);
        }
    }

    private bool _isSearching;
    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    private string _summary = string.Empty;
    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>上一次追加到摘要末尾的日均成交句。</summary>
    private string _historyNote = string.Empty;

    private string _historyAsOfText = string.Empty;
    public string HistoryAsOfText
    {
        get => _historyAsOfText;
        private set => SetProperty(ref _historyAsOfText, value);
    }

    public override void OnServerChanged()
    {
        // Fields are reset directly rather than through SelectedResult so no comparison is
        // started, then change notifications are raised by hand.
        base.OnServerChanged();
        SearchResults.Clear();
        HubRows.Clear();
        HistoryRows.Clear();
        HistoryAsOfText = string.Empty;
        Summary = string.Empty;
        _selectedResult = null;
        _localizedPath = null;
        OnPropertyChanged(nameof(SelectedResult));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ItemTitle));
        OnPropertyChanged(nameof(ItemSubTitle));
        OnPropertyChanged(nameof(ItemDetails));
    }

    /// <summary>
    /// 手动清缓存后刷新当前物品的报价与历史。
    /// </summary>
    public override async Task<bool> ReloadAfterCacheClearAsync()
    {
        if (_selectedResult is null) return false;
        await CompareAsync(forceRefresh: true);
        // 历史是单独的请求，刷报价失败不应该连累历史
        try { await LoadHistoryAsync(); }
        catch (Exception ex) { EveLog.Warn("刷新成交历史失败：" + ex.Message); }
        return true;
    }

    /// <summary>
    /// async void because it is started from the SearchText setter; search exceptions are caught
    /// inside so none escape.
    /// </summary>
    private async void DebouncedSearch()
    {
        _debounce?.Cancel();
        _debounce?.Dispose();
        var cts = new CancellationTokenSource();
        _debounce = cts;

        // Cancellation during the delay means a newer keystroke took over; the following check
        // covers a cancel that arrives right after the delay completes.
        try { await Task.Delay(200, cts.Token); } catch (OperationCanceledException) { return; }
        if (cts.IsCancellationRequested) return;

        SearchResults.Clear();
        // Empty text or a catalog that is not ready leaves the list empty without searching.
        if (string.IsNullOrWhiteSpace(SearchText) || !Context.Sde.IsReady)
        {
            IsSearching = false;
            return;
        }

        try
        {
            IsSearching = true;
            // At most 80 matches, published types only.
            var results = Context.Catalog.Search(SearchText, 80, publishedOnly: true);
            foreach (var r in results) SearchResults.Add(r);
            if (results.Count == 0)
                Summary = $"没有找到匹配「{SearchText}」的物品。";
            else if (Summary.StartsWith("没有找到匹配", StringComparison.Ordinal))
                Summary = string.Empty;
        }
        catch (Exception ex)
        {
            EveLog.Warn("搜索失败：" + ex.Message);
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>查所有枢纽的报价并比较。同时把成交历史也一起拉下来（当前枢纽的那份）。</summary>
    private async Task CompareAsync(bool forceRefresh)
    {
        // Captured locally so a selection change during the awaits cannot switch the item mid-run.
        var item = _selectedResult;
        if (item is null) return;
        RequireSde();

        await RunAsync($"正在获取 {item.Name} 的各枢纽报价…", async ct =>
        {
            var hubs = Context.Profile.TradeHubs;
            var results = await Context.Market.CompareHubsAsync(item.TypeId, hubs, forceRefresh, ct);

            HubRows.Clear();
            foreach (var (hub, snap) in results)
            {
                HubRows.Add(new HubPriceRow
                {
                    HubName = hub.Name,
                    BestSell = snap.BestSell,
                    BestBuy = snap.BestBuy,
                    SellVolume = snap.SellVolume,
                    BuyVolume = snap.BuyVolume,
                    SellOrders = snap.SellOrderCount,
                    BuyOrders = snap.BuyOrderCount,
                });
            }

            var withData = HubRows.Where(r => r.HasData).ToList();
            if (withData.Count == 0)
            {
                Summary = $"{item.Name}：所有已配置枢纽都没有挂单。";
            }
            else
            {
                // Both may be the same row when one hub has the lowest sell and the highest buy;
                // the spread sentence needs two different rows.
                var cheapest = withData.Where(r => r.BestSell > 0).OrderBy(r => r.BestSell).FirstOrDefault();
                var richest = withData.Where(r => r.BestBuy > 0).OrderByDescending(r => r.BestBuy).FirstOrDefault();
                string s = $"{item.Name}：{withData.Count}/{HubRows.Count} 个枢纽有挂单。";
                if (cheapest is not null)
                    s += $" 卖单最低在 {cheapest.HubName}（{Fmt.IskExact(cheapest.BestSell)}）。";
                if (richest is not null)
                    s += $" 买单最高在 {richest.HubName}（{Fmt.IskExact(richest.BestBuy)}）。";
                if (cheapest is not null && richest is not null && cheapest != richest)
                {
                    // E.g. lowest sell 100 at one hub and highest buy 120 at another give spread
                    // 20 and 20%; zero or negative prints the no-margin sentence instead.
                    var spread = richest.BestBuy - cheapest.BestSell;
                    var pct = cheapest.BestSell > 0 ? spread / cheapest.BestSell * 100 : 0;
                    s += spread > 0
                        ? $" 理论搬砖空间：{Fmt.Isk(spread)} ISK/件（{pct:0.#}%）。"
                        : " 当前不存在正向搬砖空间。";
                }
                Summary = s;
            }
            // Set before the optional path and history steps, so their failures leave the quote
            // result in place.
            HasResult = true;
            Status = $"完成（{withData.Count} 个枢纽有数据）";

            // 顺带拿一下本地化的市场分组路径
            try
            {
                // Failures other than cancellation are only logged; cancellation still propagates
                // to RunAsync.
                string? loc = await Context.Market.GetMarketGroupPathAsync(item.MarketGroupId, ct);
                if (!string.IsNullOrWhiteSpace(loc))
                {
                    _localizedPath = loc;
                    OnPropertyChanged(nameof(ItemDetails));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { EveLog.Debug("本地化市场分组路径失败：" + ex.Message); }

            // 历史是个附加信息，失败不影响报价结果
            try { await LoadHistoryCoreAsync(item, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EveLog.Warn("获取 " + item.Name + " 的成交历史失败（报价结果保留）：" + ex.Message);
                // Cleared so history from an earlier item is not shown beside the new quotes.
                HistoryRows.Clear();
                HistoryAsOfText = "成交历史获取失败，报价结果不受影响";
            }
        });
    }

    private async Task LoadHistoryAsync()
    {
        var item = _selectedResult;
        // Needs both an item and a hub, otherwise returns without running anything.
        if (item is null || SelectedHub is null) return;
        await RunAsync($"正在获取 {item.Name} 在 {SelectedHub.Name} 的成交历史…", async ct =>
        {
            await LoadHistoryCoreAsync(item, ct, forceRefresh: true);
        });
    }

    private async Task LoadHistoryCoreAsync(TypeSearchResult item, CancellationToken ct, bool forceRefresh = false)
    {
        // The hub supplies the region for the history request; with no hub, history is skipped
        // silently.
        if (SelectedHub is null) return;
        List<EsiMarketHistoryItem> history = await Context.Market.GetHistoryAsync(SelectedHub.RegionId, item.TypeId, ct, forceRefresh);

        HistoryRows.Clear();
        // Newest 60 entries, newest first.
        foreach (var h in history.OrderByDescending(x => x.Date).Take(60))
        {
            HistoryRows.Add(new HistoryRow
            {
                Date = h.Date, Average = h.Average, Highest = h.Highest, Lowest = h.Lowest,
                Volume = h.Volume, OrderCount = h.OrderCount
            });
        }

        if (HistoryRows.Count > 0)
        {
            // Mean over the loaded rows, e.g. volumes 100, 200 and 300 give 200, truncated to
            // whole units when formatted.
            var daily = HistoryRows.Average(h => h.Volume);
            int days = HistoryRows.Count;
            // This appends to whatever Summary currently holds, replacing the sentence that an
            // earlier history load appended, so reloading does not repeat it.
            if (_historyNote.Length > 0 && Summary.EndsWith(_historyNote, StringComparison.Ordinal))
                Summary = Summary[..^_historyNote.Length];
            // days is the number of rows actually loaded, at most 60.
            _historyNote = $" 近 {days} 天日均成交 {Fmt.Int((long)daily)} 件。";
            Summary += _historyNote;
        }

        if (HistoryRows.Count == 0)
        {
            // With no rows the daily-volume sentence is not touched, so the summary keeps whatever
            // note was appended before.
            HistoryAsOfText = "该物品在此区域没有成交历史（涂装、刚上架或非正常交易品通常如此）";
        }
        else
        {
            UpdateHistoryAsOfText();
        }
    }

    /// <summary>
    /// 告诉用户这份历史最近一次成交是哪天。
    /// </summary>
    private void UpdateHistoryAsOfText()
    {
        if (HistoryRows.Count == 0)
        {
            HistoryAsOfText = string.Empty;
            return;
        }
        // The newest date is reduced to a local calendar day before being compared with today.
        DateTime latest = HistoryRows.Max(r => r.Date).ToLocalTime().Date;
        HistoryAsOfText = MarketHistoryFreshness.Describe(latest, DateTime.Today);
    }

    /// <summary>进入页面且还没有搜索内容时，给出使用提示。</summary>
    public override Task ActivateAsync()
    {
        // Overwrites Summary with the usage hint only when nothing is listed, the catalog is ready
        // and the search box is empty.
        if (SearchResults.Count == 0 && Context.Sde.IsReady && string.IsNullOrWhiteSpace(SearchText))
            Summary = "提示：直接输入物品名称即可搜索；输入纯数字会按物品 ID 精确匹配。";
        return Task.CompletedTask;
    }
}
