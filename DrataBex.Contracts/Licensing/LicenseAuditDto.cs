/*
 * One audit entry: who did what and when, with an optional reason and before and after JSON.
 */
namespace DrataBex.Contracts.Licensing;

public sealed record LicenseAuditDto(
    long Id,
    DateTime RecordedAtUtc,
    string Actor,
    string Action,
    string? Reason,
    string? BeforeJson,
    string? AfterJson);
