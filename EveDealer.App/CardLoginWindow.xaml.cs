using System.Windows;
using EveDealer.Core.Licensing;

namespace EveDealer.App;

/// <summary>卡号登录窗口：调用厂商的卡安全 DLL 校验卡号，成功才关闭并返回 true。</summary>
public partial class CardLoginWindow : Window
{
    public CardLoginWindow()
    {
        InitializeComponent();
        var info = CardDll.Detect();
        DllText.Text = info.Exists
            ? $"卡安全 DLL：{info.ArchitectureText}，{info.CallModeText}"
            : $"未找到卡安全 DLL（{CardDll.FileName}），无法登录。";
        CardBox.Focus();
    }

    /// <summary>登录成功的卡号。</summary>
    public string CardUser { get; private set; } = string.Empty;

    private void OnLogin(object sender, RoutedEventArgs e)
    {
        var result = CardDll.Login(CardBox.Text);
        MessageText.Text = result.Message;
        if (!result.Success) return;
        CardUser = CardBox.Text.Trim();
        DialogResult = true;
    }
}
