/*
 * Decides whether a vendor card DLL in the program directory can be used, then logs a card number
 * in through it. Detect checks the file exists and reads the Machine field of its PE header to
 * find the architecture. CardDllInfo compares that architecture with the current process bitness
 * to pick a call mode. Login runs Detect again on every call and loads the DLL only when the call
 * mode is a direct in-process call. It then invokes the CardLogin export and maps the returned
 * code to a CardLoginResult.
 */
using System.Runtime.InteropServices;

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

/// <summary>
/// 卡安全 DLL（厂商提供，不随程序发布）的检测与登录调用。
/// DLL 放在程序目录下；缺少或不可用时一律拒绝登录。
/// </summary>
public static class CardDll
{
    /// <summary>厂商 DLL 的文件名。</summary>
    public const string FileName = "CardSafe.dll";

    /// <summary>DLL 的登录导出函数名：int CardLogin(const char* card)，返回 1 为成功。</summary>
    public const string LoginExport = "CardLogin";

    /// <summary>
    /// The delegate must match the export's signature. The string is marshalled as an ANSI,
    /// null-terminated char*, and StdCall must agree with how the export was built, or 32-bit calls
    /// will misbehave.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int LoginFunction([MarshalAs(UnmanagedType.LPStr)] string card);

    /// <summary>检测程序目录下的厂商 DLL，从 PE 头的 Machine 字段读出架构。</summary>
    public static CardDllInfo Detect() => Detect(Path.Combine(AppContext.BaseDirectory, FileName));

    internal static CardDllInfo Detect(string path)
    {
        // A missing file is reported as Unknown with Exists false, so Usable is false without the
        // file ever being opened.
        if (!File.Exists(path)) return new CardDllInfo(path, CardDllArchitecture.Unknown, false);
        return new CardDllInfo(path, ReadArchitecture(path), true);
    }

    private static CardDllArchitecture ReadArchitecture(string path)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (reader.ReadUInt16() != 0x5A4D) return CardDllArchitecture.Unknown; // "MZ"
            // Offset 0x3C of the DOS header holds the file offset of the PE header.
            reader.BaseStream.Position = 0x3C;
            reader.BaseStream.Position = reader.ReadInt32();
            if (reader.ReadUInt32() != 0x00004550) return CardDllArchitecture.Unknown; // "PE\0\0"
            // The two-byte Machine field comes straight after the four-byte PE signature.
            return reader.ReadUInt16() switch
            {
                0x014C => CardDllArchitecture.X86,
                0x8664 => CardDllArchitecture.X64,
                0xAA64 => CardDllArchitecture.Arm64,
                _ => CardDllArchitecture.Unknown,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return CardDllArchitecture.Unknown;
        }
    }

    /// <summary>用卡号登录：空卡号、DLL 缺失或不可用、非进程内直调时都失败；否则以 DLL 返回码为准（1 为成功）。</summary>
    public static CardLoginResult Login(string? card)
    {
        // Blank or whitespace-only input fails before the DLL is touched.
        if (string.IsNullOrWhiteSpace(card)) return CardLoginResult.Fail("请输入卡号。");
        // Detection is repeated on each login, so a DLL that was added or replaced takes effect on
        // the next call.
        var info = Detect();
        if (!info.Exists) return CardLoginResult.Fail($"未找到卡安全 DLL：{info.Path}");
        if (!info.Usable) return CardLoginResult.Fail($"卡安全 DLL 无法识别（架构{info.ArchitectureText}）：{info.Path}");
        // This compares against the exact direct-call text returned by CallModeText, so changing
        // that string also changes this check.
        if (info.CallModeText != "进程内直调")
            return CardLoginResult.Fail($"卡安全 DLL 为 {info.ArchitectureText}，当前调用方式不可用：{info.CallModeText}");

        if (!NativeLibrary.TryLoad(info.Path, out var handle))
            return CardLoginResult.Fail($"无法加载卡安全 DLL：{info.Path}");
        if (!NativeLibrary.TryGetExport(handle, LoginExport, out var export))
            return CardLoginResult.Fail($"卡安全 DLL 缺少登录函数 {LoginExport}。");

        // The card is trimmed first, so " 1234 " is passed as "1234".
        var code = Marshal.GetDelegateForFunctionPointer<LoginFunction>(export)(card.Trim());
        // Any code other than 1 fails and is kept as RawCode; for example, 0 gives Fail with raw
        // code 0.
        return code == 1 ? CardLoginResult.Ok() : CardLoginResult.Fail($"卡号登录失败（返回码 {code}）。", code);
    }
}
