/*
 * Tests the card licence wrapper: blank and failed logins, and reading a DLL's CPU architecture
 * from hand-built PE headers.
 */
using EveDealer.Core.Licensing;

namespace EveDealer.Core.Tests;

public class CardLicenceTests
{
    [Fact]
    public void LoginIsRefusedForABlankCardAndWithoutTheVendorDll()
    {
        Assert.Equal("请输入卡号。", CardDll.Login("  ").Message);

        // The test expects no vendor DLL to be found, so login reports failure with a not-found
        // message.
        var result = CardDll.Login("CARD-0001");
        Assert.False(result.Success);
        Assert.StartsWith("未找到卡安全 DLL", result.Message);
        Assert.Equal("不可用", CardDll.Detect().CallModeText);
    }

    [Fact]
    public void DetectReadsTheArchitectureFromThePeHeader()
    {
        var path = Path.Combine(TestSetup.DataRoot, "card", CardDll.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Builds a minimal PE stub. It puts "MZ" at 0, e_lfanew at 0x3C pointing to 0x80, the PE
        // signature there, and the COFF Machine field at 0x84, right after that four-byte
        // signature.
        CardDllArchitecture Detect(int machine)
        {
            var bytes = new byte[0x100];
            "MZ"u8.CopyTo(bytes);
            BitConverter.GetBytes(0x80).CopyTo(bytes, 0x3C);
            "PE\0\0"u8.CopyTo(bytes.AsSpan(0x80));
            BitConverter.GetBytes((ushort)machine).CopyTo(bytes, 0x84);
            File.WriteAllBytes(path, bytes);
            return CardDll.Detect(path).Architecture;
        }

        Assert.Equal(CardDllArchitecture.X86, Detect(0x014C));
        Assert.Equal(CardDllArchitecture.X64, Detect(0x8664));
        Assert.Equal(CardDllArchitecture.Arm64, Detect(0xAA64));
        Assert.Equal(CardDllArchitecture.Unknown, Detect(0x1234));
        Assert.True(CardDll.Detect(path).Exists);
        // A header-only stub counts as existing but not usable.
        Assert.False(CardDll.Detect(path).Usable);

        // Plain text has no MZ/PE signatures, so the architecture falls back to Unknown.
        File.WriteAllText(path, "not a dll");
        Assert.Equal(CardDllArchitecture.Unknown, CardDll.Detect(path).Architecture);
    }
}
