/*
 * Wraps a nonzero Steam app ID with value equality, and parsing accepts only ASCII decimal digits.
 */
using System.Globalization;

namespace Belnovel.Domain;

public sealed record SteamAppId
{
    public SteamAppId(uint value)
    {
        if (value == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Value = value;
    }

    public uint Value { get; }

    public static bool TryParse(string? text, out SteamAppId? appId)
    {
        appId = null;
        // A sign, space or letter, as in "+5" or " 5", fails here.
        if (string.IsNullOrEmpty(text) || text.Any(c => c is < '0' or > '9'))
        {
            return false;
        }

        // Text that overflows past uint.MaxValue fails, and so does zero, as in "000".
        if (!uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value == 0)
        {
            return false;
        }

        appId = new SteamAppId(value);
        return true;
    }

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
