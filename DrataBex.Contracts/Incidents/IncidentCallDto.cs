/*
 * A call within an incident, with its status, revision and export state; ExportedRevision defaults
 * to zero and the timestamps to null.
 */
using System;

namespace DrataBex.Contracts.Incidents;

public sealed record IncidentCallDto(
    long CallId,
    long IncidentId,
    string CaseNumber,
    bool IsPrimary,
    string Status,
    long Revision,
    DateTime? UpdatedAtUtc = null,
    long ExportedRevision = 0,
    DateTime? ExportedAtUtc = null);
