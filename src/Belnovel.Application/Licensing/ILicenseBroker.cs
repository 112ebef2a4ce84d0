namespace Belnovel.Application.Licensing;

public interface ILicenseBroker
{
    Task<LicenseDecision> ValidateAsync(string key, string hwid, CancellationToken ct);
    Task<LicenseDecision> ActivateAsync(string key, string hwid, CancellationToken ct);
}
