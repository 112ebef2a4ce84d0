namespace Belnovel.Application;

public sealed record ManifestApproval(uint AppId, string LuaSha256, string ZipSha256);

public sealed record ManifestApprovalState(bool IsAdmin, ManifestApproval? Approval)
{
    public bool Relaxed { get; init; }
}
