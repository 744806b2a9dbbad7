using System.Windows;

namespace EveDealer.App;

/// <summary>主窗口；DataContext 为 MainViewModel（由 App 设置）。</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
