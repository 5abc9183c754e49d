/*
 * Immutable record pairing close-report data with members, units and a revision; Status defaults
 * to "None".
 */
namespace DrataBex.Contracts.Incidents;

public sealed record CloseReportDto(
    CloseReportData Report,
    MemberDto[] Members,
    string[] Units,
    long Revision,
    DateTime? UpdatedAtUtc = null,
    string? AgencyName = null,
    AssignedApparatusDto[]? AssignedApparatus = null,
    string Status = "None")
{
    /// <summary>
    /// Init-only, so it is set with an object initializer, not the positional constructor.
    /// </summary>
    public long? CallId { get; init; }

    public string? CaseNumber { get; init; }
}
