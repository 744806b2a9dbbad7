using System.Collections.ObjectModel;
using System.Windows;
using EveDealer.Core.Util;

namespace EveDealer.App.Infrastructure;

/// <summary>日志面板的数据源：在 UI 线程上收集 EveLog 的每一行（最多保留 500 行）。</summary>
public sealed class LogSink
{
    public ObservableCollection<string> Lines { get; } = new();

    public LogSink()
    {
        EveLog.Message += (_, line) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Lines.Add(line);
            if (Lines.Count > 500) Lines.RemoveAt(0);
        });
    }
}
