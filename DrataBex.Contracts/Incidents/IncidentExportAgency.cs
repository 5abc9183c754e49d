using System;

namespace DrataBex.Contracts.Incidents
{
    /// <summary>
    /// Public export projection of the agencies associated with one incident.
    /// </summary>
    public sealed record IncidentExportAgency(
        long Id,
        long IncidentId,
        int AgencyId,
        string? AgencyEventId,
        string? DispatchGroup,
        string? CaseNumber,
        bool IsPrimary,
        DateTime? DispatchedAtUtc,
        DateTime? ClosedAtUtc,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc
    );
}
