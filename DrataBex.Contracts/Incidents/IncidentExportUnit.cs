/*
 * Immutable record with value equality that describes a unit attached to an incident, for export.
 */
using System;

namespace DrataBex.Contracts.Incidents;

/// <summary>
/// Every field except Id and IncidentId is nullable.
/// </summary>
public sealed record IncidentExportUnit(
    long Id,
    long IncidentId,
    int? AgencyId,
    int? UnitCatalogId,
    string? UnitIdentifier,
    string? Station,
    string? UnitType,
    string? AgencyRaw,
    string? StatusOriginal,
    string? CurrentStatus,
    string? Comment,
    DateTime? CreatedAtUtc,
    DateTime? UpdatedAtUtc
);
