/*
 * Immutable incident comment; only Message and both ids are required.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportComment(
    long Id,
    long IncidentId,
    string Message,
    DateTime? OccurredAtUtc,
    string? CreatedBy,
    string? CreatedAgency);
