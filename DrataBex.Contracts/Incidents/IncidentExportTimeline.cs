/*
 * Immutable record with value equality that holds the stage timestamps of a unit on an incident,
 * for export.
 */
using System;

namespace DrataBex.Contracts.Incidents;

/// <summary>
/// Any stage time may be null; only UpdatedAtUtc is non-nullable.
/// </summary>
public sealed record IncidentExportTimeline(
    long Id,
    long IncidentId,
    int? AgencyId,
    int? UnitCatalogId,
    string? UnitIdentifier,
    DateTime? DispatchedAtUtc,
    DateTime? EnrouteAtUtc,
    DateTime? ArrivedAtUtc,
    DateTime? TransportBeginAtUtc,
    DateTime? TransportCompleteAtUtc,
    DateTime? ClearedAtUtc,
    DateTime? InQuartersAtUtc,
    DateTime UpdatedAtUtc
);
