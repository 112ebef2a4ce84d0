using Belnovel.Application;
using Belnovel.Domain;
using Belnovel.Infrastructure.Licensing;
using LicenseServer;

if (args.Length < 3 || !SteamAppId.TryParse(args[2], out var appId) || appId is null)
{
    Console.WriteLine("Not a Steam app id. Usage: <licence-file> <key> <app-id>");
    return 2;
}
var ct = CancellationToken.None;
var key = args[1];

var store = new FileLicenseStore(args[0]);
// Stand-ins for WMI, which answers only on Windows: fixed identifiers and a fixed BIOS UUID.
var hwid = new HWIDGenerator(() => new HardwareIdentifiers("BFEBFBFF000906EA", "00:1A:2B:3C:4D:5E", "S3Z9NB0K123456"));
var stable = new StableHardwareIdentity(store,
    _ => Task.FromResult(StableHardwareIdentity.Compute("4C4C4544-0042-3510-8052-B4C04F565931")));
// The licence broker cannot be had here: its stand-in in stubs/ refuses everything.
using var http = new HttpClient(new RefusingLicenseBroker());
var broker = new BrokerLicenseClient(http);
var approvals = new BrokerManifestApprovals(http, store, hwid);
var migration = new LicenseMigration(store, stable, broker);

var device = await hwid.GetAsync(ct);
Console.WriteLine($"device id (v1): {device}");
Console.WriteLine($"stable id (v2): {await stable.GetStableAsync(ct)}");
Console.WriteLine($"validate: {(await broker.ValidateAsync(key, device, ct)).Status}");
Console.WriteLine($"activate: {(await broker.ActivateAsync(key, device, ct)).Status}");
Console.WriteLine($"saved before migration: {await store.ReadAsync(ct) as object ?? "none"}");
await migration.MigrateSavedAsync(ct);
Console.WriteLine($"saved after migration: {await store.ReadAsync(ct) as object ?? "none"}");
await Run("manifest read", async () => await approvals.ReadAsync(appId, ct));
await Run("manifest relaxed", async () => { await approvals.SetRelaxedAsync(appId, true, false, ct); return "saved"; });
await Run("manifest save", async () => { await approvals.SaveAsync(appId, null, null, ct); return "saved"; });
return 0;

static async Task Run(string job, Func<Task<object>> run)
{
    try { Console.WriteLine($"{job}: {await run()}"); }
    catch (GamePolicyException e) { Console.WriteLine($"{job}: {e.Message}"); }
}
