namespace Belnovel.Application.Licensing;

public sealed record SavedLicense(string Key, string Hwid)
{
    public int IdentityVersion { get; init; } = 1;
}

public interface ILicenseStore
{
    /// <summary>The saved licence, or null when nothing is saved.</summary>
    Task<SavedLicense?> ReadAsync(CancellationToken ct);
    Task SaveAsync(SavedLicense license, CancellationToken ct);
}
