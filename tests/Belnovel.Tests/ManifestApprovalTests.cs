using System.Net;
using Belnovel.Application;
using Belnovel.Application.Licensing;
using Belnovel.Domain;
using Belnovel.Infrastructure.Licensing;

namespace Belnovel.Tests;

public sealed class ManifestApprovalTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
    public void Dispose() => File.Delete(_path);

    static readonly SteamAppId App = new(570);

    static Task Run(IManifestApprovalService service, string operation) => operation switch
    {
        "manifest-policy" => service.ReadAsync(App, default),
        "manifest-policy-save" => service.SaveAsync(App, null, null, default),
        _ => service.SetRelaxedAsync(App, true, false, default),
    };

    async Task<string> Fails(string operation, bool saved, Recorder handler)
    {
        var store = new FileLicenseStore(_path);
        if (saved) await store.SaveAsync(new("KEY-1", new string('A', 32)), default);
        var hardware = new HWIDGenerator(() => new("C1", "001A2B3C4D5E", "S1"));
        var service = new BrokerManifestApprovals(new HttpClient(handler), store, hardware);
        return (await Assert.ThrowsAsync<GamePolicyException>(() => Run(service, operation))).Message;
    }

    [Theory]
    [InlineData("manifest-policy")]
    [InlineData("manifest-policy-save")]
    [InlineData("manifest-mode-save")]
    public async Task EachOperationNeedsALicenceAndIsRefused(string operation)
    {
        var handler = new Recorder();
        Assert.Equal("Требуется активация.", await Fails(operation, false, handler));
        Assert.Empty(handler.Paths);
        Assert.Equal("Нет прав администратора или лицензия недействительна.", await Fails(operation, true, handler));
        Assert.Equal(["/api/games/" + operation], handler.Paths);
    }

    [Fact]
    public async Task ChangedApprovalAsksToReopen()
        => Assert.Equal("Разрешение изменилось. Откройте карточку заново.",
            await Fails("manifest-policy-save", true, new(_ => new(HttpStatusCode.Conflict))));
}
