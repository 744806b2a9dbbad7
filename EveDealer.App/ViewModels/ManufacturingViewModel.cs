/*
 * Drives the manufacturing cost screen. The user searches for an item, picks a result into
 * Selected, and sets ME/TE, runs, system, tax and price bases; AnalyzeCommand then builds a
 * ManufacturingRequest that the core manufacturing service evaluates inside the base class's
 * RunAsync. The returned material tree is flattened depth-first into MaterialRow items for an
 * indented grid. The headline figures are read-only text properties computed from the single
 * cached _result, so every path that replaces or clears _result calls RaiseResultProperties and
 * refreshes AddToValuationCommand. Recursion, depth, system and both price bases are written
 * straight into settings.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>展平后的材料树节点，供 DataGrid 渲染（带缩进的层级视图）。</summary>
public sealed class MaterialRow
{
	/// <summary>
	/// Immutable snapshot of one MaterialNode, created only by Flatten; Depth is the only field not
	/// copied from the node.
	/// </summary>
	public int TypeId { get; init; }
	public string Name { get; init; } = string.Empty;
	public long Quantity { get; init; }
	public double UnitPrice { get; init; }
	public double MarketCost { get; init; }
	public double EffectiveCost { get; init; }
	public double BuildCost { get; init; }
	public bool Buildable { get; init; }
	public bool Expanded { get; init; }
	public string BestSource { get; init; } = string.Empty;
	/// <summary>
	/// Nesting level assigned by Flatten: 0 for the product's direct materials, plus one for each
	/// level below.
	/// </summary>
	public int Depth { get; init; }
	public double UnitVolume { get; init; }

	/// <summary>总体积（单件体积 × 数量）。</summary>
	public double TotalVolume => UnitVolume * Quantity;

	/// <summary>
	/// Depth 0 shows the bare name, while depth 2 gives two full-width spaces and then "└ " before
	/// the name, so deeper rows shift right inside a plain text column.
	/// </summary>
	public string DisplayName => Depth <= 0 ? Name : new string('　', Depth) + "└ " + Name;

	/// <summary>相对纯市场购买此材料的节省（仅自制行有意义）。</summary>
	public double SavedByBuilding => Math.Max(0, MarketCost - EffectiveCost);
}

/// <summary>制造成本分析主界面。</summary>
public sealed class ManufacturingViewModel : ModuleViewModel
{
	private string _searchText = string.Empty;
	private TypeSearchResult? _selected;
	private int _mePercent;
	private int _tePercent;
	private int _runs;
	private bool _recursive;
	private int _recursiveDepth;
	private SystemOption? _system;
	private double _facilityTax;
	private string _summary = string.Empty;
	/// <summary>
	/// Latest successful analysis. It is null before any run, after a server change, or when the
	/// item has no blueprint data; every result property and CanAddToValuation read it.
	/// </summary>
	private ManufacturingResult? _result;

	/// <summary>
	/// ME 10, TE 20 and one run are per-instance defaults that are never persisted, while recursion
	/// and system come from saved settings. An unknown saved system id falls back to the first
	/// entry of SystemOption.All, so System starts non-null.
	/// </summary>
	public ManufacturingViewModel(EveDealerContext context) : base(context, "制造业", "蓝图制造成本与利润分析")
	{
		_mePercent = 10;
		_tePercent = 20;
		_runs = 1;
		_recursive = context.Settings.ManufacturingRecursive;
		_recursiveDepth = context.Settings.ManufacturingRecursiveDepth;
		_system = SystemOption.All.FirstOrDefault(s => s.SystemId == context.Settings.ManufacturingSystemId) ?? SystemOption.All[0];
		AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, CanAnalyze);
		AddToValuationCommand = new RelayCommand(AddToValuation, CanAddToValuation);
	}

	public ObservableCollection<TypeSearchResult> SearchResults { get; } = [];
	public ObservableCollection<MaterialRow> MaterialRows { get; } = [];

	public AsyncRelayCommand AnalyzeCommand { get; }
	public RelayCommand AddToValuationCommand { get; }

	public IReadOnlyList<SystemOption> Systems => SystemOption.All;
	public IReadOnlyList<PriceBasis> PriceBases { get; } = Enum.GetValues<PriceBasis>();

	public string SearchText
	{
		get => _searchText;
		set
		{
			// Every change to the text reruns the search synchronously; assigning the same text
			// does nothing.
			if (SetProperty(ref _searchText, value))
				RefreshSearch();
		}
	}

	public TypeSearchResult? Selected
	{
		get => _selected;
		set
		{
			if (!SetProperty(ref _selected, value)) return;
			// Whether analysis is possible depends only on having a selection, so the command is
			// re-queried here.
			AnalyzeCommand.RaiseCanExecuteChanged();
			OnPropertyChanged(nameof(SelectedName));
		}
	}

	public string SelectedName => _selected?.Name ?? "未选择产物";

	public int MePercent
	{
		get => _mePercent;
		// Out-of-range input is clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
		set => SetProperty(ref _mePercent, Math.Clamp(value, 0, 100));
	}

	public int TePercent
	{
		get => _tePercent;
		set => SetProperty(ref _tePercent, Math.Clamp(value, 0, 100));
	}

	public int Runs
	{
		get => _runs;
		// Clamped to 1–10000, so 0 becomes 1.
		set => SetProperty(ref _runs, Math.Clamp(value, 1, 10000));
	}

	public bool Recursive
	{
		get => _recursive;
		set
		{
			if (!SetProperty(ref _recursive, value)) return;
			Settings.ManufacturingRecursive = value;
		}
	}

	public int RecursiveDepth
	{
		get => _recursiveDepth;
		set
		{
			// The clamped value is what gets saved, so entering 15 stores and persists 10. If the
			// field already held 10, SetProperty returns false and nothing is written.
			if (!SetProperty(ref _recursiveDepth, Math.Clamp(value, 1, 10))) return;
			Settings.ManufacturingRecursiveDepth = _recursiveDepth;
		}
	}

	public SystemOption? System
	{
		get => _system;
		set
		{
			// Null is ignored, which keeps System non-null for the SystemId read in AnalyzeAsync.
			if (value == null || !SetProperty(ref _system, value)) return;
			Settings.ManufacturingSystemId = value.SystemId;
		}
	}

	public double FacilityTaxPercent
	{
		get => _facilityTax;
		set => SetProperty(ref _facilityTax, Math.Clamp(value, 0, 100));
	}

	public PriceBasis CostBasis
	{
		// No backing field: the value lives in settings and persists. PropertyChanged is raised by
		// hand, and only when the value really changes.
		get => Settings.CostPriceBasis;
		set
		{
			if (Settings.CostPriceBasis == value) return;
			Settings.CostPriceBasis = value;
			OnPropertyChanged();
		}
	}

	public PriceBasis RevenueBasis
	{
		get => Settings.RevenuePriceBasis;
		set
		{
			if (Settings.RevenuePriceBasis == value) return;
			Settings.RevenuePriceBasis = value;
			OnPropertyChanged();
		}
	}

	public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

	// ---------------------------------------------------------------- 结果概要

	public string ProductName => _result?.ProductName ?? "—";
	/// <summary>
	/// Each result property shows "—" until an analysis succeeds. None has a setter, so
	/// RaiseResultProperties must run after _result changes.
	/// </summary>
	public string BlueprintName => _result?.BlueprintName ?? "—";
	public string MaterialCostText => _result != null ? Fmt.IskUnit(_result.MaterialCost) : "—";
	public string JobCostText => _result != null ? Fmt.IskUnit(_result.JobCost) : "—";
	public string TotalCostText => _result != null ? Fmt.IskUnit(_result.TotalCost) : "—";
	public string RevenueText => _result != null ? Fmt.IskUnit(_result.ProductRevenue) : "—";
	public double Profit => _result?.Profit ?? 0;
	public string ProfitText => _result != null ? Fmt.IskUnit(_result.Profit) : "—";
	public string MarginText => _result != null ? Fmt.Percent(_result.MarginPercent, 2) : "—";
	public string ProfitPerHourText => _result != null ? Fmt.IskUnit(_result.ProfitPerHour) : "—";
	public string JobTimeText => _result != null ? Fmt.Duration(_result.JobSeconds) : "—";
	public string OutputText => _result != null ? $"{Fmt.Int(_result.TotalOutput)} 个" : "—";
	public string EivText => _result != null ? Fmt.IskUnit(_result.Eiv) : "—";
	/// <summary>
	/// CostIndex is multiplied by 100 and shown with three decimals, whereas MarginPercent is
	/// passed to Fmt.Percent unscaled.
	/// </summary>
	public string CostIndexText => _result != null ? Fmt.Percent(_result.CostIndex * 100, 3) : "—";
	public string UnitRevenueText => _result != null ? Fmt.IskUnit(_result.ProductUnitRevenue) : "—";
	public string MaterialVolumeText => _result != null ? Fmt.Volume(_result.MaterialVolume) : "—";
	public string Notes => _result?.Notes ?? string.Empty;
	/// <summary>
	/// False when there is no result, because Profit falls back to 0.
	/// </summary>
	public bool IsProfitable => Profit > 0;

	/// <summary>
	/// The base call reloads hubs. All search hits, rows and the cached result are then dropped so
	/// figures priced on the previous server disappear, and bindings and the valuation command are
	/// refreshed.
	/// </summary>
	public override void OnServerChanged()
	{
		base.OnServerChanged();
		SearchResults.Clear();
		MaterialRows.Clear();
		_result = null;
		Summary = string.Empty;
		HasResult = false;
		RaiseResultProperties();
		AddToValuationCommand.RaiseCanExecuteChanged();
	}

	// ---------------------------------------------------------------- 搜索

	private void RefreshSearch()
	{
		SearchResults.Clear();
		// An empty query, or SDE data that is not yet ready, leaves the list empty.
		if (string.IsNullOrWhiteSpace(SearchText) || !Context.Sde.IsReady) return;
		// At most 40 buildable matches; the fallback below adds up to 20 published catalog items.
		foreach (var item in Context.Manufacturing.SearchBuildable(SearchText, 40))
			SearchResults.Add(item);

		// 找不到可制造物品时，退而给出全部物品供查看蓝图（无蓝图会在分析时提示）。
		if (SearchResults.Count == 0)
			foreach (var item in Context.Catalog.Search(SearchText, 20, publishedOnly: true))
				SearchResults.Add(item);
	}

	// ---------------------------------------------------------------- 分析

	private async Task AnalyzeAsync()
	{
		// Returns silently without a selected item or a hub, since the command's CanExecute checks
		// only the item.
		if (_selected == null || SelectedHub == null) return;
		RequireSde();
		// The request is built before RunAsync, so it snapshots every input; edits made during the
		// run don't affect this calculation.
		var request = new ManufacturingRequest
		{
			Hub = SelectedHub,
			TypeId = _selected.TypeId,
			MePercent = MePercent,
			TePercent = TePercent,
			Runs = Runs,
			SystemId = System.SystemId,
			FacilityTaxPercent = FacilityTaxPercent,
			Recursive = Recursive,
			RecursiveDepth = RecursiveDepth,
			CostBasis = CostBasis,
			RevenueBasis = RevenueBasis,
			SalesTaxPercent = Settings.SalesTaxPercent,
			BrokerFeePercent = Settings.BrokerFeePercent,
		};
		// Local copy so the messages name the item that was analysed even if Selected changes
		// before the calculation finishes.
		var selected = _selected;
		await RunAsync($"正在计算 {selected.Name} 的制造成本…", async ct =>
		{
			var result = await Context.Manufacturing.AnalyzeAsync(request, CreateProgress("取价"), ct);
			// Null means no blueprint data. Old rows and the old result are cleared so the
			// previous item's figures don't sit under the new message.
			if (result == null)
			{
				Summary = $"{selected.Name} 没有可用的制造蓝图数据（可能是 T2/T3 发明产物或非制造物品）。";
				MaterialRows.Clear();
				_result = null;
				HasResult = false;
				RaiseResultProperties();
				AddToValuationCommand.RaiseCanExecuteChanged();
				return;
			}
			_result = result;
			MaterialRows.Clear();
			// Rows are rebuilt from scratch, and Flatten appends them in tree order.
			Flatten(result.Materials, 0);
			var sb = new global::System.Text.StringBuilder();
			sb.Append($"{result.ProductName}：材料 {Fmt.Isk(result.MaterialCost)} + 工业费 {Fmt.Isk(result.JobCost)} = 总成本 {Fmt.Isk(result.TotalCost)} ISK；");
			sb.Append($"在 {result.HubName} 卖出收入 {Fmt.Isk(result.ProductRevenue)} ISK，");
			sb.Append($"利润 {Fmt.Isk(result.Profit)} ISK（{result.MarginPercent:0.#}%），");
			sb.Append($"折合 {Fmt.Isk(result.ProfitPerHour)} ISK/小时。");
			// The savings sentence appears only when buying everything from the market would cost
			// more than 1 ISK extra; for example, 5,000 all-market against 4,200 adds "about 800
			// ISK saved".
			if (result.MaterialCostAllMarket - result.MaterialCost > 1)
				sb.Append($" 自制部分省下约 {Fmt.Isk(result.MaterialCostAllMarket - result.MaterialCost)} ISK。");
			Summary = sb.ToString();
			HasResult = true;
			RaiseResultProperties();
			AddToValuationCommand.RaiseCanExecuteChanged();
			// Setting Status inside the work keeps it, because RunAsync replaces only an empty
			// status. The count covers top-level materials only.
			Status = $"完成（材料 {result.Materials.Count} 项）";
		});
	}

	/// <summary>
	/// Depth-first pre-order: each node is added, then its children at depth + 1, so a child row
	/// directly follows its parent. Nodes A (children B, C) and D give A0, B1, C1, D0.
	/// </summary>
	private void Flatten(IEnumerable<MaterialNode> nodes, int depth)
	{
		foreach (var node in nodes)
		{
			MaterialRows.Add(new MaterialRow
			{
				TypeId = node.TypeId,
				Name = node.Name,
				Quantity = node.Quantity,
				UnitPrice = node.UnitPrice,
				MarketCost = node.MarketCost,
				EffectiveCost = node.EffectiveCost,
				BuildCost = node.BuildCost,
				Buildable = node.Buildable,
				Expanded = node.Expanded,
				BestSource = node.BestSource,
				Depth = depth,
				UnitVolume = node.UnitVolume,
			});
			if (node.Children.Count > 0) Flatten(node.Children, depth + 1);
		}
	}

	private void AddToValuation()
	{
		if (_result == null) return;
		// Does nothing without an App context. Otherwise it hands product type, name and total
		// output to the MainViewModel, but only if that is the main window's DataContext.
		if ((Application.Current as App)?.Context == null) return;
		(Application.Current?.MainWindow?.DataContext as MainViewModel)
			?.SendToValuation(_result.ProductTypeId, _result.ProductName, _result.TotalOutput);
	}

	/// <summary>
	/// Raises change notification for every property derived from _result. A new derived property
	/// must be added to this list, or its bindings will not update.
	/// </summary>
	private void RaiseResultProperties()
	{
		foreach (var name in new[]
		{
			nameof(ProductName), nameof(BlueprintName), nameof(MaterialCostText), nameof(JobCostText),
			nameof(TotalCostText), nameof(RevenueText), nameof(Profit), nameof(ProfitText), nameof(MarginText),
			nameof(ProfitPerHourText), nameof(JobTimeText), nameof(OutputText), nameof(EivText),
			nameof(CostIndexText), nameof(UnitRevenueText), nameof(MaterialVolumeText), nameof(Notes), nameof(IsProfitable),
		})
			OnPropertyChanged(name);
	}

	public override Task ActivateAsync()
	{
		// Shows the hint only when there is no result, so returning to the tab keeps the last
		// summary.
		if (!HasResult) Summary = "搜索要制造的物品（例如「Rifter」或「暴君」），设置 ME/TE 与星系后点「计算成本」。";
		return Task.CompletedTask;
	}

	private bool CanAnalyze() => _selected != null;

	private bool CanAddToValuation() => _result != null;
}
