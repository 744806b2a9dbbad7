/*
 * Lists planetary industry schematics with cost, revenue and hourly profit for the chosen hub.
 * AnalyzeCommand snapshots the hub, both price bases and the sales tax, then asks the core
 * planetary service for one line per schematic inside RunAsync. Those lines are converted into
 * PiRow items held in _all. Rows is a filtered, re-sorted view of _all that ApplyFilter rebuilds
 * whenever results arrive or TierFilter changes. Selected feeds a multi-line detail text built
 * from the chosen row's stored values.
 */
using System.Collections.ObjectModel;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>一个行星工业配方的展示行（P0~P4）。</summary>
public sealed class PiRow
{
	public int SchematicId { get; init; }
	public string Name { get; init; } = string.Empty;
	public int Tier { get; init; }
	/// <summary>
	/// Produces the P0–P4 strings that ApplyFilter compares against TierFilters entries.
	/// </summary>
	public string TierLabel => $"P{Tier}";
	public string InputSummary { get; init; } = string.Empty;
	public long OutputQuantity { get; init; }
	public int CycleTime { get; init; }
	public string CycleText => Fmt.Duration(CycleTime);
	public double InputCost { get; init; }
	public double OutputRevenue { get; init; }
	public double Profit { get; init; }
	public double MarginPercent { get; init; }
	public double ProfitPerHour { get; init; }
	public double VolumePerHour { get; init; }
	public bool IsProfitable => Profit > 0;
}

/// <summary>行星工业配方选择（P0 原材料到 P4 先进商品）。</summary>
public sealed class PlanetaryViewModel : ModuleViewModel
{
	private PiRow? _selected;
	private string _tierFilter = "全部";
	private string _summary = string.Empty;
	/// <summary>
	/// The full unfiltered result set; Rows only ever holds a subset of it.
	/// </summary>
	private readonly List<PiRow> _all = new();

	public PlanetaryViewModel(EveDealerContext context) : base(context, "行星工业", "行星工业配方成本与每小时收益")
	{
		// No CanExecute, so the command is always enabled; AnalyzeAsync itself returns when no hub
		// is selected.
		AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync);
	}

	public ObservableCollection<PiRow> Rows { get; } = new();
	public ObservableCollection<string> TierFilters { get; } = new() { "全部", "P0", "P1", "P2", "P3", "P4" };

	public AsyncRelayCommand AnalyzeCommand { get; }

	public IReadOnlyList<PriceBasis> PriceBases { get; } = Enum.GetValues<PriceBasis>();

	public string TierFilter
	{
		get => _tierFilter;
		set
		{
			// A changed filter rebuilds the visible rows immediately.
			if (!SetProperty(ref _tierFilter, value)) return;
			ApplyFilter();
		}
	}

	public PiRow? Selected
	{
		get => _selected;
		set
		{
			if (!SetProperty(ref _selected, value)) return;
			OnPropertyChanged(nameof(SelectedName));
			OnPropertyChanged(nameof(SelectedDetail));
		}
	}

	public string SelectedName => _selected?.Name ?? "未选择配方";
	/// <summary>
	/// Empty when nothing is selected. Otherwise it is formatted purely from the row's stored
	/// values, with no recomputation.
	/// </summary>
	public string SelectedDetail => _selected == null ? string.Empty
		: $"投入：{_selected.InputSummary}\n" +
		  $"产出：{_selected.Name} × {Fmt.Int(_selected.OutputQuantity)}（每 {_selected.CycleText} 一轮）\n" +
		  $"成本 {Fmt.Isk(_selected.InputCost)} ISK → 收入 {Fmt.Isk(_selected.OutputRevenue)} ISK，" +
		  $"单轮利润 {Fmt.Isk(_selected.Profit)} ISK（{_selected.MarginPercent:0.#}%）\n" +
		  $"折合 {Fmt.Isk(_selected.ProfitPerHour)} ISK/小时，产出体积 {Fmt.Volume(_selected.VolumePerHour)}/小时";

	public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

	public PriceBasis CostBasis
	{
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

	public override void OnServerChanged()
	{
		base.OnServerChanged();
		// Drops results priced on the previous server; the base call has already reloaded hubs.
		_all.Clear();
		Rows.Clear();
		Summary = string.Empty;
		HasResult = false;
	}

	private async Task AnalyzeAsync()
	{
		if (SelectedHub == null) return;
		RequireSde();
		// Inputs are copied before RunAsync, so changes made during the run don't mix into this
		// analysis.
		var hub = SelectedHub;
		var costBasis = CostBasis;
		var revenueBasis = RevenueBasis;
		var tax = Settings.SalesTaxPercent;
		await RunAsync($"正在按 {hub.Name} 的价格分析行星工业配方…", async ct =>
		{
			var lines = await Context.Planetary.AnalyzeAsync(hub, costBasis, revenueBasis, tax, CreateProgress("取价"), ct);
			_all.Clear();
			foreach (var line in lines)
				_all.Add(new PiRow
				{
					SchematicId = line.SchematicId,
					Name = line.Name,
					Tier = line.Tier,
					InputSummary = line.InputSummary,
					OutputQuantity = line.OutputQuantity,
					CycleTime = line.CycleTime,
					InputCost = line.InputCost,
					OutputRevenue = line.OutputRevenue,
					Profit = line.Profit,
					MarginPercent = line.MarginPercent,
					ProfitPerHour = line.ProfitPerHour,
					VolumePerHour = line.VolumePerHour,
				});
			ApplyFilter();
			var tiers = PlanetaryService.SummarizeByTier(lines);
			// One "P{tier} {count} 个" fragment per tier, joined with a full-width comma and
			// appended to the service's own summary.
			var tierSummary = string.Join("，", tiers.Select(t => $"P{t.Tier} {t.Count} 个"));
			Summary = PlanetaryService.Summarize(lines) + " 共 " + tierSummary + "。";
			// True only when at least one schematic came back, so ActivateAsync shows the hint
			// again after an empty analysis.
			HasResult = _all.Count > 0;
			Status = $"完成（{_all.Count} 个配方）";
		});
	}

	private void ApplyFilter()
	{
		Rows.Clear();
		// "全部" shows everything. Otherwise only rows whose TierLabel equals the filter are kept,
		// so "P2" keeps Tier 2.
		var source = _tierFilter == "全部" ? _all : _all.Where(r => r.TierLabel == _tierFilter).ToList();
		// Sorted by profit per hour, highest first, on every rebuild.
		foreach (var row in source.OrderByDescending(x => x.ProfitPerHour))
			Rows.Add(row);
	}

	public override Task ActivateAsync()
	{
		// The hint appears only while there are no results, so earlier output stays visible.
		if (!HasResult)
			Summary = "选择枢纽后点击「分析配方」，会按 P1~P4 列出每个行星工业产品的成本、售价与每小时收益。";
		return Task.CompletedTask;
	}
}
