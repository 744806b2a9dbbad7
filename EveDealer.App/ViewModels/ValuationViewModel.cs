/*
 * Prices a list of items at the selected trade hub and compares selling each as-is with
 * reprocessing it. Users search the catalog, add rows that merge by type id, then evaluate. The
 * valuation service returns lines, and ShowResult copies them into display rows along with a
 * summary text. The same screen can build an ore refining table without any item list, and can
 * estimate refining yield from station data. The yield is read from and written to Settings
 * directly.
 */
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>物品估价行。</summary>
public sealed class ValuationItemRow : ObservableObject
{
    public int TypeId { get; init; }
    public string Name { get; init; } = string.Empty;

    private long _quantity;
    public long Quantity
    {
        get => _quantity;
        // Negative quantities are stored as zero.
        set => SetProperty(ref _quantity, Math.Max(0, value));
    }

    /// <summary>
    /// Filled from the SDE shipping volume when the row is first added, and 0 when the data or the
    /// type is missing.
    /// </summary>
    public double UnitVolume { get; init; }
    public string Source { get; init; } = "手动";
}

/// <summary>估价结果行。</summary>
public sealed class ValuationResultRow
{
    public int TypeId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long Quantity { get; init; }
    public double UnitSell { get; init; }
    public double UnitBuy { get; init; }
    public double TotalSell { get; init; }
    public double TotalBuy { get; init; }
    public double TotalVolume { get; init; }
    public bool CanReprocess { get; init; }
    public long Portions { get; init; }
    public int PortionSize { get; init; }
    public double ReprocessNet { get; init; }
    public double RefineGain { get; init; }
    public string Recommendation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so OutputSummary can read Count without a null check.
    /// </summary>
    public IReadOnlyList<ReprocessLine> Outputs { get; init; } = Array.Empty<ReprocessLine>();

    /// <summary>矿石精炼产物摘要文本（最多展示 6 种）。</summary>
    public string OutputSummary
    {
        get
        {
            if (Outputs.Count > 0)
            {
                // At most six outputs are listed. With 8 outputs, six names are followed by "…等 8
                // 种".
                return string.Join(" + ", Outputs.Take(6).Select(o => o.Name + "×" + Fmt.Int(o.Quantity)))
                       + (Outputs.Count > 6 ? $" …等 {Outputs.Count} 种" : string.Empty);
            }
            // A dash is shown when there are no outputs.
            return "—";
        }
    }

    /// <summary>份数文本（含每份大小）。</summary>
    public string PortionText => PortionSize > 1
        ? $"{Fmt.Int(Portions)} 份（每份 {PortionSize}）"
        : Fmt.Int(Portions);
}

/// <summary>「估价」：物品清单按枢纽估价，并与精炼后卖出比较。</summary>
public sealed class ValuationViewModel : ModuleViewModel
{
    private string _searchText = string.Empty;
    private TypeSearchResult? _selectedSearchResult;
    /// <summary>
    /// Starts at 1, and the setter keeps it at 1 or above.
    /// </summary>
    private long _addQuantity = 1;
    private ValuationItemRow? _selectedItem;
    private RefiningPreset? _selectedPreset;
    private string _summary = string.Empty;

    public ValuationViewModel(EveDealerContext context) : base(context, "估价", "物品清单估价与精炼比较")
    {
        // Add and Remove are enabled only while a selection exists. The selection setters call
        // RaiseCanExecuteChanged so the buttons refresh. The async commands have no enable
        // condition.
        AddCommand = new RelayCommand(AddSelected, () => _selectedSearchResult is not null);
        RemoveCommand = new RelayCommand(RemoveSelected, () => _selectedItem is not null);
        ClearCommand = new RelayCommand(() => Items.Clear());
        EvaluateCommand = new AsyncRelayCommand(EvaluateAsync);
        RefiningTableCommand = new AsyncRelayCommand(BuildRefiningTableAsync);
        EstimateYieldCommand = new AsyncRelayCommand(EstimateYieldAsync);
    }

    public ObservableCollection<TypeSearchResult> SearchResults { get; } = new();
    public ObservableCollection<ValuationItemRow> Items { get; } = new();
    public ObservableCollection<ValuationResultRow> Results { get; } = new();
    public IReadOnlyList<RefiningPreset> Presets => RefiningCalculator.Presets;

    public RelayCommand AddCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ClearCommand { get; }
    public AsyncRelayCommand EvaluateCommand { get; }
    public AsyncRelayCommand RefiningTableCommand { get; }
    public AsyncRelayCommand EstimateYieldCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Unchanged text returns early, so the same text never reruns the search. The old
            // matches are cleared before the blank-text and SDE-ready checks, so stale matches
            // disappear even when no new search runs.
            if (!SetProperty(ref _searchText, value)) return;
            SearchResults.Clear();
            if (string.IsNullOrWhiteSpace(value) || !Context.Sde.IsReady) return;
            // Returns at most 40 matches, and only published types.
            foreach (var item in Context.Catalog.Search(value, 40, publishedOnly: true)) SearchResults.Add(item);
        }
    }

    public TypeSearchResult? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set
        {
            if (SetProperty(ref _selectedSearchResult, value)) AddCommand.RaiseCanExecuteChanged();
        }
    }

    public long AddQuantity
    {
        get => _addQuantity;
        // For example, 0 or -5 is stored as 1.
        set => SetProperty(ref _addQuantity, Math.Max(1, value));
    }

    public ValuationItemRow? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value)) RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>精炼回收率（%），与设置页共用同一项设置。</summary>
    public double RefiningYieldPercent
    {
        get => Settings.RefiningYieldPercent;
        set
        {
            // Values outside 0–100 are clamped, so 120 becomes 100. A change smaller than 0.0001
            // is ignored, so no redundant change notification is raised.
            var clamped = Math.Clamp(value, 0, 100);
            if (Math.Abs(Settings.RefiningYieldPercent - clamped) < 0.0001) return;
            Settings.RefiningYieldPercent = clamped;
            OnPropertyChanged();
        }
    }

    public RefiningPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Choosing null or the same preset leaves the yield alone. A new preset's Percent goes
            // through the RefiningYieldPercent setter, so it is clamped and saved to Settings.
            // Editing the yield afterwards leaves the preset selected.
            if (!SetProperty(ref _selectedPreset, value) || value is null) return;
            RefiningYieldPercent = value.Percent;
        }
    }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    /// <summary>从其他模块（制造业）加入清单；同一物品合并数量。</summary>
    public void AddExternal(int typeId, string name, long quantity) => AddItem(typeId, name, quantity, "制造业");

    private void AddSelected()
    {
        if (_selectedSearchResult is { } item) AddItem(item.TypeId, item.Name, AddQuantity, "手动");
    }

    private void AddItem(int typeId, string name, long quantity, string source)
    {
        // Rows merge by TypeId. The existing row keeps its first name, source and volume, and only
        // the quantity grows. For example, 10 plus 5 gives 15.
        if (Items.FirstOrDefault(i => i.TypeId == typeId) is { } existing)
        {
            existing.Quantity += quantity;
            return;
        }
        Items.Add(new ValuationItemRow
        {
            TypeId = typeId,
            Name = name,
            Quantity = quantity,
            UnitVolume = Context.Sde.Data?.GetType(typeId)?.ShippingVolume ?? 0,
            Source = source,
        });
    }

    private void RemoveSelected()
    {
        if (_selectedItem is not null) Items.Remove(_selectedItem);
    }

    private async Task EvaluateAsync()
    {
        // An empty list reports a message even when no hub is selected.
        if (Items.Count == 0)
        {
            Summary = "估价清单是空的：先搜索物品并加入清单。";
            return;
        }
        // With no hub selected the command does nothing and shows no message.
        if (SelectedHub is null) return;
        RequireSde();
        // The hub, a copied list of (TypeId, Quantity) pairs, the yield and the tax are read
        // before the run starts. Edits made while the run is in progress do not change this
        // evaluation.
        var hub = SelectedHub;
        var items = Items.Select(i => (i.TypeId, i.Quantity)).ToList();
        var yieldPercent = RefiningYieldPercent;
        var tax = Settings.SalesTaxPercent;
        // RunAsync supplies the cancellation token. ShowResult runs only after the service returns
        // a result.
        await RunAsync($"正在按 {hub.Name} 的价格估价…", async ct =>
            ShowResult(await Context.Valuation.EvaluateAsync(hub, items, yieldPercent, tax, CreateProgress("取价"), ct)));
    }

    private async Task BuildRefiningTableAsync()
    {
        if (SelectedHub is null) return;
        RequireSde();
        var hub = SelectedHub;
        var yieldPercent = RefiningYieldPercent;
        var tax = Settings.SalesTaxPercent;
        // Uses only the hub, yield and tax, so it works with an empty item list.
        await RunAsync($"正在按 {hub.Name} 的价格生成矿石精炼表…", async ct =>
            ShowResult(await Context.Valuation.BuildRefiningTableAsync(hub, yieldPercent, tax, progress: CreateProgress("取价"), ct: ct)));
    }

    private async Task EstimateYieldAsync()
    {
        if (SelectedHub is null) return;
        var hub = SelectedHub;
        await RunAsync($"正在读取 {hub.Name} 的精炼参数…", async ct =>
        {
            var info = await Context.Valuation.GetStationRefiningInfoAsync(hub.StationId, ct);
            // When the station has no refining data, only Status changes and the current yield
            // stays.
            if (info is null)
            {
                Status = "没有找到该空间站的精炼数据。";
                return;
            }
            // The estimate is rounded to two decimals and goes through the setter, so it is
            // clamped to 0–100 and stored in Settings. SelectedPreset is not updated.
            RefiningYieldPercent = Math.Round(RefiningCalculator.EstimateYieldPercent(info.Value.Efficiency, info.Value.StationTake), 2);
            Status = $"{info.Value.Name}：基础效率 {info.Value.Efficiency:P0}，站点抽成 {info.Value.StationTake:P1}，估算回收率 {RefiningYieldPercent:0.##}%";
        });
    }

    private void ShowResult(ValuationResult result)
    {
        // Results from an earlier run are replaced, not appended. Outputs shares the line's list
        // as-is, and OutputSummary formats it on demand.
        Results.Clear();
        foreach (var line in result.Lines)
        {
            Results.Add(new ValuationResultRow
            {
                TypeId = line.TypeId,
                Name = line.Name,
                Quantity = line.Quantity,
                UnitSell = line.UnitSell,
                UnitBuy = line.UnitBuy,
                TotalSell = line.TotalSell,
                TotalBuy = line.TotalBuy,
                TotalVolume = line.TotalVolume,
                CanReprocess = line.CanReprocess,
                Portions = line.Portions,
                PortionSize = line.PortionSize,
                ReprocessNet = line.ReprocessNet,
                RefineGain = line.RefineGain,
                Recommendation = line.Recommendation,
                Outputs = line.ReprocessOutputs,
            });
        }
        Summary = ValuationService.Summarize(result);
        // HasResult is true only when at least one line came back. ActivateAsync checks it to
        // decide whether to show the hint text.
        HasResult = Results.Count > 0;
        Status = $"完成（{Results.Count} 项）";
    }

    /// <summary>
    /// Items are kept, but search results, results and the summary are cleared. SearchText is not
    /// reset, so the search list stays empty until the text changes.
    /// </summary>
    public override void OnServerChanged()
    {
        base.OnServerChanged();
        SearchResults.Clear();
        Results.Clear();
        Summary = string.Empty;
        HasResult = false;
    }

    public override Task ActivateAsync()
    {
        // The usage hint only replaces the summary when there is no result, so an existing
        // valuation summary survives reactivation.
        if (!HasResult) Summary = "搜索物品、填数量后加入清单，再点「估价」；也可以直接生成矿石精炼表。";
        return Task.CompletedTask;
    }
}
