/*
 * Drives a scan for items to buy at one trade hub and sell at another. The source hub is the base
 * class's SelectedHub and the target is TargetHub, and the code tries to keep the two different.
 * Fee, tax and scan limits are written to Settings as they change. ScanAsync checks the hub pair
 * and snapshots the current inputs into a TradeScanRequest. It runs the scan and route lookup
 * inside the base RunAsync wrapper, then rebuilds Rows with net profits and raises notifications
 * for the totals.
 */
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Esi;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>贸易业：枢纽间低买高卖。</summary>
public sealed class TradeViewModel : ModuleViewModel
{
    public ObservableCollection<TradeRow> Rows { get; } = new();

    private TradeHub? _targetHub;
    public TradeHub? TargetHub
    {
        get => _targetHub;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips the extra
            // notification; TargetHubName is derived from the field, so it has to be raised by
            // hand.
            if (!SetProperty(ref _targetHub, value)) return;
            OnPropertyChanged(nameof(TargetHubName));
        }
    }

    public string TargetHubName => _targetHub?.Name ?? "未选择";

    /// <summary>
    /// The first option's CategoryIds may be empty, and ScanAsync turns an empty array into a null
    /// filter.
    /// </summary>
    private CategoryOption _selectedCategory = CategoryOption.All[0];
    public CategoryOption SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    private int _candidateLimit = 200;
    public int CandidateLimit
    {
        get => _candidateLimit;
        set
        {
            // The value is clamped before it is stored, so 5000 becomes 3000 and 0 becomes 1, and
            // the clamped value is what gets persisted.
            if (!SetProperty(ref _candidateLimit, Math.Clamp(value, 1, 3000))) return;
            Settings.TradeScanCandidateLimit = _candidateLimit;
        }
    }

    private double _minProfitPercent = 5;
    public double MinProfitPercent
    {
        get => _minProfitPercent;
        set
        {
            // Unlike the fee and tax setters, this value is stored and persisted without clamping.
            if (!SetProperty(ref _minProfitPercent, value)) return;
            Settings.TradeMinProfitPercent = value;
        }
    }

    private double _maxUnitVolume;

    /// <summary>货物体积过滤（m³/件）。</summary>
    public double MaxUnitVolume
    {
        get => _maxUnitVolume;
        // Negative inputs are raised to 0.
        set => SetProperty(ref _maxUnitVolume, Math.Max(0.0, value));
    }

    private double _salesTax;
    public double SalesTaxPercent
    {
        get => _salesTax;
        set
        {
            // Clamped to the range 0 to 100 before it is persisted; for example, 120 is saved as
            // 100.
            if (!SetProperty(ref _salesTax, Math.Clamp(value, 0.0, 100.0))) return;
            Settings.SalesTaxPercent = _salesTax;
        }
    }

    private double _brokerFee;
    public double BrokerFeePercent
    {
        get => _brokerFee;
        set
        {
            if (!SetProperty(ref _brokerFee, Math.Clamp(value, 0.0, 100.0))) return;
            Settings.BrokerFeePercent = _brokerFee;
        }
    }

    private int _jumps;
    public int Jumps
    {
        get => _jumps;
        private set
        {
            // HasRoute and JumpsText are both computed from _jumps, so each one needs its own
            // notification.
            if (!SetProperty(ref _jumps, value)) return;
            OnPropertyChanged(nameof(JumpsText));
            OnPropertyChanged(nameof(HasRoute));
        }
    }

    public bool HasRoute => _jumps > 0;
    public string JumpsText => _jumps > 0 ? $"{_jumps} 跳" : string.Empty;

    private string _summary = string.Empty;
    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>
    /// Both totals are recomputed on every read, and nothing notifies when Rows changes, so
    /// ScanAsync raises them after rebuilding the rows.
    /// </summary>
    public double TotalNetProfit => Rows.Sum(r => r.TotalNetProfit);
    public double TotalVolume => Rows.Sum(r => r.TotalVolume);

    public TradeViewModel(EveDealerContext context)
        : base(context, "贸易业", "枢纽间低买高卖机会扫描")
    {
        // Loading writes the fields directly rather than going through the setters, so nothing is
        // written back to Settings and no notifications fire during construction.
        _salesTax = context.Settings.SalesTaxPercent;
        _brokerFee = context.Settings.BrokerFeePercent;
        _candidateLimit = context.Settings.TradeScanCandidateLimit;
        _minProfitPercent = context.Settings.TradeMinProfitPercent;
        ScanCommand = new AsyncRelayCommand(ScanAsync);
        SwapHubsCommand = new RelayCommand(SwapHubs);
    }

    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand SwapHubsCommand { get; }

    public IReadOnlyList<CategoryOption> Categories => CategoryOption.All;

    /// <summary>
    /// A server switch clears the previous results and picks the first hub that differs from the
    /// source; if there is no such hub, TargetHub becomes null.
    /// </summary>
    public override void OnServerChanged()
    {
        base.OnServerChanged();
        Rows.Clear();
        Summary = string.Empty;
        HasResult = false;
        TargetHub = Hubs.FirstOrDefault(h => h.StationId != SelectedHub?.StationId);
    }

    protected override void OnHubChanged()
    {
        // The target is re-picked only when it clashes with the new source or is unset; otherwise
        // the user's choice is kept.
        if (_targetHub is not null && _targetHub.StationId == SelectedHub?.StationId)
        {
            TargetHub = Hubs.FirstOrDefault(h => h.StationId != SelectedHub?.StationId);
        }
        else if (_targetHub is null)
        {
            TargetHub = Hubs.FirstOrDefault(h => h.StationId != SelectedHub?.StationId);
        }
    }

    private void SwapHubs()
    {
        var a = SelectedHub;
        var b = _targetHub;
        // Does nothing unless both hubs are set.
        if (a is null || b is null) return;
        SelectedHub = b;
        TargetHub = a;
    }

    private async Task ScanAsync()
    {
        // Validation problems are reported through Summary, and the method returns without running
        // a scan.
        if (SelectedHub is null || _targetHub is null)
        {
            Summary = "请先选择源枢纽与目标枢纽。";
            return;
        }
        if (SelectedHub.StationId == _targetHub.StationId)
        {
            Summary = "源枢纽与目标枢纽不能相同。";
            return;
        }
        RequireSde();

        // The request captures the current values once, so edits made while the scan runs do not
        // change it. ComputeJumps is always true here.
        var request = new TradeScanRequest
        {
            Source = SelectedHub,
            Target = _targetHub,
            CandidateLimit = CandidateLimit,
            MinProfitPercent = MinProfitPercent,
            SalesTaxPercent = SalesTaxPercent,
            BrokerFeePercent = BrokerFeePercent,
            CategoryFilter = SelectedCategory.CategoryIds.Length == 0 ? null : SelectedCategory.CategoryIds,
            MaxUnitVolume = MaxUnitVolume,
            ComputeJumps = true
        };

        await RunAsync($"正在扫描 {request.Source.Name} → {request.Target.Name} 的贸易机会…", async ct =>
        {
            // Progress<T> captures the current synchronization context, so the callback updates
            // Progress and Status on that context.
            var progress = new Progress<TradeScanProgress>(p =>
            {
                Progress = p.Percent;
                Status = p.Text;
            });

            // ConfigureAwait(true) resumes on the captured context, where Rows and the bound
            // properties are updated.
            var result = await Context.Trade.ScanAsync(request, progress, ct).ConfigureAwait(true);
            // Jumps is assigned before Summary is built, because the summary reads _jumps.
            Jumps = request.ComputeJumps
                ? await Context.Trade.GetRouteJumpsAsync(request.Source.SystemId, request.Target.SystemId, ct).ConfigureAwait(true)
                : 0;

            Rows.Clear();
            foreach (var o in result)
            {
                // Net profit uses the current tax and fee settings, and the row total is net ×
                // TradeableVolume; for example, a net of 10 with 50 tradeable units gives 500.
                var net = o.NetUnitProfit(SalesTaxPercent, BrokerFeePercent);
                Rows.Add(new TradeRow
                {
                    TypeId = o.TypeId,
                    TypeName = o.TypeName,
                    SourceHub = o.SourceHub,
                    TargetHub = o.TargetHub,
                    BuyPrice = o.BuyPrice,
                    SellPrice = o.SellPrice,
                    SourceVolume = o.SourceVolume,
                    TargetVolume = o.TargetVolume,
                    TradeableVolume = o.TradeableVolume,
                    UnitProfit = o.UnitProfit,
                    UnitProfitPercent = o.UnitProfitPercent,
                    NetUnitProfit = net,
                    TotalNetProfit = net * o.TradeableVolume,
                    UnitVolume = o.UnitVolume,
                    ProfitPerM3 = o.ProfitPerM3(SalesTaxPercent, BrokerFeePercent)
                });
            }

            // The jump count is appended only when a route with at least one jump was found.
            Summary = TradeRouteService.Summarize(result, request)
                      + (_jumps > 0 ? $" 两站相距 {_jumps} 跳。" : string.Empty);
            HasResult = Rows.Count > 0;
            OnPropertyChanged(nameof(TotalNetProfit));
            OnPropertyChanged(nameof(TotalVolume));
            Status = $"完成（{Rows.Count} 个机会）";
        }).ConfigureAwait(true);
    }

    public override Task ActivateAsync()
    {
        // The hint is shown only while nothing has been scanned, so it never replaces the summary
        // of an earlier scan.
        if (!HasResult && Rows.Count == 0)
        {
            Summary = "选择源枢纽与目标枢纽，设置最低利润率后点击「开始扫描」。候选数量越大越慢，200 个约需十几秒。";
        }
        return Task.CompletedTask;
    }
}
