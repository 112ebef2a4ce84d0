using Belnovel.Domain;

namespace Belnovel.Application;

public interface IManifestApprovalService
{
    Task<ManifestApprovalState> ReadAsync(SteamAppId appId, CancellationToken ct);
    Task SaveAsync(SteamAppId appId, ManifestApproval? approval, ManifestApproval? expected, CancellationToken ct);
    Task SetRelaxedAsync(SteamAppId appId, bool relaxed, bool expected, CancellationToken ct);
}
