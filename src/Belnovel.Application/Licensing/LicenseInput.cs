namespace Belnovel.Application.Licensing;

public static class LicenseInput
{
    /// <summary>1 to 64 ASCII letters, digits or '-'.</summary>
    public static bool IsKey(string key) => key is { Length: > 0 and <= 64 } &&
        key.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>32 upper-case hex digits, as HWIDGenerator and StableHardwareIdentity compute.</summary>
    public static bool IsHwid(string hwid) => hwid is { Length: 32 } &&
        hwid.All(static c => char.IsAsciiDigit(c) || c is >= 'A' and <= 'F');
}
