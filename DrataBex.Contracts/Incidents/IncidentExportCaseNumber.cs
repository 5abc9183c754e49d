/*
 * Immutable case-number record linked by IncidentId, with no nullable fields.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportCaseNumber(
    long Id,
    long IncidentId,
    string CaseNumber,
    string AgencyPrefix,
    string Source,
    bool IsPrimary,
    DateTime CreatedAtUtc);
