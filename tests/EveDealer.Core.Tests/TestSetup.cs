/*
 * Points the program's data root at a per-process temp folder before any test runs and deletes it
 * at exit. Parallelization is off because tests share environment variables and that folder.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EveDealer.Core.Tests;

internal static class TestSetup
{
    /// <summary>全部测试数据放在临时目录下，程序的数据根（AppPaths.Root）随 XDG_DATA_HOME 指过去。</summary>
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), $"eve-dealer-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(DataRoot, recursive: true); } catch (IOException) { }
        };
    }
}
