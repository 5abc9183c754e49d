using System;

namespace DrataBex.Contracts.Incidents
{
    /// <summary>
    /// Public export projection of an incident.  <see cref="ExternalIncidentId"/> is
    /// the source event identity.
    /// </summary>
    public sealed record IncidentExportIncident(
        long Id,
        string? ExternalIncidentId,
        short? SourceSystemId,
        int? AgencyPrimaryId,
        string? Type,
        string? Priority,
        string? Address,
        string? LocationName,
        double? Latitude,
        double? Longitude,
        double? RoundTripMileage,
        string? Coordinates,
        string? Status,
        string? Municipality,
        string? TypeCode,
        string? Subtype,
        string? SubtypeCode,
        DateTime? DispatchedAtUtc,
        DateTime? ClosedAtUtc,
        DateTime? SourceCreatedAtUtc,
        DateTime? SourceUpdatedAtUtc,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc
    );
}
