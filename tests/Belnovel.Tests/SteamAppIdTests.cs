using Belnovel.Domain;

namespace Belnovel.Tests;

public sealed class SteamAppIdTests
{
    [Theory]
    [InlineData("570", 570u)]
    [InlineData("4294967295", uint.MaxValue)]
    [InlineData("", null)]
    [InlineData("+570", null)]
    [InlineData(" 570", null)]
    [InlineData("57a", null)]
    [InlineData("0", null)]
    [InlineData("4294967296", null)]
    public void SteamAppIdTakesOnlyNonZeroDigitsThatFitAUint(string text, uint? expected)
    {
        Assert.Equal(expected is not null, SteamAppId.TryParse(text, out var id));
        Assert.Equal(expected, id?.Value);
    }
}
