/*
 * Base class for feature screens. It owns the hub list and selection, busy/status/progress state
 * and one cancellation source. Derived view models run their work through RunAsync, which marks
 * the module busy, passes a fresh token to the work, and turns failures into a status line, a log
 * entry and a message box. CreateProgress maps (done, total) reports onto the progress bar and
 * status text. Hub choice is saved as the new default, and ReloadHubs restores a selection when
 * the hub list is rebuilt, for example on a server change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Esi;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

/// <summary>各功能模块（ViewModel）的公共基类，提供交易枢纽选择、进度、忙碌与取消。</summary>
public abstract class ModuleViewModel : ObservableObject
{
	private bool _isBusy;
	private string _status = string.Empty;
	private double _progress;
	private bool _hasResult;
	private TradeHub? _selectedHub;
	private CancellationTokenSource? _cts;

	protected ModuleViewModel(EveDealerContext context, string title, string description)
	{
		Context = context;
		Title = title;
		Description = description;
		Hubs = new ObservableCollection<TradeHub>();
		// Cancel is enabled only while busy; the IsBusy setter re-queries it.
		CancelCommand = new RelayCommand(Cancel, () => IsBusy);
	}

	public EveDealerContext Context { get; }
	public AppSettings Settings => Context.Settings;
	public string Title { get; }
	public string Description { get; }
	public ObservableCollection<TradeHub> Hubs { get; }

	public TradeHub? SelectedHub
	{
		get => _selectedHub;
		set
		{
			if (!SetProperty(ref _selectedHub, value)) return;
			// A null selection keeps the previously saved defaults instead of erasing them.
			Settings.DefaultHubStationId = value?.StationId ?? Settings.DefaultHubStationId;
			Settings.DefaultHubRegionId = value?.RegionId ?? Settings.DefaultHubRegionId;
			Settings.DefaultHubName = value?.Name ?? Settings.DefaultHubName;
			OnHubChanged();
		}
	}

	public virtual string? RequiredScope => null;

	public bool IsBusy
	{
		get => _isBusy;
		protected set
		{
			if (!SetProperty(ref _isBusy, value)) return;
			CancelCommand.RaiseCanExecuteChanged();
			OnPropertyChanged(nameof(IsIdle));
		}
	}

	public bool IsIdle => !IsBusy;
	public string Status { get => _status; protected set => SetProperty(ref _status, value); }
	public double Progress { get => _progress; protected set => SetProperty(ref _progress, Math.Clamp(value, 0, 1)); }
	public bool HasResult { get => _hasResult; protected set => SetProperty(ref _hasResult, value); }

	/// <summary>把 (已完成, 总数) 的进度回调到本模块的进度条与状态文字。</summary>
	public IProgress<(int Done, int Total)> CreateProgress(string stage) => new Progress<(int Done, int Total)>(p =>
	{
		// A total of 0 or less gives 0 instead of dividing by zero; (3, 12) gives 0.25 and the
		// status "stage 3/12".
		Progress = p.Total <= 0 ? 0 : (double)p.Done / p.Total;
		Status = $"{stage} {p.Done}/{p.Total}";
	});

	public RelayCommand CancelCommand { get; }

	/// <summary>包装分析任务：忙碌标记、异常捕获与提示，并统一日志。</summary>
	protected async Task RunAsync(string status, Func<CancellationToken, Task> work)
	{
		// A second call while a job is running is ignored, not queued.
		if (IsBusy) return;
		// The previous source is disposed before it is replaced, so Cancel always targets the
		// current run.
		_cts?.Dispose();
		_cts = new CancellationTokenSource();
		var token = _cts.Token;
		IsBusy = true;
		Status = status;
		Progress = 0;
		try
		{
			await work(token);
			// Keeps a status the work set itself; only an empty status becomes the default.
			Status = string.IsNullOrEmpty(Status) ? "完成" : Status;
		}
		catch (OperationCanceledException)
		{
			Status = "已取消";
			EveLog.Info($"[{Title}] 操作已取消");
		}
		catch (Exception ex)
		{
			Status = "失败：" + ex.Message;
			EveLog.Error($"[{Title}] {status} 失败", ex);
			// 把原因弹给用户，免得「没反应」。
			MessageBox.Show(Title + "：\n\n" + ex.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			IsBusy = false;
			Progress = 0;
		}
	}

	protected void Cancel()
	{
		// Cancelling is best effort, and any exception from Cancel is swallowed.
		try { _cts?.Cancel(); } catch { /* 忽略 */ }
	}

	protected void RequireSde()
	{
		if (!Context.Sde.IsReady)
			throw new InvalidOperationException("静态数据（SDE）尚未就绪。请先在顶部点击「初始化静态数据」。");
	}

	public virtual void OnServerChanged()
	{
		ReloadHubs();
	}

	/// <summary>服务器缓存被清掉后重算/重拉；返回 true 表示模块自己处理了，否则由主窗口回退到 OnServerChanged。</summary>
	public virtual Task<bool> ReloadAfterCacheClearAsync() => Task.FromResult(false);

	public virtual void OnCharacterChanged()
	{
		OnPropertyChanged(nameof(IsLoggedIn));
		OnPropertyChanged(nameof(CharacterName));
	}

	public bool IsLoggedIn => Context.IsLoggedIn;
	public string CharacterName => Context.CurrentCharacter?.CharacterName ?? "未登录";

	protected virtual void OnHubChanged()
	{
	}

	protected void ReloadHubs()
	{
		var previous = SelectedHub?.StationId;
		Hubs.Clear();
		foreach (var hub in Context.Profile.TradeHubs)
			Hubs.Add(hub);
		// Selection priority: the previously selected station, then the saved default, then the
		// first hub, or null if the list is empty. The field is set directly so settings aren't
		// rewritten and OnHubChanged isn't called, then the change is raised by hand.
		_selectedHub = Hubs.FirstOrDefault(h => h.StationId == previous)
			?? Hubs.FirstOrDefault(h => h.StationId == Settings.DefaultHubStationId)
			?? Hubs.FirstOrDefault();
		OnPropertyChanged(nameof(SelectedHub));
	}

	public virtual Task ActivateAsync() => Task.CompletedTask;
}
