/*
 * Sends assigned member ids with a revision, the same pair AttendanceDto returns.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record AttendanceSaveRequest(long[] AssignedIds, long Revision);
