namespace Belnovel.Application.Licensing;

public enum LicenseStatus
{
    Valid,
    Unbound,
    Invalid,
    AlreadyActivated,
    TrialUsed,
    Expired,
    Revoked,
    TemporaryFailure,
    IntegrityFailure,
}

public sealed record LicenseDecision(
    LicenseStatus Status,
    string? Type = null,
    DateTimeOffset? Expires = null,
    string? Hwid = null);
