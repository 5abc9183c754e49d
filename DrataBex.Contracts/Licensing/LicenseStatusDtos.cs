namespace DrataBex.Contracts.Licensing;

/// <summary>Current entitlement/read/refresh state for the authenticated canonical Agency.</summary>
public sealed record LicenseStatusDto(
    long LicenseId,
    long ActivationId,
    string CustomerName,
    string KeyReference,
    string TermType,
    string State,
    DateTime? PaidThroughUtc,
    DateTime? GraceEndsAtUtc,
    int InstallationLimit,
    int ActiveInstallations,
    int PreferredAgencyId,
    string Scope,
    LicenseCoverageDto[] Coverage,
    LicenseEntitlementDto[] Entitlements,
    DateTime VerifiedAtUtc,
    bool CanOperate,
    bool ReadOnly);

/// <summary>One advisory capability state from the signed commercial snapshot for this client installation.</summary>
/// <param name="FeatureCode">Trusted catalog code, such as REPORT_API.</param>
/// <param name="IsEnabled">Signed capability grant bit.</param>
/// <param name="EndsAtUtc">Optional per-grant expiration.</param>
/// <param name="GraceEndsAtUtc">Optional per-grant operational cutoff.</param>
/// <param name="CanRead">Whether the grant is currently readable.</param>
public sealed record LicenseEntitlementDto(
    string FeatureCode,
    bool IsEnabled,
    DateTime? EndsAtUtc,
    DateTime? GraceEndsAtUtc,
    bool CanRead = false);
