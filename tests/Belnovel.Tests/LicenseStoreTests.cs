using Belnovel.Application.Licensing;
using Belnovel.Infrastructure.Licensing;

namespace Belnovel.Tests;

public sealed class LicenseStoreTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
    readonly FileLicenseStore _store;
    readonly SavedLicense _v1 = new("KEY-1", new string('A', 32));

    public LicenseStoreTests() => _store = new(_path);
    public void Dispose() => File.Delete(_path);

    LicenseMigration Migration(Recorder handler, Func<CancellationToken, Task<string>> stable)
        => new(_store, new StableHardwareIdentity(_store, stable), new BrokerLicenseClient(new HttpClient(handler)));

    [Fact]
    public async Task StoreKeepsTheLicence()
    {
        Assert.Null(await _store.ReadAsync(default));
        var v2 = _v1 with { IdentityVersion = 2 };
        await _store.SaveAsync(v2, default);
        Assert.Equal(v2, await _store.ReadAsync(default));
        await File.WriteAllTextAsync(_path, "{\"key\":\"KEY-1\",\"hwid\":\"" + _v1.Hwid + "\"}");
        Assert.Equal(_v1, await _store.ReadAsync(default));
    }

    [Fact]
    public async Task SavedV2LicenceUsesTheStableId()
    {
        await _store.SaveAsync(_v1 with { IdentityVersion = 2 }, default);
        var identity = new StableHardwareIdentity(_store, _ => Task.FromResult("STABLE"));
        Assert.Equal("STABLE", await identity.GetAsync(default));
    }

    [Fact]
    public async Task RefusedMigrationLeavesTheV1Record()
    {
        await _store.SaveAsync(_v1, default);
        var before = await File.ReadAllTextAsync(_path);
        var handler = new Recorder();
        await Migration(handler, _ => Task.FromResult(new string('B', 32))).MigrateSavedAsync(default);
        Assert.Equal(["/api/license/migrate-hwid"], handler.Paths);
        Assert.Equal(before, await File.ReadAllTextAsync(_path));
    }

    [Fact]
    public async Task V2RecordIsLeftAloneAndNothingIsSent()
    {
        var v2 = _v1 with { IdentityVersion = 2 };
        await _store.SaveAsync(v2, default);
        var handler = new Recorder();
        await Migration(handler, _ => Task.FromResult(new string('B', 32))).MigrateSavedAsync(default);
        Assert.Empty(handler.Paths);
        Assert.Equal(v2, await _store.ReadAsync(default));
    }

    [Fact]
    public async Task UnreadableStableIdLeavesTheRecord()
    {
        await _store.SaveAsync(_v1, default);
        var handler = new Recorder();
        await Migration(handler, _ => throw new HardwareIdException()).MigrateSavedAsync(default);
        Assert.Empty(handler.Paths);
        Assert.Equal(_v1, await _store.ReadAsync(default));
    }
}
