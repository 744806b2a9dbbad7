namespace EveDealer.Core.Licensing;

/// <summary>卡安全 DLL 的架构。</summary>
public enum CardDllArchitecture
{
    Unknown,
    X86,
    X64,
    Arm64
}

/// <summary>
/// Ok always records RawCode 1, while Fail records 0 unless a raw code is passed.
/// </summary>
public sealed record CardLoginResult(bool Success, string Message, int RawCode)
{
    public static CardLoginResult Ok(string message = "登录成功") => new(true, message, 1);
    public static CardLoginResult Fail(string message, int raw = 0) => new(false, message, raw);
}

/// <summary>卡安全 DLL 的检测信息（供设置界面显示）。</summary>
public sealed record CardDllInfo(string Path, CardDllArchitecture Architecture, bool Exists)
{
    public bool Usable => Exists && Architecture != CardDllArchitecture.Unknown;
    public string ArchitectureText => Architecture switch
    {
        CardDllArchitecture.X86 => "x86 (32 位)",
        CardDllArchitecture.X64 => "x64 (64 位)",
        CardDllArchitecture.Arm64 => "ARM64",
        _ => "未知"
    };

    /// <summary>
    /// Direct in-process calls need the DLL and process bitness to match. A 32-bit DLL in a 64-bit
    /// process goes through the bridge, and ARM64, or x64 in a 32-bit process, is reported
    /// unsupported.
    /// </summary>
    public string CallModeText
    {
        get
        {
            if (!Usable) return "不可用";
            if (Architecture == CardDllArchitecture.X64 && Environment.Is64BitProcess)
                return "进程内直调";
            if (Architecture == CardDllArchitecture.X86 && !Environment.Is64BitProcess)
                return "进程内直调";
            if (Architecture == CardDllArchitecture.X86 && Environment.Is64BitProcess)
                return "经 CradBridge32 桥接";
            return "不支持的组合";
        }
    }
}
