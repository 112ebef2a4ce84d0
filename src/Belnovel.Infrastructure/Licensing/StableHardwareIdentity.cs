/*
 * Supplies the licensing device identifier, choosing between the legacy HWIDGenerator value and a
 * stable value derived from the Win32_ComputerSystemProduct UUID. GetAsync reads the saved license
 * and uses the stable value only when its IdentityVersion is 2, so older records keep matching
 * until they are migrated. GetStableAsync either calls the injected reader or queries WMI and
 * hashes the UUID with Compute.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Belnovel.Application.Licensing;

namespace Belnovel.Infrastructure.Licensing;

/// <summary>Derives the v2+ BIOS UUID and the one-time v1→v2 migration proof.</summary>
public sealed class StableHardwareIdentity : IHardwareIdProvider, ILegacyHardwareIdProvider
{
    private readonly ILicenseStore _store;
    /// <summary>
    /// When set, its result is returned as-is and Compute is not applied.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>>? _reader;

    public StableHardwareIdentity(ILicenseStore store, Func<CancellationToken, Task<string>>? stableReader = null)
    {
        _store = store;
        _reader = stableReader;
    }

    /// <summary>
    /// Always uses a fresh generator that reads the live machine.
    /// </summary>
    public Task<string> GetLegacyAsync(CancellationToken ct) => new HWIDGenerator().GetAsync(ct);

    /// <summary>A persisted v1 license stays on the legacy ID until migration completes.</summary>
    public async Task<string> GetAsync(CancellationToken ct)
    {
        var saved = await _store.ReadAsync(ct);
        // A missing record or any version other than 2 falls back to the legacy identifier.
        return saved?.IdentityVersion == 2
            ? await GetStableAsync(ct)
            : await new HWIDGenerator().GetAsync(ct);
    }

    public static string Compute(string uuid)
    {
        // Input that does not parse is rejected, as are the nil GUID and the all-F GUID.
        if (!Guid.TryParse(uuid, out var guid) || guid == Guid.Empty || guid == Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff"))
            throw new HardwareIdException();
        // Canonical uppercase "D" formatting makes braced or lowercase forms of the same UUID hash
        // identically.
        var bytes = Encoding.UTF8.GetBytes("Borelias-HWID-v2|" + guid.ToString("D").ToUpperInvariant());
        return Convert.ToHexString(SHA256.HashData(bytes))[..32];
    }

    public Task<string> GetStableAsync(CancellationToken ct)
    {
        if (_reader is not null) return _reader(ct);
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var scope = new ManagementScope(@"root\CIMV2");
                var query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var searcher = new ManagementObjectSearcher(scope, query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(10) });
                using var results = searcher.Get();
                foreach (ManagementBaseObject o in results)
                {
                    using (o)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Only the first instance is used. A bad UUID there throws from Compute
                        // instead of trying further instances.
                        return Compute(Convert.ToString(o["UUID"]) ?? "");
                    }
                }
                // Reached when the query returns no instances.
                throw new HardwareIdException();   // no instance
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                // HardwareIdException from Compute and cancellation are not in the filter, so they
                // propagate unchanged.
                throw new HardwareIdException();
            }
        }, ct);
    }
}
