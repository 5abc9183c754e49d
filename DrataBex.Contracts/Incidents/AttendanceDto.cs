/*
 * Records for a member list and the ids assigned from it, each response stamped with a revision
 * number.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record MemberDto(
    long Id,
    string Name,
    string Title,
    string Isn,
    string[] Qualifications,
    bool IsActive,
    string? FirstName = null,
    string? MiddleInitial = null,
    string? LastName = null,
    string? Suffix = null);

/// <summary>
/// AssignedIds and Revision match the two fields that AttendanceSaveRequest sends back.
/// </summary>
public sealed record AttendanceDto(
    MemberDto[] Members,
    long[] AssignedIds,
    long Revision);
