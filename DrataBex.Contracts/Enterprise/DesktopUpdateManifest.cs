namespace DrataBex.Contracts.Enterprise;

/// <summary>
/// The newest desktop release on offer: its version, the relative address of its package and the
/// package's SHA-256 in hex.
/// </summary>
public sealed record DesktopUpdateManifest(string Version, string PackageUrl, string Sha256);
