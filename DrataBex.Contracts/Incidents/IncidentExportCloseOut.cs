/*
 * Record holding a close report, its UTC save time, revision and revision history.
 */
using System;

namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportCloseOut(long Revision, DateTime SavedAtUtc, CloseReportData Report, CloseReportRevisionDto[] History);
