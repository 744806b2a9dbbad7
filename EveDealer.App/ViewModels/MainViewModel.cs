/*
 * Coordinates the main window: it holds the feature modules, tracks the selected server and
 * character, loads or downloads static data, syncs localized item names, runs the SSO login,
 * clears the market cache and drives the status bar and toast. The constructor only wires state
 * and events; Start begins data loading, a self-check and activation of the first module. Static
 * data setup and the name sync share IsInitializing as a mutual lock and both report into the same
 * banner, progress and busy fields. A pending PKCE session links the browser-callback login with
 * the pasted-URL login, so either can finish one sign-in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EveDealer.App.Infrastructure;
using EveDealer.Core;
using EveDealer.Core.Esi;
using EveDealer.Core.Esi.Auth;
using EveDealer.Core.Sde;
using EveDealer.Core.Services;
using EveDealer.Core.Util;

namespace EveDealer.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly EveDealerContext _context;
    private readonly Window _window;
    /// <summary>
    /// Ticks on the UI dispatcher every two seconds to re-raise the status texts, so values read
    /// from EsiStats and the active module refresh without events from them.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private EsiServerProfile _selectedServer;
    private CharacterToken? _selectedCharacter;
    private int _selectedModuleIndex;
    private string _statusMessage = "就绪";
    private string _busyText = string.Empty;
    private bool _isBusy;
    private bool _isInitializing;
    private string _dataBannerText = string.Empty;
    private bool _showDataBanner;
    private bool _showManualLogin;
    private string _manualRedirectUrl = string.Empty;
    private double _initProgress;
    private string _refreshButtonText = "刷新缓存";
    /// <summary>
    /// Created by LoginAsync and consumed by CompleteManualLoginAsync; being non-null is what
    /// enables CompleteManualLoginCommand.
    /// </summary>
    private PkceSession? _pendingSession;
    /// <summary>
    /// Each source below is disposed and replaced at the start of its run, so a cancel only reaches
    /// the run that is current.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    private CancellationTokenSource? _initCts;
    private CancellationTokenSource? _namesCts;
    private bool _showToast;
    private string _toastText = string.Empty;
    /// <summary>
    /// Incremented per toast so that only the newest toast's timer may hide the overlay.
    /// </summary>
    private int _toastGeneration;

    public MainViewModel(EveDealerContext context, Window window)
    {
        _context = context;
        _window = window;
        _selectedServer = context.Profile;
        Logs = new LogSink();
        Query = new QueryViewModel(context);
        Valuation = new ValuationViewModel(context);
        Trade = new TradeViewModel(context);
        Manufacturing = new ManufacturingViewModel(context);
        Planetary = new PlanetaryViewModel(context);
        Assets = new AssetsViewModel(context);
        Loyalty = new LoyaltyViewModel(context);
        SettingsVm = new SettingsViewModel(context);
        // The order here is relied on elsewhere: index 1 is Valuation (SendToValuation) and the
        // last index is SettingsVm (LoginAsync without a client_id).
        Modules = [Query, Valuation, Trade, Manufacturing, Planetary, Assets, Loyalty, SettingsVm];

        foreach (var server in EsiServerProfile.All)
        {
            Servers.Add(server);
        }

        // Every module learns the starting server before the character list is loaded, matching
        // the order OnContextChanged uses on later switches.
        foreach (var module in Modules)
        {
            module.OnServerChanged();
        }

        RefreshCharacters();
        UpdateTitle();
        UpdateStatusBar();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => UpdateStatusBar();
        _timer.Start();

        // Subscribed only after the first refresh, so the constructor's own setup raises no
        // handler calls.
        context.Changed += OnContextChanged;
        context.CharacterChanged += _ => RefreshCharacters();
    }

    public IReadOnlyList<ModuleViewModel> Modules { get; }
    public QueryViewModel Query { get; }
    public ValuationViewModel Valuation { get; }
    public TradeViewModel Trade { get; }
    public ManufacturingViewModel Manufacturing { get; }
    public PlanetaryViewModel Planetary { get; }
    public AssetsViewModel Assets { get; }
    public LoyaltyViewModel Loyalty { get; }
    public SettingsViewModel SettingsVm { get; }
    public LogSink Logs { get; }
    public ObservableCollection<EsiServerProfile> Servers { get; } = new();
    public ObservableCollection<CharacterToken> Characters { get; } = new();

    public EsiServerProfile SelectedServer
    {
        get => _selectedServer;
        set
        {
            // A null value is ignored, and SetProperty returning false means the value was equal,
            // so no switch happens.
            if (value is null || !SetProperty(ref _selectedServer, value))
            {
                return;
            }

            // The field is then replaced by whatever profile the context holds after the switch,
            // and the change is raised again so the bound selector shows that instance.
            _context.SwitchServer(value.Id);
            _selectedServer = _context.Profile;
            OnPropertyChanged(nameof(SelectedServer));
        }
    }

    public CharacterToken? SelectedCharacter
    {
        get => _selectedCharacter;
        set
        {
            if (!SetProperty(ref _selectedCharacter, value))
            {
                return;
            }

            // Clearing the selection does not deactivate anything in the SSO service; only a
            // non-null token is activated, with persist set to false.
            if (value != null)
            {
                _context.Sso.Activate(value, persist: false);
            }

            UpdateTitle();
            UpdateStatusBar();
        }
    }

    public int SelectedModuleIndex
    {
        get => _selectedModuleIndex;
        set
        {
            if (!SetProperty(ref _selectedModuleIndex, value))
            {
                return;
            }

            // An index outside the list, such as -1 for no selection, skips activation but still
            // refreshes the status bar; ActivateAsync is not awaited, so the setter returns before
            // the module finishes.
            if (value >= 0 && value < Modules.Count)
            {
                var module = Modules[value];
                module.ActivateAsync();
                StatusMessage = $"{module.Title}：{module.Description}";
            }

            UpdateStatusBar();
        }
    }

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public string BusyText { get => _busyText; private set => SetProperty(ref _busyText, value); }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    /// <summary>
    /// Both init commands depend on this flag, so their CanExecute is re-raised only when the value
    /// really changes.
    /// </summary>
    public bool IsInitializing { get => _isInitializing; private set { if (SetProperty(ref _isInitializing, value)) { InitializeDataCommand.RaiseCanExecuteChanged(); CancelInitCommand.RaiseCanExecuteChanged(); } } }
    public double InitProgress { get => _initProgress; private set => SetProperty(ref _initProgress, value); }
    public string DataBannerText { get => _dataBannerText; private set => SetProperty(ref _dataBannerText, value); }
    public bool ShowDataBanner { get => _showDataBanner; private set => SetProperty(ref _showDataBanner, value); }
    public string RefreshButtonText { get => _refreshButtonText; private set => SetProperty(ref _refreshButtonText, value); }
    public bool ShowToast { get => _showToast; private set => SetProperty(ref _showToast, value); }
    public string ToastText { get => _toastText; private set => SetProperty(ref _toastText, value); }
    public string ManualRedirectUrl { get => _manualRedirectUrl; set => SetProperty(ref _manualRedirectUrl, value); }
    public bool ShowManualLogin { get => _showManualLogin; set => SetProperty(ref _showManualLogin, value); }

    public string ServerText => _context.Profile.DisplayName;
    public string CharacterText => _context.CurrentCharacter is { } c ? $"{c.CharacterName}（{c.CharacterId}）" : "未登录";
    private string? _cardUser;

    /// <summary>
    /// A null or empty card user falls back to the not-logged-in text.
    /// </summary>
    public string CardUserText => !string.IsNullOrEmpty(_cardUser) ? _cardUser : "未登录";

    public void SetCardUser(string user)
    {
        _cardUser = user;
        OnPropertyChanged(nameof(CardUserText));
    }

    private RelayCommand? _switchAccountCommand;

    // 头部「切换账号」的执行委托，由外部订阅。
    public event Action? SwitchAccountRequested;

    /// <summary>
    /// Created on first access; with no subscriber to the event the command does nothing.
    /// </summary>
    public RelayCommand SwitchAccountCommand => _switchAccountCommand ??= new RelayCommand(() => SwitchAccountRequested?.Invoke());

    public string DataText => !_context.Sde.IsReady ? "静态数据未初始化" : $"静态数据 {_context.Sde.Data.Types.Count:N0} 物品";
    public string ErrorBudgetText => $"ESI 错误预算 {EsiStats.ErrorLimitRemain}";
    public string TitleText => $"EVE Dealer  ·  {_context.Profile.DisplayName}" +
                               (_context.CurrentCharacter is { } c ? $"  ·  {c.CharacterName}" : string.Empty);

    /// <summary>
    /// Each command is created lazily on first read and then cached in its field;
    /// InitializeDataCommand always forces a fresh download, unlike the automatic start-up run.
    /// </summary>
    public AsyncRelayCommand LoginCommand => _loginCommand ??= new AsyncRelayCommand(LoginAsync);
    public RelayCommand LogoutCommand => _logoutCommand ??= new RelayCommand(Logout, () => _context.IsLoggedIn);
    public AsyncRelayCommand CompleteManualLoginCommand => _manualLoginCommand ??= new AsyncRelayCommand(CompleteManualLoginAsync, () => _pendingSession != null);
    public AsyncRelayCommand InitializeDataCommand => _initCommand ??= new AsyncRelayCommand(() => InitializeDataAsync(forceDownload: true), () => !IsInitializing);
    public RelayCommand CancelInitCommand => _cancelInitCommand ??= new RelayCommand(CancelInit, () => IsInitializing);
    public RelayCommand OpenDataFolderCommand => _openFolderCommand ??= new RelayCommand(() => SettingsVm.OpenDataFolderCommand.Execute(null));
    public AsyncRelayCommand RefreshCommand => _refreshCommand ??= new AsyncRelayCommand(RefreshCacheAsync, () => !IsInitializing);

    private RelayCommand? _openFolderCommand;
    private AsyncRelayCommand? _refreshCommand;
    private RelayCommand? _cancelInitCommand;
    private AsyncRelayCommand? _initCommand;
    private AsyncRelayCommand? _manualLoginCommand;
    private RelayCommand? _logoutCommand;
    private AsyncRelayCommand? _loginCommand;

    /// <summary>
    /// When a cached SDE loads, the banner stays hidden and only the name sync may run; otherwise
    /// initialization starts without forcing a download. The self-check runs alongside either path.
    /// </summary>
    public void Start()
    {
        StatusMessage = $"已连接 {_context.Profile.DisplayName}";
        if (_context.TryLoadCachedSde())
        {
            ShowDataBanner = false;
            EveLog.Info("静态数据已从本地缓存载入，无需联网初始化。");
            OnPropertyChanged(nameof(DataText));
            // 若还没有本地化物品名，自动同步一次。
            AutoSyncNamesIfNeededAsync();
        }
        else
        {
            DataBannerText = "首次使用需要初始化静态数据：将从 Fuzzwork 镜像下载约 3.4MB 的物品/蓝图/精炼数据（仅此一次）。";
            ShowDataBanner = true;
            EveLog.Info("未找到静态数据缓存，开始自动初始化。");
            _ = InitializeDataAsync(forceDownload: false);
        }

        _ = DiagnoseAsync();

        // ElementAtOrDefault yields null for an out-of-range index, so no module is activated
        // then.
        var active = Modules.ElementAtOrDefault(SelectedModuleIndex);
        active?.ActivateAsync();
    }

    /// <summary>
    /// Runs only for a default language starting with "zh" in any letter case, such as "zh-CN", and
    /// only while the catalog has no localized names.
    /// </summary>
    private async Task AutoSyncNamesIfNeededAsync()
    {
        if (!_context.Profile.DefaultLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_context.Catalog.HasLocalizedNames)
        {
            return;
        }

        // 稍等一下等静态数据载入完成再开始。
        await Task.Delay(1500).ConfigureAwait(true);
        await SyncNamesInternalAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Started without awaiting, so every exception is caught and logged here; when issues exist,
    /// all are logged and only the first is shown in the status bar.
    /// </summary>
    private async Task DiagnoseAsync()
    {
        try
        {
            var issues = await _context.DiagnoseAsync().ConfigureAwait(true);
            if (issues.Count > 0)
            {
                foreach (var issue in issues)
                {
                    EveLog.Warn("自检：" + issue);
                }

                StatusMessage = issues[0];
            }
        }
        catch (Exception ex)
        {
            EveLog.Warn("自检失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns at once while either the SDE load or a name sync holds IsInitializing. A rebuild is
    /// forced whenever the SDE is not ready yet, and forceDownload is true from the command and
    /// false from Start.
    /// </summary>
    private async Task InitializeDataAsync(bool forceDownload)
    {
        if (IsInitializing)
        {
            return;
        }

        _initCts?.Dispose();
        _initCts = new CancellationTokenSource();
        IsInitializing = true;
        InitProgress = 0;
        BusyText = "正在初始化静态数据…";
        ShowDataBanner = true;

        try
        {
            // Progress<T> is created on the UI thread, so its callbacks are posted back there and
            // may set bound properties directly.
            var progress = new Progress<SdeProgress>(p =>
            {
                InitProgress = p.Percent;
                DataBannerText = p.Text;
                BusyText = p.Text;
            });
            await _context.Sde.EnsureAsync(progress, forceRebuild: !_context.Sde.IsReady, forceDownload: forceDownload, _initCts.Token).ConfigureAwait(true);
            // The catalog index is dropped so later lookups are built from the data just loaded.
            _context.Catalog.InvalidateIndex();
            OnPropertyChanged(nameof(DataText));
            SettingsVm.RefreshStatus();
            EveLog.Info("静态数据初始化完成。");

            // 中文客户端：若还没有本地化物品名，从本服务器 ESI 同步一次。
            if (_context.Profile.DefaultLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                && !_context.Catalog.HasLocalizedNames)
            {
                // The load itself is done; the names sync sets IsInitializing again for its own run.
                IsInitializing = false;
                // The sync catches its own cancellation and failures, so either way control comes
                // back here and goes on to hide the banner.
                await SyncNamesInternalAsync().ConfigureAwait(true);
            }

            ShowDataBanner = false;
            StatusMessage = "静态数据已就绪，6 个数据模块可以使用了。";
        }
        catch (OperationCanceledException)
        {
            DataBannerText = "初始化已取消。可以稍后点击「初始化静态数据」重试。";
            StatusMessage = "静态数据初始化已取消。";
        }
        catch (Exception ex)
        {
            DataBannerText = "初始化失败：" + ex.Message + "　（可点击「重试」或到设置页更换 SDE 镜像）";
            StatusMessage = "静态数据初始化失败。";
            EveLog.Error("静态数据初始化失败", ex);
        }
        finally
        {
            IsInitializing = false;
            BusyText = string.Empty;
            InitProgress = 0;
        }
    }

    /// <summary>
    /// The IsInitializing guard keeps this from overlapping the SDE load or another sync; setting
    /// it true also lets CancelInitCommand reach this run through _namesCts. Failures are only
    /// logged as warnings and the banner is hidden.
    /// </summary>
    private async Task SyncNamesInternalAsync()
    {
        if (IsInitializing)
        {
            return;
        }

        _namesCts?.Dispose();
        _namesCts = new CancellationTokenSource();
        // The token is read once here, so a later replacement of _namesCts cannot change which
        // token this run watches.
        var token = _namesCts.Token;
        try
        {
            IsInitializing = true;
            var progress = new Progress<TypeSyncProgress>(p =>
            {
                InitProgress = p.Percent;
                DataBannerText = $"正在同步中文物品名：{p.Stage} {p.Done}/{p.Total}（一次性操作）";
                BusyText = DataBannerText;
            });
            ShowDataBanner = true;
            // This starting text is replaced by the first progress report, which shows stage and
            // done/total counts.
            DataBannerText = "正在从 ESI 同步「" + _context.Profile.DisplayName + "」的中文物品名…";
            var count = await _context.Catalog.SyncLocalizedNamesAsync(progress, token).ConfigureAwait(true);
            EveLog.Info($"{_context.Profile.DisplayName} 中文物品名同步完成，共 {count:N0} 条。");
            StatusMessage = $"已同步 {count:N0} 条物品名称，现在可以用中文搜索物品了。";
            SettingsVm.RefreshStatus();
            ShowDataBanner = false;
        }
        catch (OperationCanceledException)
        {
            ShowDataBanner = false;
        }
        catch (Exception ex)
        {
            ShowDataBanner = false;
            EveLog.Warn("中文物品名同步失败（不影响其它功能）：" + ex.Message);
        }
        finally
        {
            IsInitializing = false;
            BusyText = string.Empty;
            InitProgress = 0;
        }
    }

    /// <summary>
    /// Cancels whichever of the two runs is active; any exception thrown by Cancel, such as one
    /// from a registered callback, is swallowed.
    /// </summary>
    private void CancelInit()
    {
        try
        {
            _initCts?.Cancel();
            _namesCts?.Cancel();
            StatusMessage = "正在取消…";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Without a client_id a setup dialog is shown and the view jumps to the settings module. The
    /// client_id check comes before the IsBusy guard, which stops a second concurrent login.
    /// </summary>
    private async Task LoginAsync()
    {
        var settings = _context.Settings;
        if (string.IsNullOrWhiteSpace(settings.CurrentClientId))
        {
            var profile = _context.Profile;
            MessageBox.Show(
                $"还没有配置 {profile.DisplayName} 的 SSO client_id。\n\n" +
                $"请到 {profile.RegisterUrl} 注册一个应用：\n" +
                $"  · 回调地址填 {settings.CallbackUrl}（必须完全一致）\n" +
                $"  · 权限勾选程序需要的 ESI scope（设置页有完整清单）\n\n" +
                "然后把 client_id 填到「设置」页。",
                "需要先配置 client_id",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            SelectedModuleIndex = Modules.Count - 1;
            return;
        }

        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        // The manual panel and the pending session are set up before the browser wait begins, so
        // pasting a URL can finish the login while that wait is still running.
        ShowManualLogin = true;
        ManualRedirectUrl = string.Empty;
        _loginCts?.Dispose();
        _loginCts = new CancellationTokenSource();
        _pendingSession = _context.Sso.Begin(EsiScopes.Default);
        CompleteManualLoginCommand.RaiseCanExecuteChanged();
        var timedOut = false;
        try
        {
            StatusMessage = "正在打开浏览器进行授权…";
            BusyText = "等待浏览器授权…";
            // Waits up to five minutes for the local callback and forwards each progress message
            // to the status bar.
            var token = await _context.Sso.LoginWithLocalCallbackAsync(
                _pendingSession,
                TimeSpan.FromMinutes(5),
                msg => StatusMessage = msg,
                _loginCts.Token).ConfigureAwait(true);
            OnLoginSucceeded(token);
        }
        catch (TimeoutException)
        {
            timedOut = true;
            StatusMessage = "等待授权超时。可以重新登录，或把浏览器地址栏里的完整回调 URL 粘贴到下方手动完成。";
            EveLog.Warn(StatusMessage);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusMessage = "授权失败：" + ex.Message;
            EveLog.Error("SSO 授权失败", ex);
            MessageBox.Show(ex.Message, "授权失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
            BusyText = string.Empty;
            // After a timeout the session stays, so the pasted redirect URL can still complete it;
            // otherwise it lives only while this method awaits.
            if (!timedOut) _pendingSession = null;
            CompleteManualLoginCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Needs both the session from LoginAsync and a non-empty URL; the URL is trimmed before use.
    /// On failure the session is kept, so the user can paste again.
    /// </summary>
    private async Task CompleteManualLoginAsync()
    {
        if (_pendingSession is null)
        {
            StatusMessage = "请先点击「登录角色」打开授权页面，再把回调 URL 粘贴到这里。";
            return;
        }

        if (string.IsNullOrWhiteSpace(ManualRedirectUrl))
        {
            StatusMessage = "请把浏览器地址栏里的完整 URL 粘贴进来。";
            return;
        }

        try
        {
            BusyText = "正在用粘贴的 URL 完成授权…";
            var token = await _context.Sso.LoginWithPastedUrlAsync(ManualRedirectUrl.Trim(), _pendingSession).ConfigureAwait(true);
            OnLoginSucceeded(token);
            // Once the pasted URL succeeds, the browser wait is cancelled. LoginAsync then ends
            // through its silent OperationCanceledException branch, and its finally clears IsBusy.
            // The used session is dropped here, as LoginAsync keeps it after a timeout.
            _loginCts?.Cancel();
            _pendingSession = null;
            CompleteManualLoginCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            StatusMessage = "手动完成授权失败：" + ex.Message;
            EveLog.Error("手动完成授权失败", ex);
        }
        finally
        {
            BusyText = string.Empty;
        }
    }

    /// <summary>
    /// Selecting the new token by CharacterId goes through the SelectedCharacter setter, which
    /// activates it in the SSO service when it differs from the current selection.
    /// </summary>
    private void OnLoginSucceeded(CharacterToken token)
    {
        StatusMessage = $"已登录：{token.CharacterName}（{token.Scopes.Count} 项权限）";
        EveLog.Info($"角色登录成功：{token}");
        ManualRedirectUrl = string.Empty;
        ShowManualLogin = false;
        RefreshCharacters();
        SelectedCharacter = Characters.FirstOrDefault(c => c.CharacterId == token.CharacterId);
        OnPropertyChanged(nameof(CharacterText));
        OnPropertyChanged(nameof(TitleText));
        LogoutCommand.RaiseCanExecuteChanged();
        _window.Title = TitleText;
    }

    /// <summary>
    /// The confirmation and the token revoke apply only when a character is current; with none, the
    /// list and title are still refreshed and the logout message is shown.
    /// </summary>
    private void Logout()
    {
        var current = _context.CurrentCharacter;
        if (current != null)
        {
            if (MessageBox.Show($"确定要退出 {current.CharacterName} 吗？\n\n本地保存的该角色令牌会被删除。", "退出登录", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            _context.Sso.Revoke(current);
            EveLog.Info($"已退出 {current.CharacterName}。");
        }

        RefreshCharacters();
        OnPropertyChanged(nameof(CharacterText));
        OnPropertyChanged(nameof(TitleText));
        LogoutCommand.RaiseCanExecuteChanged();
        _window.Title = TitleText;
        StatusMessage = "已退出登录。";
    }

    /// <summary>
    /// The backing field is set directly, so rebuilding the list does not call Sso.Activate. The
    /// context's current character is matched by id, otherwise the first token is chosen, or null
    /// for an empty list.
    /// </summary>
    private void RefreshCharacters()
    {
        Characters.Clear();
        foreach (var token in _context.Characters)
        {
            Characters.Add(token);
        }

        _selectedCharacter = _context.CurrentCharacter is { } current
            ? Characters.FirstOrDefault(c => c.CharacterId == current.CharacterId)
            : Characters.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedCharacter));
        UpdateTitle();

        foreach (var module in Modules)
        {
            module.OnCharacterChanged();
        }

        LogoutCommand.RaiseCanExecuteChanged();
    }

    private void UpdateTitle()
    {
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(CharacterText));
        OnPropertyChanged(nameof(DataText));
        // The window is only read here, and its title is set from the same TitleText that was just
        // raised.
        if (_window is not null)
        {
            _window.Title = TitleText;
        }
    }

    /// <summary>
    /// Handler for the context's Changed event: modules learn the new server before
    /// RefreshCharacters reloads tokens and notifies them of the character change.
    /// </summary>
    private void OnContextChanged()
    {
        OnPropertyChanged(nameof(ServerText));
        OnPropertyChanged(nameof(TitleText));
        foreach (var module in Modules)
        {
            module.OnServerChanged();
        }

        RefreshCharacters();
        SettingsVm.RefreshStatus();
        UpdateStatusBar();
        _window.Title = TitleText;
        AutoSyncNamesForCurrentServerAsync();
    }

    // 切换服务器时，如果新服务器的物品名缺失，也补上一次中文名同步，
    // 用户不必手动点「同步物品名」。
    private async Task AutoSyncNamesForCurrentServerAsync()
    {
        if (!_context.Profile.DefaultLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_context.Catalog.HasLocalizedNames)
        {
            return;
        }

        // 等切换服务器那一批事件跑完再同步。
        await Task.Delay(1200).ConfigureAwait(true);
        // Checked again after the wait because another sync or the SDE load may have started, or
        // names may have arrived, in the meantime.
        if (_context.Catalog.HasLocalizedNames || IsInitializing)
        {
            return;
        }

        EveLog.Info(_context.Profile.DisplayName + " 还没有本地化物品名，开始自动同步。");
        await SyncNamesInternalAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Setting the index to 1 activates Valuation and writes its description to the status bar,
    /// which the next line then replaces.
    /// </summary>
    public void SendToValuation(int typeId, string name, long quantity)
    {
        Valuation.AddExternal(typeId, name, quantity);
        SelectedModuleIndex = 1;
        StatusMessage = $"已把 {name} × {Fmt.Int(quantity)} 加入估价清单。";
    }

    // 清空行情缓存后，顺手把当前正在看的模块重新取一遍价。
    private async Task RefreshCacheAsync()
    {
        // ClearEsiCache runs on the thread pool and returns the number of bytes freed; only the
        // active module is asked to reload, and its result tells whether prices were fetched
        // again.
        RefreshButtonText = "刷新中…";
        try
        {
            long freed = await Task.Run(() => _context.ClearEsiCache()).ConfigureAwait(true);
            SettingsVm.RefreshStatus();
            var freedText = FormatBytes(freed);

            var module = Modules.ElementAtOrDefault(SelectedModuleIndex);
            bool refreshed;
            try
            {
                // With no active module, refreshed is false and no reload is attempted.
                refreshed = module != null && await module.ReloadAfterCacheClearAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                EveLog.Error("清缓存后重新加载失败", ex);
                StatusMessage = "已清空行情缓存（释放 " + freedText + "），但重新获取失败：" + ex.Message;
                ShowToastAsync("⚠ 行情缓存已清空（释放 " + freedText + "），但重新获取失败：" + ex.Message, 6);
                return;
            }

            if (refreshed)
            {
                StatusMessage = "缓存已刷新（释放 " + freedText + "），已按最新数据重新取价。若数字看起来没变，说明 ESI 上的挂单本身没有变化。";
                ShowToastAsync("✔ 行情缓存已清空（释放 " + freedText + "），并已重新向 ESI 取价。", 4);
            }
            else
            {
                StatusMessage = "已清空行情缓存（释放 " + freedText + "）。需要最新价格时重新查询/计算即可。";
                ShowToastAsync("✔ 行情缓存已清空（释放 " + freedText + "）。", 4);
            }
        }
        finally
        {
            // Runs on every exit, including the early return after a failed reload, so the button
            // label is always restored.
            RefreshButtonText = "刷新缓存";
        }
    }

    /// <summary>
    /// Values at or above 1 MiB get two decimals and at or above 1 KiB one decimal, e.g. 3,670,016
    /// gives "3.50 MB", 1536 gives "1.5 KB", and 512 stays a plain byte count.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double kb = 1024, mb = 1024 * 1024;
        if (bytes >= mb) return $"{bytes / 1024d / 1024d:0.00} MB";
        if (bytes >= kb) return $"{bytes / 1024d:0.0} KB";
        return $"{bytes} 字节";
    }

    // 非阻塞提示：状态栏的字太小且离按钮远，短暂出现在底部的浮层更容易被看见，几秒后自动消失
    private async Task ShowToastAsync(string text, int seconds = 4)
    {
        // Example: toast A (generation 1, 4 s) and then toast B (generation 2) two seconds later;
        // when A's delay ends, 1 differs from 2, so B stays until its own delay ends.
        int generation = ++_toastGeneration;
        ToastText = text;
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(true);
        if (generation == _toastGeneration)
        {
            ShowToast = false;
        }
    }

    private void UpdateStatusBar()
    {
        OnPropertyChanged(nameof(ErrorBudgetText));
        OnPropertyChanged(nameof(DataText));
        OnPropertyChanged(nameof(ServerText));
        OnPropertyChanged(nameof(CharacterText));
        // While initialization runs, BusyText carries its progress and is left alone; otherwise it
        // shows the active module's Status when that module is busy and is empty in every other
        // case.
        if (!IsInitializing)
        {
            var module = Modules.ElementAtOrDefault(SelectedModuleIndex);
            BusyText = module is { IsBusy: true } ? module.Status : string.Empty;
        }
    }
}
