/*
 * Immutable export records for an incident's status events, notes, documents and device
 * assignments, each linked back through IncidentId.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportStatusEvent(
    long Id,
    long IncidentId,
    int? AgencyId,
    int? UnitCatalogId,
    string? UnitIdentifier,
    string? StatusCodeRaw,
    string? StatusCodeNormalized,
    DateTime? OccurredAtUtc,
    string? SourceText,
    string? CreatedBy,
    string? CreatedAgency);

public sealed record IncidentExportNote(
    long Id,
    long IncidentId,
    int? AgencyId,
    string Note,
    string? CreatedBy,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// Record equality compares Content by array reference, not by bytes, and nothing here ties
/// FileSizeBytes to Content.Length.
/// </summary>
public sealed record IncidentExportDocument(
    long Id,
    long IncidentId,
    int? AgencyId,
    string FileName,
    string? ContentType,
    long FileSizeBytes,
    byte[] Content,
    string? CreatedBy,
    DateTime CreatedAtUtc);

/// <summary>
/// Unlike the other export records, AgencyId is required here, not nullable.
/// </summary>
public sealed record IncidentExportAssignment(
    long Id,
    long IncidentId,
    int AgencyId,
    string DeviceId,
    string AssignmentKind,
    DateTime CreatedAtUtc);
