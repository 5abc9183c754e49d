/*
 * Immutable caller record linked by IncidentId; fields other than both ids are nullable.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportCaller(
    long Id,
    long IncidentId,
    string? Name,
    string? PhoneNumber,
    string? Address,
    string? City,
    bool? FirstCall,
    DateTime? CreatedAtUtc,
    DateTime? UpdatedAtUtc);
