namespace PellaDex.Host.Update;

/// <summary>One release in the feed, with the bundle for this platform: where it is, and the
/// size and SHA-256 the download must have.</summary>
internal sealed record ReleaseInfo(ReleaseVersion Version, bool IsPreRelease, string Page, string Url, long Size, string Sha256);
