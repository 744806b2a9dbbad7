using System.Windows;
using EveDealer.App.ViewModels;
using EveDealer.Core;
using EveDealer.Core.Config;
using EveDealer.Core.Util;

namespace EveDealer.App;

/// <summary>程序启动：先过卡号登录，成功后才读设置、建上下文并打开主窗口。</summary>
public partial class App : Application
{
    public EveDealerContext? Context { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var login = new CardLoginWindow();
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        Context = new EveDealerContext(AppSettings.Load());
        var window = new MainWindow();
        var viewModel = new MainViewModel(Context, window);
        window.DataContext = viewModel;
        viewModel.SetCardUser(login.CardUser);
        viewModel.SwitchAccountRequested += () =>
        {
            var again = new CardLoginWindow { Owner = window };
            if (again.ShowDialog() == true) viewModel.SetCardUser(again.CardUser);
        };
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        viewModel.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Context is not null)
        {
            try { Context.SaveSettings(); }
            catch (Exception ex) { EveLog.Error("退出时保存设置失败", ex); }
            Context.Dispose();
        }
        base.OnExit(e);
    }
}
