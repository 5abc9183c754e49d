/*
 * Immutable record for an incident export, holding the incident, arrays of its related records,
 * the raw source payload as JSON and close-out data; optional extra fields are set through object
 * initializers.
 */
using System;
using System.Text.Json;

namespace DrataBex.Contracts.Incidents
{
    /// <summary>
    /// Payload of an incident export: the incident with all related records.
    /// </summary>
    public sealed record IncidentExportData(
        string SchemaVersion,
        DateTime ExportedAtUtc,
        int AgencyId,
        IncidentExportIncident Incident,
        IncidentExportAgency[] Agencies,
        IncidentExportCaseNumber[] CaseNumbers,
        IncidentExportCaller[] Callers,
        IncidentExportComment[] Comments,
        IncidentExportUnit[] Units,
        IncidentExportTimeline[] UnitTimeline,
        IncidentExportStatusEvent[] UnitStatusEvents,
        IncidentExportNote[] Notes,
        IncidentExportDocument[] Documents,
        IncidentExportAssignment[] Assignments,
        IncidentExportSyncEntry[] SyncLog,
        JsonElement SourcePayload,
        DateTime? ManualClosedAtUtc,
        IncidentExportAttendance Attendance,
        IncidentExportCloseOut CloseOut)
    {
        /// <summary>
        /// Not in the positional constructor, so this stays null unless an initializer sets it; the
        /// same holds for the next two identifiers.
        /// </summary>
        public int? DepartmentId { get; init; }

        public long? IncidentDepartmentId { get; init; }

        public long? CallId { get; init; }

        /// <summary>Human case number for this incident.</summary>
        public string? CaseNumber { get; init; }

        /// <summary>
        /// Defaults to an empty array when left unset, but the nullable type still lets an
        /// initializer assign null explicitly.
        /// </summary>
        public string[]? IncidentTypes { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Same default as IncidentTypes.
        /// </summary>
        public string[]? ActionsTactics { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Null unless set by an initializer.
        /// </summary>
        public string? NoAction { get; init; }
    }
}
