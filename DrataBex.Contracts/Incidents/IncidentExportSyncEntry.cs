/*
 * Record of one incident change, stamped in UTC, with a nullable acknowledgement time.
 */
using System;

namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportSyncEntry(long Id, long IncidentId, int AgencyId, string Scope, string ChangeType, DateTime ChangedAtUtc, DateTime? AckedAtUtc, string DeviceId, string Notes);
