/*
 * Holds a Steam game's identity, optional display details and a three-valued install state.
 */
namespace Belnovel.Domain;

public enum InstallState
{
    Unknown,
    NotInstalled,
    Installed,
}

public sealed record Game(
    SteamAppId AppId,
    string Name,
    string? Type = null,
    Uri? ArtworkUrl = null,
    Uri? HeaderImageUrl = null,
    string? ShortDescription = null,
    InstallState InstallState = InstallState.Unknown)
{
    /// <summary>
    /// Unknown maps to null, so callers can tell an unchecked install state from not installed.
    /// </summary>
    public bool? IsInstalled => InstallState == InstallState.Unknown
        ? null
        : InstallState == InstallState.Installed;
}
