using Belnovel.Application.Licensing;
using Belnovel.Infrastructure.Licensing;

namespace Belnovel.Tests;

public sealed class HardwareIdTests
{
    static readonly HardwareIdentifiers Parts = new("BFEBFBFF000906EA", "00:1A:2B:3C:4D:5E", "S3Z9NB0K123456");

    [Fact]
    public async Task V1IdIsTheKnownHashOfTheReadersIdentifiers()
    {
        // sha256sum of "Belnovel-HWID-v1|16:BFEBFBFF000906EA|12:001A2B3C4D5E|14:S3Z9NB0K123456", first 32 hex digits.
        Assert.Equal("6646BBBEAD468F301EE87C0856779979", await new HWIDGenerator(() => Parts).GetAsync(default));
        Assert.Equal(HWIDGenerator.Compute(Parts),
            HWIDGenerator.Compute(new(" bfebfbff000906ea ", "00-1a-2b-3c-4d-5e", "s3z9nb0k123456")));
    }

    [Theory]
    [InlineData("", "001A2B3C4D5E", "S1")]
    [InlineData("C1", "001A2B3C4D5E", " ")]
    [InlineData("C1", "001A2B3C4D", "S1")]
    [InlineData("C1", "001A2B3C4D5G", "S1")]
    [InlineData("C1", "00:00:00:00:00:00", "S1")]
    public void V1RefusesUnusableIdentifiers(string cpu, string mac, string disk)
        => Assert.Throws<HardwareIdException>(() => HWIDGenerator.Compute(new(cpu, mac, disk)));

    [Fact]
    public void V2IdIsTheKnownHashOfTheBiosUuid()
        // sha256sum of "Borelias-HWID-v2|4C4C4544-0042-3510-8052-B4C04F565931", first 32 hex digits.
        => Assert.Equal("77F9EFCA03C1606B32120884C5182106",
            StableHardwareIdentity.Compute("4c4c4544-0042-3510-8052-b4c04f565931"));

    [Theory]
    [InlineData("not a guid")]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    [InlineData("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")]
    public void V2RefusesUnusableUuids(string uuid)
        => Assert.Throws<HardwareIdException>(() => StableHardwareIdentity.Compute(uuid));
}
