/*
 * Derives a 32-character hex device identifier from the CPU ID, the first disk serial and a MAC
 * address. GetAsync runs the reads on the thread pool, using either the injected delegate or
 * ReadWindows, which relies on ReadFirst for its WMI queries. It then passes the parts to Compute,
 * which normalizes, validates and hashes them with SHA-256. WMI, access, COM and networking
 * failures become HardwareIdException, while cancellation propagates unchanged.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Belnovel.Application.Licensing;

namespace Belnovel.Infrastructure.Licensing;

/// <summary>Reads Windows identifiers and derives the v1 device identity.</summary>
public sealed class HWIDGenerator : IHardwareIdProvider
{
    /// <summary>
    /// When null, the live machine is queried through ReadWindows.
    /// </summary>
    private readonly Func<HardwareIdentifiers>? _read;
    public HWIDGenerator(Func<HardwareIdentifiers>? read = null) => _read = read;

    public Task<string> GetAsync(CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var hardware = (_read ?? ReadWindows)();
            // A second check after the possibly slow reads keeps a cancelled call from returning
            // an identifier.
            ct.ThrowIfCancellationRequested();
            return Compute(hardware);
        }
        catch (OperationCanceledException)
        {
            // HardwareIdException thrown by Compute also passes through, because it is not in the
            // filter below.
            throw;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException or NetworkInformationException)
        {
            // The original exception is not attached, so callers only learn that reading failed.
            throw new HardwareIdException();
        }
    }, ct);

    public static string Compute(HardwareIdentifiers parts)
    {
        // Leading and trailing whitespace and letter case do not change the result.
        static string Normalize(string value) => value.Trim().ToUpperInvariant();

        var cpu = Normalize(parts.CpuId);
        var disk = Normalize(parts.DiskSerial);
        // Separators are stripped, so "aa:bb:cc:dd:ee:ff" and "AA-BB-CC-DD-EE-FF" both become
        // "AABBCCDDEEFF".
        var mac = Normalize(parts.MacAddress).Replace(":", "").Replace("-", "");

        // An empty CPU or disk value is rejected. So is any MAC that is not exactly 12 hex digits
        // or is all zeros, such as "000000000000".
        if (cpu.Length == 0 || disk.Length == 0 || mac.Length != 12 || !mac.All(Uri.IsHexDigit) || mac.All(static c => c == '0'))
            throw new HardwareIdException();

        // Each field is length-prefixed, for example cpu "AB" becomes "2:AB", so a "|" inside one
        // value cannot make two different inputs produce the same string.
        var bytes = Encoding.UTF8.GetBytes($"Belnovel-HWID-v1|{cpu.Length}:{cpu}|{mac.Length}:{mac}|{disk.Length}:{disk}");
        try
        {
            // The 64 uppercase hex characters of the digest are cut to the first 32, which is 16
            // bytes.
            return Convert.ToHexString(SHA256.HashData(bytes))[..32];
        }
        finally
        {
            // Clears the input buffer whether hashing succeeds or throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Missing parts come back as empty strings, and Compute rejects them.
    /// </summary>
    private static HardwareIdentifiers ReadWindows()
    {
        var cpu = ReadFirst("SELECT DeviceID, ProcessorId FROM Win32_Processor", "DeviceID", "ProcessorId");
        var disk = ReadFirst("SELECT Index, SerialNumber FROM Win32_DiskDrive", "Index", "SerialNumber");
        // Takes the first usable adapter, ordered ordinally by Id so the choice does not depend on
        // enumeration order. An adapter is usable if it is up, is not loopback or tunnel, and has
        // a 12-character non-zero address; if none qualifies the result is "".
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(static n => n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderBy(static n => n.Id, StringComparer.Ordinal)
            .Select(static n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault(static m => m.Length == 12 && m.Any(static c => c != '0')) ?? "";
        // The constructor order here is cpu, mac, disk.
        return new HardwareIdentifiers(cpu, mac, disk);
    }

    /// <summary>
    /// Returns the nonblank value from the row whose order property sorts first, or "" if no row
    /// has one.
    /// </summary>
    private static string ReadFirst(string query, string orderProperty, string valueProperty)
    {
        var scope = new ManagementScope(@"root\CIMV2");
        var objectQuery = new ObjectQuery(query);
        using var searcher = new ManagementObjectSearcher(scope, objectQuery, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(10) });
        using var results = searcher.Get();
        var rows = new List<(string Order, string Value)>();
        foreach (ManagementBaseObject o in results)
        {
            using (o)
            {
                var value = Convert.ToString(o[valueProperty], CultureInfo.InvariantCulture)?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    rows.Add((Convert.ToString(o[orderProperty], CultureInfo.InvariantCulture) ?? "", value));
            }
        }
        // Sorting is ordinal on strings, so an Index of "10" sorts before "2".
        return rows.OrderBy(static v => v.Order, StringComparer.Ordinal).Select(static v => v.Value).FirstOrDefault() ?? "";
    }
}
