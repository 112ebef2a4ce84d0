using Belnovel.Application.Licensing;

namespace Belnovel.Infrastructure.Licensing;

/// <summary>
/// One-shot v1→v2 identity migration. Only an authorized, unexpired premium/basic verdict
/// that matches the stable HWID moves the saved license to the stable identity.
/// </summary>
public sealed class LicenseMigration : ILicenseMigration
{
    private readonly ILicenseStore _store;
    private readonly StableHardwareIdentity _hardware;
    private readonly BrokerLicenseClient _broker;

    public LicenseMigration(ILicenseStore store, StableHardwareIdentity hardware, BrokerLicenseClient broker)
    {
        _store = store;
        _hardware = hardware;
        _broker = broker;
    }

    public async Task MigrateSavedAsync(CancellationToken ct)
    {
        var saved = await _store.ReadAsync(ct);
        if (saved is not { IdentityVersion: 1 }) return;

        string stable;
        try { stable = await _hardware.GetStableAsync(ct); }
        catch (HardwareIdException) { return; }          // nothing readable

        var decision = await _broker.MigrateAsync(saved.Key, saved.Hwid, stable, ct);
        if (decision.Status == LicenseStatus.Valid &&
            decision.Hwid == stable &&
            decision.Type is "premium" or "basic" &&
            decision.Expires is { } exp &&
            exp > DateTimeOffset.UtcNow)
        {
            await _store.SaveAsync(new SavedLicense(saved.Key, stable) { IdentityVersion = 2 }, ct);
        }
        // Otherwise leave the old record so a transient broker response never destroys an offline record.
    }
}
