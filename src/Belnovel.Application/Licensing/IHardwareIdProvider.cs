namespace Belnovel.Application.Licensing;

public interface IHardwareIdProvider
{
    Task<string> GetAsync(CancellationToken ct);
}

public interface ILegacyHardwareIdProvider
{
    Task<string> GetLegacyAsync(CancellationToken ct);
}

/// <summary>No usable hardware identifier could be read.</summary>
public sealed class HardwareIdException : Exception;
