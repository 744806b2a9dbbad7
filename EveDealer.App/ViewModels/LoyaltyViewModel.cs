/*
 * Lets the user search NPC corporations, price one corporation's LP store offers at the selected
 * market hub, batch-scan a list of suggested corporations, or value the logged-in character's LP
 * balances. Both offer analyses put their rows into the private `_allOffers` list.
 * `ApplyOfferFilter` then rebuilds the bound `Offers` collection from it, so the profitable-only
 * toggle re-filters without fetching again. Each scan reads the hub, and for a single analysis the
 * corporation, into locals before awaiting, then runs inside `RunAsync` with a cancellation token
 * while reporting Progress and Status. A server change clears all results and the selection, while
 * a character change only re-checks whether the portfolio scan may run.
 */
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Esi.Auth;
using EveDealer.Core.Sde;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

public sealed class LoyaltyViewModel : ModuleViewModel
{
    public ObservableCollection<SdeNpcCorporation> CorporationResults { get; } = new();
    public ObservableCollection<LpOfferRow> Offers { get; } = new();
    public ObservableCollection<LpHolding> Holdings { get; } = new();

    /// <summary>
    /// Holds the unfiltered rows of the latest analysis. Each analysis clears and refills it, and
    /// `ApplyOfferFilter` is the only code that copies it into `Offers`.
    /// </summary>
    private readonly List<LpOfferRow> _allOffers = new();

    private SdeNpcCorporation? _selectedCorporation;
    private string _corporationQuery = string.Empty;
    private string _summary = string.Empty;
    private string _holdingSummary = string.Empty;
    /// <summary>
    /// Starts as true, so offers are first shown with only profitable rows until the user turns the
    /// filter off.
    /// </summary>
    private bool _onlyProfitable = true;

    public LoyaltyViewModel(EveDealerContext context)
        : base(context, "忠诚点价值", "LP 商店兑换性价比（ISK/LP）")
    {
        // Analyze is enabled only while a corporation is selected, and the `SelectedCorporation`
        // setter raises `CanExecuteChanged` so the button follows the selection. The batch scan
        // has no predicate and checks the hub itself.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => _selectedCorporation is not null);
        // Login state changes outside this class, so `OnCharacterChanged` re-raises
        // `CanExecuteChanged` for this command.
        ScanPortfolioCommand = new AsyncRelayCommand(ScanPortfolioAsync, () => Context.IsLoggedIn);
        ScanSuggestedCommand = new AsyncRelayCommand(ScanSuggestedAsync);
    }

    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand ScanPortfolioCommand { get; }
    public AsyncRelayCommand ScanSuggestedCommand { get; }

    public override string RequiredScope => EsiScopes.CharacterLoyalty;

    public string CorporationQuery
    {
        get => _corporationQuery;
        // Every changed value re-runs the corporation search and rebuilds `CorporationResults`.
        set { if (SetProperty(ref _corporationQuery, value)) RefreshCorporations(); }
    }

    public SdeNpcCorporation? SelectedCorporation
    {
        get => _selectedCorporation;
        set
        {
            if (SetProperty(ref _selectedCorporation, value))
            {
                AnalyzeCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(SelectedCorporationName));
            }
        }
    }

    public string SelectedCorporationName => _selectedCorporation?.ToString() ?? "未选择公司";

    public bool OnlyProfitable
    {
        get => _onlyProfitable;
        // Re-filters the cached rows in `_allOffers` only, with no new price lookup.
        set { if (SetProperty(ref _onlyProfitable, value)) ApplyOfferFilter(); }
    }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public string HoldingSummary { get => _holdingSummary; private set => SetProperty(ref _holdingSummary, value); }

    public PriceBasis CostBasis
    {
        get => Settings.CostPriceBasis;
        // Stored in the shared Settings object rather than a field. The scans read it again each
        // time they run, so a change takes effect on the next scan.
        set { if (Settings.CostPriceBasis != value) { Settings.CostPriceBasis = value; OnPropertyChanged(); } }
    }

    public PriceBasis RevenueBasis
    {
        get => Settings.RevenuePriceBasis;
        set { if (Settings.RevenuePriceBasis != value) { Settings.RevenuePriceBasis = value; OnPropertyChanged(); } }
    }

    public override void OnServerChanged()
    {
        base.OnServerChanged();
        _allOffers.Clear();
        Offers.Clear();
        Holdings.Clear();
        CorporationResults.Clear();
        // Sets the field directly and raises both property notifications by hand below, so
        // bindings see the cleared selection.
        _selectedCorporation = null;
        OnPropertyChanged(nameof(SelectedCorporation));
        OnPropertyChanged(nameof(SelectedCorporationName));
        Summary = string.Empty;
        HoldingSummary = string.Empty;
        HasResult = false;
    }

    public override void OnCharacterChanged()
    {
        base.OnCharacterChanged();
        ScanPortfolioCommand.RaiseCanExecuteChanged();
    }

    private void RefreshCorporations()
    {
        CorporationResults.Clear();
        foreach (var corporation in Context.Loyalty.SearchCorporations(CorporationQuery, 80))
        {
            CorporationResults.Add(corporation);
        }

        // Auto-selects the first match only when nothing is selected yet, so a new query never
        // replaces an existing choice. A query with no matches also leaves the old selection in
        // place.
        if (CorporationResults.Count > 0 && _selectedCorporation is null)
        {
            SelectedCorporation = CorporationResults[0];
        }
    }

    private async Task AnalyzeAsync()
    {
        if (_selectedCorporation is null || SelectedHub is null)
        {
            return;
        }

        RequireSde();
        // Copied into locals before awaiting, so changing the selection or hub while the analysis
        // runs does not change which corporation or hub this run uses.
        var corporation = _selectedCorporation;
        var hub = SelectedHub;
        await RunAsync($"正在分析 {corporation.Name} 的 LP 商店…", async ct =>
        {
            var lines = await Context.Loyalty.AnalyzeAsync(
                corporation.CorporationId, hub, CostBasis, RevenueBasis, Settings.SalesTaxPercent,
                CreateProgress("取价"), ct).ConfigureAwait(true);

            _allOffers.Clear();
            foreach (var line in lines)
            {
                _allOffers.Add(LpOfferRow.From(line));
            }

            ApplyOfferFilter();
            Summary = LoyaltyService.Summarize(lines);
            // Based on the unfiltered count, so a result is flagged even when the profitable-only
            // filter hides every row.
            HasResult = _allOffers.Count > 0;
            Status = $"完成（{_allOffers.Count} 条方案）";
        });
    }

    private void ApplyOfferFilter()
    {
        Offers.Clear();
        var source = OnlyProfitable ? _allOffers.Where(o => o.IsProfitable) : _allOffers;
        // Sorted best first. ScanSuggestedAsync relies on this when it reports the first profitable
        // row as the top ISK/LP.
        foreach (var offer in source.OrderByDescending(o => o.IskPerLp))
        {
            Offers.Add(offer);
        }
    }

    private async Task ScanPortfolioAsync()
    {
        if (!Context.IsLoggedIn)
        {
            Summary = "需要角色登录才能读取 LP 余额。";
            return;
        }

        if (SelectedHub is null)
        {
            return;
        }

        var hub = SelectedHub;
        await RunAsync("正在读取角色 LP 并评估可兑换价值…", async ct =>
        {
            var holdings = await Context.Loyalty.AnalyzePortfolioAsync(
                hub, CostBasis, RevenueBasis, Settings.SalesTaxPercent,
                new Progress<(int Done, int Total, string Label)>(p =>
                {
                    // A zero total would give NaN or infinity, so it maps to 0. For example, Done
                    // 3 of Total 12 gives 0.25.
                    Progress = p.Total <= 0 ? 0 : (double)p.Done / p.Total;
                    Status = $"{p.Label}（{p.Done}/{p.Total}）";
                }), ct).ConfigureAwait(true);

            Holdings.Clear();
            foreach (var holding in holdings)
            {
                Holdings.Add(holding);
            }

            // An empty result sets only the holding summary and returns early, leaving Summary,
            // HasResult and Status as they were.
            if (holdings.Count == 0)
            {
                HoldingSummary = "该角色当前没有持有任何 LP（或授权里缺少 esi-characters.read_loyalty.v1 权限）。";
                return;
            }

            var totalLp = holdings.Sum(h => h.LpAmount);
            var totalValue = holdings.Sum(h => h.PotentialValue);
            // Ranks by PotentialValue, the same figure that is summed into totalValue, so the
            // named corporation is the largest part of that total.
            var best = holdings.OrderByDescending(h => h.PotentialValue).FirstOrDefault();
            HoldingSummary = $"共 {holdings.Count} 家公司持有 {Fmt.Int(totalLp)} LP，"
                + $"按最优兑换方案理论价值约 {Fmt.Isk(totalValue)} ISK。"
                + (best is not null ? $" 最值钱的是 {best.CorporationName}。" : string.Empty);
            Summary = HoldingSummary;
            HasResult = true;
            Status = $"完成（{holdings.Count} 家公司）";
        });
    }

    private async Task ScanSuggestedAsync()
    {
        if (SelectedHub is null)
        {
            return;
        }

        RequireSde();
        // Only the corporation IDs are kept. An empty list ends the scan with a message before
        // `RunAsync` starts.
        var corporations = Context.Loyalty.SuggestLpStoreCorporations(30).Select(c => c.CorporationId).ToList();
        if (corporations.Count == 0)
        {
            Summary = "静态数据里没有匹配到常见的 LP 商店公司。";
            return;
        }

        var hub = SelectedHub;
        await RunAsync($"正在批量扫描 {corporations.Count} 家常见 LP 商店…", async ct =>
        {
            var lines = await Context.Loyalty.AnalyzeManyAsync(
                corporations, hub, CostBasis, RevenueBasis, Settings.SalesTaxPercent,
                80,
                new Progress<(int Done, int Total, string Label)>(p =>
                {
                    Progress = p.Total <= 0 ? 0 : (double)p.Done / p.Total;
                    Status = $"{p.Label}（{p.Done}/{p.Total}）";
                }), ct).ConfigureAwait(true);

            _allOffers.Clear();
            foreach (var line in lines)
            {
                _allOffers.Add(LpOfferRow.From(line));
            }

            ApplyOfferFilter();
            // Counted from every row, so turning the only-profitable filter off does not report
            // losing offers as profitable.
            var best = Offers.FirstOrDefault(o => o.IsProfitable);
            Summary = $"批量扫描了 {corporations.Count} 家公司，得到 {_allOffers.Count} 条兑换方案。"
                + (best is not null ? $" 其中 {_allOffers.Count(o => o.IsProfitable)} 条有利可图，最优 {best.IskPerLp:0.##} ISK/LP。" : " 当前没有有利可图的方案。");
            // Unlike `AnalyzeAsync`, this uses the filtered `Offers` count. With the filter on and
            // no profitable rows, the result flag stays false.
            HasResult = Offers.Count > 0;
            Status = $"完成（{_allOffers.Count} 条方案）";
        });
    }

    public override Task ActivateAsync()
    {
        // The initial search runs only once the static data is ready and the list is still empty,
        // so later activations keep the current list and selection.
        if (CorporationResults.Count == 0 && Context.Sde.IsReady)
        {
            RefreshCorporations();
            // The hint is shown only when no earlier scan has produced a result, so it never
            // overwrites a real summary.
            if (!HasResult)
            {
                Summary = "选择一家 NPC 公司查看它的 LP 商店兑换性价比；已登录角色可点「按我的 LP 扫描」直接算出自己 LP 值多少钱。";
            }
        }

        // All work here is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
