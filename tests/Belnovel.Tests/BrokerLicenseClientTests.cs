using System.Net;
using Belnovel.Application.Licensing;
using Belnovel.Infrastructure.Licensing;

namespace Belnovel.Tests;

public sealed class BrokerLicenseClientTests
{
    static readonly string Hwid = new('A', 32);

    static Task<LicenseDecision> Validate(Recorder handler, string key = "KEY-1", string? hwid = null)
        => new BrokerLicenseClient(new HttpClient(handler)).ValidateAsync(key, hwid ?? Hwid, default);

    static HttpResponseMessage Reply(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    [Theory]
    [InlineData("", null)]
    [InlineData("KEY 1", null)]
    [InlineData("КЛЮЧ", null)]
    [InlineData("KEY-1", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("KEY-1", "AAAA")]
    public async Task MalformedInputIsInvalidAndNothingIsSent(string key, string? hwid)
    {
        var handler = new Recorder();
        Assert.Equal(LicenseStatus.Invalid, (await Validate(handler, key, hwid)).Status);
        Assert.Empty(handler.Paths);
    }

    [Theory]
    [InlineData(429, LicenseStatus.TemporaryFailure)]
    [InlineData(503, LicenseStatus.TemporaryFailure)]
    [InlineData(504, LicenseStatus.TemporaryFailure)]
    [InlineData(500, LicenseStatus.IntegrityFailure)]
    public async Task NonOkReplies(int code, LicenseStatus expected)
        => Assert.Equal(expected, (await Validate(new(_ => new((HttpStatusCode)code)))).Status);

    [Theory]
    [InlineData("{\"valid\":false,\"message\":\"Ключ истёк\"}", LicenseStatus.Expired)]
    [InlineData("not json", LicenseStatus.IntegrityFailure)]
    [InlineData("{\"status\":\"invalid\",\"message\":\"PADDING\"}", LicenseStatus.IntegrityFailure)]
    public async Task ReplyBodies(string body, LicenseStatus expected)
        => Assert.Equal(expected,
            (await Validate(new(_ => Reply(body.Replace("PADDING", new string('x', 9000)))))).Status);

    [Fact]
    public async Task UnreachableBrokerIsATemporaryFailure()
        => Assert.Equal(LicenseStatus.TemporaryFailure,
            (await Validate(new(_ => throw new HttpRequestException()))).Status);

    [Fact]
    public async Task RefusedActivationIsNotValidated()
    {
        var handler = new Recorder();
        var decision = await new BrokerLicenseClient(new HttpClient(handler)).ActivateAsync("KEY-1", Hwid, default);
        Assert.Equal(LicenseStatus.Invalid, decision.Status);
        Assert.Equal(["/api/license/activate"], handler.Paths);
    }
}
