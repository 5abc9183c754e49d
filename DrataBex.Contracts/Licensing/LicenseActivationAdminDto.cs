/*
 * One license activation as shown to an admin: installation, machine, version, UTC timestamps, and
 * enabled and legacy-reserved flags.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseActivationAdminDto(
    long Id,
    string InstallationId,
    string MachineName,
    string Version,
    DateTime ActivatedAtUtc,
    DateTime LastSeenAtUtc,
    DateTime? DeactivatedAtUtc,
    bool IsEnabled,
    bool IsLegacyReserved);
