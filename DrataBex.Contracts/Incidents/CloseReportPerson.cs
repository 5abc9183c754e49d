/*
 * Immutable record for one person in a close report; the first five fields are required, the rest
 * optional, and IsOfficerInCharge defaults to false.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record CloseReportPerson(
    long MemberId,
    string Isn,
    string Name,
    string Assignment,
    string Value,
    string? Role = null,
    bool IsOfficerInCharge = false,
    string? FirstName = null,
    string? MiddleInitial = null,
    string? LastName = null,
    string? Suffix = null,
    int? Seat = null,
    string[]? Assignments = null,
    string? Note = null);
