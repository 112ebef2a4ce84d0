/*
 * Pairs a valid Steam app ID with a name and an optional artwork link.
 */
namespace Belnovel.Domain;

public sealed record GameCandidate(
    SteamAppId AppId,
    string Name,
    Uri? ArtworkUrl = null);
