/*
 * Records for a close report's saved revisions, each holding a report snapshot and per-field
 * before/after text changes, plus an optional NextBeforeRevision, call id and case number.
 */
using System;

namespace DrataBex.Contracts.Incidents;

public sealed record CloseReportChange(
    string Field,
    string Before,
    string After);

public sealed record CloseReportRevisionDto(
    long Revision,
    DateTime SavedAtUtc,
    string Actor,
    string Reason,
    bool IsBaseline,
    CloseReportData Report,
    CloseReportChange[] Changes);

public sealed record CloseReportHistoryDto(
    CloseReportRevisionDto[] Items,
    long? NextBeforeRevision)
{
    public long? CallId { get; init; }

    public string CaseNumber { get; init; }
}
