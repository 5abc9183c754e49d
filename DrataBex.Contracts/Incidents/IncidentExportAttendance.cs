/*
 * Record pairing a revision number with assigned member ids and member records.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record IncidentExportAttendance(long Revision, long[] AssignedMemberIds, MemberDto[] Members);
